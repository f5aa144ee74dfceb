// Stand-in for the two DaldaRen web services (DaldaRen API and Rhino Agent service): the
// command-line entry, `dotnet run --project stubs/DaldaRenServices [url]`.
namespace DaldaRen.Services;

internal static class Program
{
    private static async Task Main(string[] args)
    {
        await using var host = await DaldaRenServicesHost.StartAsync(args.FirstOrDefault() ?? "http://127.0.0.1:5080");
        Console.WriteLine($"DaldaRen services stand-in · API {host.ApiBaseUrl} · Agent {host.AgentBaseUrl} · Ctrl+C stops");
        await host.WaitForShutdownAsync();
    }
}
