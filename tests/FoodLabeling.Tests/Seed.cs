/*
 * Creates stores and team members and signs users in through the HTTP API, so tests can set up
 * what they need without touching the database. Codes, store names and user names come from Unique
 * and are randomised, so tests sharing one host stay apart.
 */
using System.Text.Json;

namespace FoodLabeling.Tests;

/// <summary>Makes the data a test needs through the API, with unique codes.</summary>
public static class Seed
{
    /// <summary>
    /// Keeps the prefix and the first 10 hex digits of a new GUID: Unique("S") gives 11 characters,
    /// and Unique("Store ") gives 16, counting the space.
    /// </summary>
    public static string Unique(string prefix) => $"{prefix}{Guid.NewGuid():N}"[..(prefix.Length + 10)];

    public static async Task<string> StoreAsync(Api api, string? name = null, string? partner = null, string? group = null)
    {
        var store = await api.PostAsync("/api/app/location", new
        {
            locationCode = Unique("S"),
            locationName = name ?? Unique("Store "),
            partner,
            groupName = group,
            street = "1 Main St",
            city = "Austin",
            stateCode = "TX",
            country = "US",
            zipCode = "73301",
            phone = "5550100",
            state = true
        });
        return store.GetProperty("id").GetString()!;
    }

    /// <summary>
    /// The email is always the user name at example.com, and it is returned next to the id so the
    /// test can sign in with it.
    /// </summary>
    public static async Task<(string Id, string Email)> MemberAsync(Api api, string password, string[] storeIds, string? roleId = null)
    {
        var userName = Unique("user");
        var member = await api.PostAsync("/api/app/team-member", new
        {
            fullName = "Ann Baker",
            userName,
            email = $"{userName}@example.com",
            password,
            phone = 5550111,
            state = true,
            roleId,
            locationIds = storeIds
        });
        return (member.GetProperty("id").GetString()!, $"{userName}@example.com");
    }

    public static async Task<JsonElement> LoginAsync(Api api, string email, string password) =>
        await api.PostAsync("/api/app/us-app-auth/login", new { email, password, uuid = "", code = "" });

    /// <summary>
    /// GetProperty throws when the login reply has no token, so each call also checks that the
    /// sign-in worked.
    /// </summary>
    public static async Task<string> TokenAsync(Api api, string email, string password) =>
        (await LoginAsync(api, email, password)).GetProperty("token").GetString()!;
}
