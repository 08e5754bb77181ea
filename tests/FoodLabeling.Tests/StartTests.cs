/*
 * Checks that the demo hello endpoint greets the given name and then labels the server time.
 */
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
}
