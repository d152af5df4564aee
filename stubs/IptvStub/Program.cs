using IptvStub;

// `dotnet run --project stubs/IptvStub -- [port]`: serves the stand-in until Ctrl+C.
var port = args.Length > 0 && int.TryParse(args[0], out var parsed) ? parsed : 8080;
await using var server = await StubServer.StartAsync(port);
Console.WriteLine($"Stand-in server listening on {server.BaseUrl}");
await server.WaitForShutdownAsync();
