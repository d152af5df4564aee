using Microsoft.AspNetCore.Builder;

namespace IptvStub;

public sealed partial class StubServer
{
    private void MapTmdb(WebApplication app)
    {
    }
}
