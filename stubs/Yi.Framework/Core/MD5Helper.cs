// Stand-in for Yi.Framework.Core: the password hash (SHA-256 of password + salt, hex).
using System.Security.Cryptography;
using System.Text;

namespace Yi.Framework.Core.Helper;

public static class MD5Helper
{
    public static string SHA2Encode(string password, string salt) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password + salt)));
}
