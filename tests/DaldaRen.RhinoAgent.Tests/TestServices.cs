using System.Runtime.CompilerServices;
using DaldaRen.Services;
using Xunit;

namespace DaldaRen.RhinoAgent.Tests;

/// <summary>
/// The services stand-in, started once per test run on a free port when the test assembly loads,
/// before any test can read PluginEnvironment.Current (loaded once per process): the plug-in finds
/// it through DALDAREN_API_BASE_URL and DALDAREN_RHINO_AGENT_URL.
/// </summary>
internal static class TestServices
{
    public static DaldaRenServicesHost Host { get; private set; } = null!;

#pragma warning disable CA2255 // The test assembly starts its services before anything else runs.
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void Start()
    {
        Host = Task.Run(() => DaldaRenServicesHost.StartAsync()).GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("DALDAREN_DEPLOYMENT_ENV", "development");
        Environment.SetEnvironmentVariable("DALDAREN_API_BASE_URL", Host.ApiBaseUrl);
        Environment.SetEnvironmentVariable("DALDAREN_RHINO_AGENT_URL", Host.AgentBaseUrl);
    }

    /// <summary>A fresh account address; the first sign-in with it registers the account.</summary>
    public static string NewEmail() => $"test-{Guid.NewGuid():N}@example.com";
}

/// <summary>Tests that move the services' clock run alone, after the parallel ones.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ServicesClockCollection
{
    public const string Name = "Services clock";
}
