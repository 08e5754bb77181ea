// Stand-in for Lazy.Captcha.Core: this back end issues no captcha images, so no code is accepted.
namespace Lazy.Captcha.Core;

public interface ICaptcha
{
    bool Validate(string captchaId, string code, bool removeIfSuccess, bool removeIfFail);
}

public class NoImageCaptcha : ICaptcha
{
    public bool Validate(string captchaId, string code, bool removeIfSuccess, bool removeIfFail) => false;
}
