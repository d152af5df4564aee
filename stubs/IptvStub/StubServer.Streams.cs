using Microsoft.AspNetCore.Builder;

namespace IptvStub;

public sealed partial class StubServer
{
    private void MapStreams(WebApplication app)
    {
    }
}
