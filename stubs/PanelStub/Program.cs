// Stand-in for the provider's Xtream panel and code resolver, run on loopback:
// dotnet run --project stubs/PanelStub [-- http://127.0.0.1:5080]
using PanelStub;

await using var stub = await PanelStubServer.StartAsync(url: args.FirstOrDefault() ?? "http://127.0.0.1:5080");
Console.WriteLine($"Panel stand-in on {stub.BaseUri} (GALRITO_RESOLVER_URL={stub.BaseUri})");
await stub.WaitForShutdownAsync();
