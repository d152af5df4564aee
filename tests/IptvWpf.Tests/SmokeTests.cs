using IptvWpf.Tests.Support;
namespace IptvWpf.Tests;
public class SmokeTests
{
    [Fact]
    public async Task Starts()
    {
        var server = await SharedStub.GetAsync();
        using var client = new HttpClient();
        var body = await client.GetStringAsync(server.BaseUrl + "/player_api.php");
        Assert.Contains("auth", body);
    }
}
