using System.Net.Http.Json;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Rhino;

namespace DaldaRen.RhinoAgent.Cloud;

internal sealed record PluginEnvironmentSettings(
    string DeploymentEnvironment,
    string PrisalioApiBaseUrl,
    string RhinoAgentBaseUrl);

internal static class PluginEnvironment
{
    private const string ConfigurationFileName = "daldaren-environment.json";
    /// <summary>
    /// Loaded once on first access; a configuration error is thrown from the first Current read,
    /// not at startup.
    /// </summary>
    private static readonly Lazy<PluginEnvironmentSettings> CurrentValue = new(Load);

    public static PluginEnvironmentSettings Current => CurrentValue.Value;

    private static PluginEnvironmentSettings Load()
    {
        var packagedSettings = LoadPackagedSettings();
        // Environment variable wins over the packaged file, which wins over "development";
        // whitespace-only values count as unset.
        var environment = FirstValue(
            Environment.GetEnvironmentVariable("DALDAREN_DEPLOYMENT_ENV"),
            packagedSettings?.DeploymentEnvironment,
            "development").ToLowerInvariant();

        if (environment is not ("development" or "test" or "production"))
            throw new InvalidOperationException($"Unsupported DaldaRen deployment environment: {environment}.");

        // No default here: if neither source has a value, FirstValue returns an empty string and
        // ValidateEndpoint throws.
        var prisalioApiBaseUrl = FirstValue(
            Environment.GetEnvironmentVariable("DALDAREN_API_BASE_URL"),
            packagedSettings?.PrisalioApiBaseUrl);
        var rhinoAgentBaseUrl = FirstValue(
            Environment.GetEnvironmentVariable("DALDAREN_RHINO_AGENT_URL"),
            packagedSettings?.RhinoAgentBaseUrl);

        return new PluginEnvironmentSettings(
            environment,
            ValidateEndpoint(prisalioApiBaseUrl, "DaldaRen API", environment),
            ValidateEndpoint(rhinoAgentBaseUrl, "Rhino Agent", environment));
    }

    private static PluginEnvironmentSettings? LoadPackagedSettings()
    {
        var assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        if (string.IsNullOrWhiteSpace(assemblyDirectory))
            return null;

        var settingsPath = Path.Combine(assemblyDirectory, ConfigurationFileName);
        // A missing file is not an error; environment variables or defaults must then supply the
        // values.
        if (!File.Exists(settingsPath))
            return null;

        try
        {
            return JsonSerializer.Deserialize<PluginEnvironmentSettings>(
                File.ReadAllText(settingsPath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException exception)
        {
            throw new InvalidOperationException($"{ConfigurationFileName} is invalid.", exception);
        }
    }

    private static string ValidateEndpoint(string value, string name, string environment)
    {
        // Plain http is accepted only in development; test and production require https. An empty
        // or relative value fails here with the same "not configured" message.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && (environment != "development" || uri.Scheme != Uri.UriSchemeHttp)))
            throw new InvalidOperationException(
                $"{name} URL is not configured. Reinstall a correctly configured build or set its DaldaRen environment variable.");

        var host = uri.Host.ToLowerInvariant();
        // Host checks are ordinal on the lowercased host, so "API.Dev.example" and
        // "api.dev.example" are both rejected in production; test is not checked.
        if (environment == "production" &&
            (host.Contains("apidev.", StringComparison.Ordinal) || host.StartsWith("dev.", StringComparison.Ordinal) ||
             host.Contains(".dev.", StringComparison.Ordinal) || host.EndsWith(".dev", StringComparison.Ordinal)))
            throw new InvalidOperationException($"Production cannot use the development {name} endpoint.");

        return value.TrimEnd('/');
    }

    private static string FirstValue(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
}

internal sealed record StoredPrisalioSession(
    string Token,
    string VisitorCode,
    string Email,
    DateTimeOffset ExpiresAt);

internal static class PrisalioSessionCredentialStore
{
    private const string Service = "com.daldaren.rhino-agent.session";

    public static StoredPrisalioSession? Load(string account)
    {
        // Only macOS has a keychain backend here; elsewhere sessions are neither stored nor found.
        if (!OperatingSystem.IsMacOS())
            return null;

        var json = RunSecurity(["find-generic-password", "-a", account, "-s", Service, "-w"], allowFailure: true);
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try { return JsonSerializer.Deserialize<StoredPrisalioSession>(json); }
        catch (JsonException) { Delete(account); return null; }
    }

    public static void Save(string account, StoredPrisalioSession session)
    {
        if (!OperatingSystem.IsMacOS())
            return;

        var json = JsonSerializer.Serialize(session);
        // -U updates an existing item for the same account and service instead of failing on a
        // duplicate.
        RunSecurity(["add-generic-password", "-U", "-a", account, "-s", Service, "-w", json]);
    }

    public static void Delete(string account)
    {
        if (!OperatingSystem.IsMacOS())
            return;

        RunSecurity(["delete-generic-password", "-a", account, "-s", Service], allowFailure: true);
    }

    private static string RunSecurity(IReadOnlyList<string> arguments, bool allowFailure = false)
    {
        var start = new ProcessStartInfo("/usr/bin/security")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);

        using var process = Process.Start(start)
            ?? throw new InvalidOperationException("Unable to access macOS Keychain.");
        // Standard output is read fully before error and before WaitForExit.
        var output = process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();

        if (process.ExitCode != 0 && !allowFailure)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(error)
                ? "Unable to update macOS Keychain."
                : error.Trim());

        // With allowFailure, a non-zero exit returns an empty string, which Load treats as no
        // stored session.
        return process.ExitCode == 0 ? output.Trim() : string.Empty;
    }
}

internal sealed record RhinoAgentSession(
    string Id,
    string Title,
    DateTimeOffset CreatedAt,
    DateTimeOffset? UpdatedAt = null);

internal sealed record RhinoAgentMessage(
    string Role,
    string Text,
    DateTimeOffset CreatedAt,
    IReadOnlyList<RhinoAgentArtifact>? Artifacts = null);

internal sealed record RhinoRegionRenderResult(
    string TaskId,
    string Url,
    string PreviewUrl,
    bool? AssetSaved = null);
