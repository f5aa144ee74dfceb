/*
 * Resolves which DaldaRen deployment and endpoints the plug-in talks to, keeps a signed-in session
 * in the macOS Keychain, and calls the Rhino Agent HTTP service. PluginEnvironment.Current is
 * computed once, from environment variables that override a JSON file beside the assembly.
 * RhinoAgentClient builds every request URL from that value, so a bad configuration surfaces on
 * the first request. Requests send the caller's token as a bearer header and exchange JSON. Agent
 * replies arrive as a server-sent event stream that is parsed line by line and handed to a
 * callback event by event.
 */
using System.Net.Http.Json;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Rhino;

namespace DaldaRen.RhinoAgent.Cloud;

/// <summary>
/// Built by Load, or read from the packaged JSON file with case-insensitive property names;
/// properties missing from the file come back null and are skipped by FirstValue.
/// </summary>
internal sealed record PluginEnvironmentSettings(
    string DeploymentEnvironment,
    string PrisalioApiBaseUrl,
    string RhinoAgentBaseUrl);

internal static class PluginEnvironment
{
    private const string ConfigurationFileName = "daldaren-environment.json";
    /// <summary>
    /// The first read of Current runs Load. A default Lazy is thread-safe and caches a thrown
    /// exception, so an invalid configuration fails on every read for the life of the process.
    /// </summary>
    private static readonly Lazy<PluginEnvironmentSettings> CurrentValue = new(Load);

    public static PluginEnvironmentSettings Current => CurrentValue.Value;

    private static PluginEnvironmentSettings Load()
    {
        // The packaged file is parsed even when every environment variable is set, so a malformed
        // file still throws.
        var packagedSettings = LoadPackagedSettings();
        // Precedence is environment variable, then packaged value, then "development"; blank
        // values are skipped and the winner is trimmed and lowercased, e.g. " Production " becomes
        // "production".
        var environment = FirstValue(
            Environment.GetEnvironmentVariable("DALDAREN_DEPLOYMENT_ENV"),
            packagedSettings?.DeploymentEnvironment,
            "development").ToLowerInvariant();

        // Any other name, e.g. "staging", stops loading here.
        if (environment is not ("development" or "test" or "production"))
            throw new InvalidOperationException($"Unsupported DaldaRen deployment environment: {environment}.");

        // Unlike the environment, the URLs have no fallback: with neither source set, FirstValue
        // yields an empty string, which ValidateEndpoint rejects.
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

    /// <summary>
    /// Returns null when the assembly location gives no directory or the file is absent, leaving
    /// environment variables and defaults to decide.
    /// </summary>
    private static PluginEnvironmentSettings? LoadPackagedSettings()
    {
        var assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        if (string.IsNullOrWhiteSpace(assemblyDirectory))
            return null;

        var settingsPath = Path.Combine(assemblyDirectory, ConfigurationFileName);
        if (!File.Exists(settingsPath))
            return null;

        try
        {
            // A file containing just JSON null deserializes to null and is treated like an absent
            // file.
            return JsonSerializer.Deserialize<PluginEnvironmentSettings>(
                File.ReadAllText(settingsPath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException exception)
        {
            // Only parse errors are wrapped; I/O errors from reading the file pass through
            // unchanged.
            throw new InvalidOperationException($"{ConfigurationFileName} is invalid.", exception);
        }
    }

    private static string ValidateEndpoint(string value, string name, string environment)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && (environment != "development" || uri.Scheme != Uri.UriSchemeHttp)))
            throw new InvalidOperationException(
                $"{name} URL is not configured. Reinstall a correctly configured build or set its DaldaRen environment variable.");

        // In production the lowercased host is rejected if it contains "apidev." or ".dev.",
        // starts with "dev.", or ends with ".dev"; e.g. "api.dev.host" and "dev.host" both throw.
        var host = uri.Host.ToLowerInvariant();
        if (environment == "production" &&
            (host.Contains("apidev.", StringComparison.Ordinal) || host.StartsWith("dev.", StringComparison.Ordinal) ||
             host.Contains(".dev.", StringComparison.Ordinal) || host.EndsWith(".dev", StringComparison.Ordinal)))
            throw new InvalidOperationException($"Production cannot use the development {name} endpoint.");

        // Trailing slashes are removed so Url can append paths that begin with "/"; the trimmed
        // input string is returned, not a normalized Uri.
        return value.TrimEnd('/');
    }

    /// <summary>
    /// First non-blank value, trimmed, or an empty string when all are null or blank.
    /// </summary>
    private static string FirstValue(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
}

/// <summary>
/// Serialized as JSON into the password field of a Keychain item.
/// </summary>
internal sealed record StoredPrisalioSession(
    string Token,
    string VisitorCode,
    string Email,
    DateTimeOffset ExpiresAt);

/// <summary>
/// One Keychain item per account under a fixed service name. Off macOS, Save and Delete do nothing
/// and Load returns null.
/// </summary>
internal static class PrisalioSessionCredentialStore
{
    private const string Service = "com.daldaren.rhino-agent.session";

    public static StoredPrisalioSession? Load(string account)
    {
        if (!OperatingSystem.IsMacOS())
            return null;

        // -w prints only the stored password. A missing item gives a nonzero exit, which
        // allowFailure turns into an empty string and so a null result.
        var json = RunSecurity(["find-generic-password", "-a", account, "-s", Service, "-w"], allowFailure: true);
        if (string.IsNullOrWhiteSpace(json))
            return null;

        // An unreadable entry is deleted so later loads stop failing on it.
        try { return JsonSerializer.Deserialize<StoredPrisalioSession>(json); }
        catch (JsonException) { Delete(account); return null; }
    }

    public static void Save(string account, StoredPrisalioSession session)
    {
        if (!OperatingSystem.IsMacOS())
            return;

        var json = JsonSerializer.Serialize(session);
        // -U updates an existing item for the same account and service instead of failing on the
        // duplicate.
        RunSecurity(["add-generic-password", "-U", "-a", account, "-s", Service, "-w", json]);
    }

    public static void Delete(string account)
    {
        if (!OperatingSystem.IsMacOS())
            return;

        // Deleting an item that does not exist is not treated as an error.
        RunSecurity(["delete-generic-password", "-a", account, "-s", Service], allowFailure: true);
    }

    /// <summary>
    /// Runs the security tool directly, without a shell. ArgumentList passes each argument as its
    /// own argv entry, so values need no quoting. Returns trimmed standard output on exit code 0.
    /// Otherwise it returns an empty string when failure is allowed and throws with the tool's
    /// error text when it is not.
    /// </summary>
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
        var output = process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        // ExitCode can only be read after the process has exited.
        process.WaitForExit();

        if (process.ExitCode != 0 && !allowFailure)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(error)
                ? "Unable to update macOS Keychain."
                : error.Trim());

        return process.ExitCode == 0 ? output.Trim() : string.Empty;
    }
}

/// <summary>
/// Deserialized with web defaults, so the service's camelCase names map to these properties.
/// </summary>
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

/// <summary>
/// Client of the Rhino Agent service; the account token is passed per call as a bearer token.
/// Agent replies are server-sent events ("event: type", "data: JSON object", blank line) handed to
/// onEvent in order as they arrive, on a thread-pool thread; an exception thrown by onEvent ends
/// the call with that exception. Event types: "text-delta" {text}; "tool-call-start" {toolCallId,
/// toolName}; "tool-call" {toolCallId, toolName, requiresApproval, input}; "tool-result"
/// {toolCallId, toolName, artifacts: [artifact], material?}; "rhino-action" (a pending plug-in
/// action: {actionId, action, title, runId, toolCallId, toolName, requiresApproval, artifact?,
/// material?, document}); "error" {message}; "finish" {runId, sessionId}.
/// </summary>
internal sealed class RhinoAgentClient : IDisposable
{
    /// <summary>
    /// Web defaults write camelCase names and read names case-insensitively; the anonymous request
    /// bodies below therefore go out with their parameter names as JSON keys, nulls included.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One HttpClient serves every call of this instance and is released by Dispose; its timeout is
    /// raised to ten minutes for long generation and streaming requests.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>False when the service does not answer healthy within five seconds.</summary>
    public async Task<bool> IsHealthyAsync()
    {
        // This five-second token bounds the health check on its own. Only network failures and
        // cancellations or timeouts map to false; any other exception propagates.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            using var response = await _http.GetAsync(Url("/health"), timeout.Token);
            return response.IsSuccessStatusCode;
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// The body is buffered into memory; Absolute resolves a relative url against the agent base
    /// URL and keeps an absolute one as given.
    /// </summary>
    public async Task<byte[]> DownloadAsync(string url, CancellationToken cancellationToken = default)
    {
        using var response = await _http.GetAsync(Absolute(url), cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    /// <summary>Streams the file to destinationPath; a failed download leaves no partial file.</summary>
    public async Task DownloadModelAsync(string url, string destinationPath, CancellationToken cancellationToken = default)
    {
        // Headers-only completion lets the body stream to disk instead of being buffered first.
        using var response = await _http.GetAsync(Absolute(url), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        try
        {
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            // File.Create overwrites an existing file at destinationPath.
            await using var destination = File.Create(destinationPath);
            await source.CopyToAsync(destination, cancellationToken);
        }
        catch
        {
            // Both streams are disposed by the time this runs, so the partial file is closed and
            // can be deleted. A failed delete is ignored and the original exception is rethrown.
            try { File.Delete(destinationPath); } catch (IOException) { }
            throw;
        }
    }

    /// <summary>
    /// Escaping keeps a record id containing "/" or "?" inside one path segment.
    /// </summary>
    public Task<RhinoAssetDownload> ResolveAssetDownloadAsync(string token, string recordId, CancellationToken cancellationToken = default) =>
        SendAsync<RhinoAssetDownload>(HttpMethod.Get, $"/assets/{Uri.EscapeDataString(recordId)}/download", token, null, cancellationToken);

    public async Task<IReadOnlyList<RhinoGenerationAsset>> ListAssetsAsync(string token, CancellationToken cancellationToken = default) =>
        await SendAsync<RhinoGenerationAsset[]>(HttpMethod.Get, "/assets", token, null, cancellationToken);

    /// <summary>
    /// The JSON answer is read into a JsonElement and discarded; a 204 reply is also accepted.
    /// </summary>
    public Task DeleteAssetAsync(string token, string recordId, CancellationToken cancellationToken = default) =>
        SendAsync<JsonElement>(HttpMethod.Delete, $"/assets/{Uri.EscapeDataString(recordId)}", token, null, cancellationToken);

    public Task RegisterAssetAsync(string token, string assetKey, string kind, string url, string mimeType, string fileName, string format,
        string feature, string title, string taskId, string? previewUrl, CancellationToken cancellationToken = default) =>
        SendAsync<JsonElement>(HttpMethod.Post, "/assets", token,
            new { assetKey, kind, url, mimeType, fileName, format, feature, title, taskId, previewUrl }, cancellationToken);

    public async Task<IReadOnlyList<RhinoAgentSession>> ListSessionsAsync(string token, CancellationToken cancellationToken = default) =>
        await SendAsync<RhinoAgentSession[]>(HttpMethod.Get, "/sessions", token, null, cancellationToken);

    public async Task<IReadOnlyList<RhinoAgentMessage>> GetMessagesAsync(string token, string sessionId, CancellationToken cancellationToken = default) =>
        await SendAsync<RhinoAgentMessage[]>(HttpMethod.Get, $"/sessions/{Uri.EscapeDataString(sessionId)}/messages", token, null, cancellationToken);

    public Task<RhinoAgentSession> CreateSessionAsync(string token, string title, CancellationToken cancellationToken = default) =>
        SendAsync<RhinoAgentSession>(HttpMethod.Post, "/sessions", token, new { title }, cancellationToken);

    /// <summary>Sends a message to the agent and hands the streamed reply to onEvent.</summary>
    public Task StreamAsync(string token, string sessionId, string prompt, string? attachmentUrl, RhinoAgentDocument document, string culture,
        string? imageModelId, Action<AgentStreamEvent> onEvent, CancellationToken cancellationToken = default) =>
        ReadEventsAsync($"/sessions/{Uri.EscapeDataString(sessionId)}/stream", token,
            new { prompt, attachmentUrl, document, culture, imageModelId }, onEvent, cancellationToken);

    /// <summary>Reports the outcome of a pending plug-in action; the agent's continuation is streamed to onEvent.</summary>
    public Task ResumeActionAsync(string? token, string actionId, bool approved, bool completed, string message, uint runtimeSerialNumber,
        IReadOnlyList<string>? resultObjectIds, IReadOnlyDictionary<string, object?>? payload, Action<AgentStreamEvent> onEvent,
        CancellationToken cancellationToken = default) =>
        ReadEventsAsync($"/actions/{Uri.EscapeDataString(actionId)}/resume",
            string.IsNullOrWhiteSpace(token) ? throw new InvalidOperationException("Sign in to DaldaRen first.") : token,
            new { approved, completed, message, runtimeSerialNumber, resultObjectIds, payload }, onEvent, cancellationToken);

    public Task<RhinoRegionRenderResult> RegionRenderAsync(string token, string sourceUrl, string maskPngBase64, string sourcePngBase64,
        string prompt, CancellationToken cancellationToken = default) =>
        SendAsync<RhinoRegionRenderResult>(HttpMethod.Post, "/images/region", token,
            new { sourceUrl, maskPngBase64, sourcePngBase64, prompt }, cancellationToken);

    public Task<RhinoUpscaleResult> UpscaleAsync(string token, string sourceUrl, string prompt, string creativity, string resolution,
        CancellationToken cancellationToken = default) =>
        SendAsync<RhinoUpscaleResult>(HttpMethod.Post, "/images/upscale", token, new { sourceUrl, prompt, creativity, resolution }, cancellationToken);

    public Task<RhinoTextImageResult> GenerateTextImagesAsync(string token, string prompt, string negativePrompt, string ratio, string modelId,
        int count, CancellationToken cancellationToken = default) =>
        SendAsync<RhinoTextImageResult>(HttpMethod.Post, "/images/text", token,
            new { prompt, negativePrompt, ratio, modelId, count }, cancellationToken);

    /// <summary>The generated results an event carries (its "artifacts" array), none for other events.</summary>
    public static IReadOnlyList<RhinoAgentArtifact> ArtifactsFrom(AgentStreamEvent streamEvent) =>
        streamEvent.Payload.TryGetProperty("artifacts", out var artifacts) && artifacts.ValueKind == JsonValueKind.Array
            ? artifacts.Deserialize<RhinoAgentArtifact[]>(Json) ?? []
            : [];

    /// <summary>The plug-in action a "rhino-action" event requests, null for other events.</summary>
    public static RhinoPendingAction? PendingActionFrom(AgentStreamEvent streamEvent) =>
        streamEvent.Type == "rhino-action"
            ? streamEvent.Payload.Deserialize<RhinoPendingAction>(Json) is { } action ? action with { Destination = null } : null
            : null;

    public void Dispose() => _http.Dispose();

    private static string Url(string path) => PluginEnvironment.Current.RhinoAgentBaseUrl + path;

    private static Uri Absolute(string url) => new(new Uri(PluginEnvironment.Current.RhinoAgentBaseUrl + "/"), url);

    private static HttpRequestMessage Request(HttpMethod method, string path, string token, object? body)
    {
        var request = new HttpRequestMessage(method, Url(path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Requests without a body carry no content and no content type.
        if (body is not null)
            request.Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
        return request;
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, string token, object? body, CancellationToken cancellationToken)
    {
        using var request = Request(method, path, token, body);
        using var response = await _http.SendAsync(request, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        // A 204 reply yields default(T): null for arrays and records despite the non-nullable
        // signature.
        if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
            return default!;
        // A body of JSON null is reported as an error rather than returned.
        return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken)
            ?? throw new InvalidOperationException("Rhino Agent returned an empty answer.");
    }

    /// <summary>
    /// ConfigureAwait(false) keeps continuations, and therefore onEvent calls, off the caller's
    /// synchronization context.
    /// </summary>
    private async Task ReadEventsAsync(string path, string token, object body, Action<AgentStreamEvent> onEvent, CancellationToken cancellationToken)
    {
        using var request = Request(HttpMethod.Post, path, token, body);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false), Encoding.UTF8);
        // The event type and data lines accumulate across lines until a blank line dispatches
        // them; an event without an "event:" line is typed "message".
        string? type = null;
        var data = new StringBuilder();
        while (true)
        {
            var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrEmpty(line))
            {
                // A blank line (or the end of the stream) completes the event collected so far.
                if (type is not null || data.Length > 0)
                    onEvent(AgentStreamEvent.FromData(type ?? "message", data.ToString()));
                type = null;
                data.Clear();
                // ReadLineAsync returns null at end of stream; any event still pending was already
                // dispatched above before returning.
                if (line is null) return;
                continue;
            }
            // Lines starting with a colon are stream comments and are skipped.
            if (line.StartsWith(':')) continue;
            var colon = line.IndexOf(':');
            // A line without a colon is a field name with an empty value. For "data: x", one
            // leading space is dropped from the value, giving "x".
            var field = colon < 0 ? line : line[..colon];
            var value = colon < 0 ? string.Empty : line[(colon + 1)..];
            if (value.StartsWith(' ')) value = value[1..];
            // Repeated data lines join with newlines, e.g. "data: a" and "data: b" become "a\nb";
            // other fields such as id or retry are ignored.
            if (field == "event") type = value;
            else if (field == "data") data.Append(data.Length > 0 ? "\n" : string.Empty).Append(value);
        }
    }

    /// <summary>
    /// A non-success status becomes an InvalidOperationException whose message comes from
    /// TestEnvironmentSession.ErrorMessageAsync.
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(await TestEnvironmentSession.ErrorMessageAsync(response, "Rhino Agent", cancellationToken));
    }
}
