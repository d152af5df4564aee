using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace IptvStub;

public sealed partial class StubServer
{
    private void MapXtream(WebApplication app)
    {
        // Filled by the Xtream part: player_api.php, get.php, xmltv.php.
        app.MapGet("/player_api.php", () => Results.Json(new { user_info = new { auth = 0 } }));
    }
}
