using System.Net;

namespace FoodLabeling.Tests;

[Collection("host")]
public class StartTests(HostFixture host)
{
    [Fact]
    public async Task Demo_greets_by_name()
    {
        var greeting = await host.Api().PostAsync("/api/app/food-label-demo/hello?name=Ann");
        Assert.StartsWith("Hello, Ann! This is FoodLabeling US module. Server time: ", greeting.GetString());
    }

    [Fact]
    public async Task Member_made_through_the_api_signs_in_and_calls_an_authorized_endpoint()
    {
        var api = host.Api();
        var store = await Seed.StoreAsync(api);
        var (_, email) = await Seed.MemberAsync(api, "Secret123!", [store]);
        var token = await Seed.TokenAsync(api, email, "Secret123!");

        var profile = await host.Api(token).GetAsync("/api/app/us-app-auth/my-profile");
        Assert.Equal("Ann Baker", profile.GetProperty("fullName").GetString());

        var anonymous = await api.SendAsync(HttpMethod.Get, "/api/app/us-app-auth/my-profile");
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
    }
}
