using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DaldaRen.RhinoAgent.Core;

namespace DaldaRen.RhinoAgent.Cloud;

internal sealed record DaldaRenProfile(string? DisplayName, string? Email, string Plan, decimal Credits, int Free3DUses, bool Member);

/// <summary>
/// The signed-in DaldaRen account and client of the DaldaRen API. Every request is signed with
/// TestApiRequestSigner: the signed parameters are the query parameters plus "timestamp" (Unix
/// seconds, header X-DaldaRen-Timestamp) and "nonce" (header X-DaldaRen-Nonce), plus "bodySha256"
/// (lower-case hex SHA-256) for a body that is not JSON, while a JSON body is signed as itself. The
/// token travels as a bearer token and the visitor code in X-DaldaRen-Visitor; the signature goes in
/// the header named by CreateSignatureHeaderName(request path, e.g. "/api/account/profile").
/// A token the service refuses (401) or that has expired leaves the session signed out.
/// </summary>
internal sealed class TestEnvironmentSession : IDisposable
{
    private const string CredentialAccount = "default";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };
    private string _visitorCode = Guid.NewGuid().ToString("N");
    private string? _token;
    private string? _email;
    private DateTimeOffset _expiresAt;

    private sealed record LoginResult(string Token, string Email, DateTimeOffset ExpiresAt);
    private sealed record UploadResult(string Url);
    private sealed record StartResult(string TaskId);
    private sealed record TaskState(string TaskId, string Status, string? Message, RhinoGeneratedMediaResult? Result);

    public bool IsAuthenticated => _token is not null && DateTimeOffset.UtcNow < _expiresAt;

    public string? Token => IsAuthenticated ? _token : null;

    public string? SignedInEmail => IsAuthenticated ? _email : null;

    /// <summary>The deployment environment, e.g. "development".</summary>
    public string EnvironmentLabel => PluginEnvironment.Current.DeploymentEnvironment;

    public async Task LoginWithEmailAsync(string email, string password, CancellationToken cancellationToken)
    {
        var login = await SendAsync<LoginResult>(HttpMethod.Post, "/auth/login", JsonSerializer.Serialize(new { email = email.Trim(), password }, Json),
            cancellationToken, signedIn: false);
        _token = login.Token;
        _email = login.Email;
        _expiresAt = login.ExpiresAt;
        PrisalioSessionCredentialStore.Save(CredentialAccount, new StoredPrisalioSession(login.Token, _visitorCode, login.Email, login.ExpiresAt));
    }

    /// <summary>
    /// Restores the stored session (macOS keychain only) and checks it with the service; false when
    /// nothing is stored or it has expired, an exception when the service refuses it.
    /// </summary>
    public async Task<bool> TryRestoreAsync()
    {
        var stored = PrisalioSessionCredentialStore.Load(CredentialAccount);
        if (stored is null) return false;
        if (stored.ExpiresAt <= DateTimeOffset.UtcNow)
        {
            PrisalioSessionCredentialStore.Delete(CredentialAccount);
            return false;
        }
        (_token, _visitorCode, _email, _expiresAt) = (stored.Token, stored.VisitorCode, stored.Email, stored.ExpiresAt);
        await GetProfileAsync();
        return true;
    }

    public void Logout()
    {
        _token = null;
        _email = null;
        PrisalioSessionCredentialStore.Delete(CredentialAccount);
    }

    public Task<DaldaRenProfile> GetProfileAsync(CancellationToken cancellationToken = default) =>
        SendAsync<DaldaRenProfile>(HttpMethod.Get, "/account/profile", null, cancellationToken);

    public async Task<int?> GetRemaining3DFreeUsesAsync() => (await GetProfileAsync()).Free3DUses;

    /// <summary>Uploads a PNG to the account's private assets and returns its URL.</summary>
    public Task<string> UploadPngAsync(byte[] png, CancellationToken cancellationToken = default, string? fileName = null) =>
        UploadAsync(png, fileName, "image/png", cancellationToken);

    /// <summary>Uploads a local image file (a generation source) and returns its URL.</summary>
    public async Task<string> Upload3DSourceAsync(string path, CancellationToken cancellationToken)
    {
        var mimeType = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            _ => "application/octet-stream"
        };
        return await UploadAsync(await File.ReadAllBytesAsync(path, cancellationToken), Path.GetFileName(path), mimeType, cancellationToken);
    }

    /// <summary>
    /// Starts a render (settings "model" = V1|V2|V3, from sourceUrl), image to 3D (sourceUrl) or
    /// text to 3D (prompt), the 3D ones with "quality" = Quality|Master, "resultType" =
    /// Textured|Clay, "fastMode" = true|false. Returns the task id; a refused generation (e.g. not
    /// enough credits) throws InvalidOperationException with the service's message.
    /// </summary>
    public async Task<string> StartGenerationAsync(GenerationWorkflow workflow, string? sourceUrl, string? prompt,
        IReadOnlyDictionary<string, string> settings, CancellationToken cancellationToken)
    {
        var body = JsonSerializer.Serialize(new { workflow = workflow.ToString(), sourceUrl, prompt, settings }, Json);
        return (await SendAsync<StartResult>(HttpMethod.Post, "/generations", body, cancellationToken)).TaskId;
    }

    /// <summary>
    /// Polls the task until it finishes; a failed task throws InvalidOperationException with the
    /// service's message, a task cancelled on the service OperationCanceledException.
    /// </summary>
    public async Task<RhinoGeneratedMediaResult> WaitForGenerationAsync(string taskId, CancellationToken cancellationToken)
    {
        while (true)
        {
            var task = await SendAsync<TaskState>(HttpMethod.Get, $"/generations/{Uri.EscapeDataString(taskId)}", null, cancellationToken);
            switch (task.Status)
            {
                case "succeeded":
                    return task.Result ?? throw new InvalidOperationException("DaldaRen finished the generation without a result.");
                case "failed":
                    throw new InvalidOperationException(task.Message ?? "DaldaRen could not complete the generation.");
                case "cancelled":
                    throw new OperationCanceledException("The generation was cancelled.");
            }
            await Task.Delay(PollInterval, cancellationToken);
        }
    }

    public async Task CancelGenerationAsync(string taskId, CancellationToken cancellationToken = default) =>
        await SendAsync<JsonElement>(HttpMethod.Post, $"/generations/{Uri.EscapeDataString(taskId)}/cancel", null, cancellationToken);

    public void Dispose() => _http.Dispose();

    private async Task<string> UploadAsync(byte[] bytes, string? fileName, string mimeType, CancellationToken cancellationToken)
    {
        var query = fileName is null ? null : new Dictionary<string, string> { ["fileName"] = fileName };
        var content = new ByteArrayContent(bytes);
        content.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
        return (await SendAsync<UploadResult>(HttpMethod.Post, "/uploads", null, cancellationToken, query: query, content: content, rawBody: bytes)).Url;
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, string? jsonBody, CancellationToken cancellationToken,
        bool signedIn = true, IReadOnlyDictionary<string, string>? query = null, HttpContent? content = null, byte[]? rawBody = null)
    {
        if (signedIn && !IsAuthenticated)
            throw new InvalidOperationException("Sign in to DaldaRen first.");
        var token = signedIn ? _token! : string.Empty;
        var parameters = new Dictionary<string, string>(query ?? new Dictionary<string, string>())
        {
            ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture),
            ["nonce"] = Guid.NewGuid().ToString("N")
        };
        if (rawBody is { Length: > 0 })
            parameters["bodySha256"] = Convert.ToHexString(SHA256.HashData(rawBody)).ToLowerInvariant();
        var queryText = query is null || query.Count == 0
            ? string.Empty
            : "?" + string.Join("&", query.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));
        var uri = new Uri(PluginEnvironment.Current.PrisalioApiBaseUrl + path + queryText);

        using var request = new HttpRequestMessage(method, uri)
        {
            Content = jsonBody is null ? content : new StringContent(jsonBody, Encoding.UTF8, "application/json")
        };
        if (token.Length > 0)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        request.Headers.Add("X-DaldaRen-Visitor", _visitorCode);
        request.Headers.Add("X-DaldaRen-Timestamp", parameters["timestamp"]);
        request.Headers.Add("X-DaldaRen-Nonce", parameters["nonce"]);
        request.Headers.Add(TestApiRequestSigner.CreateSignatureHeaderName(uri.AbsolutePath),
            TestApiRequestSigner.Sign(token, _visitorCode, parameters, jsonBody));

        using var response = await _http.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var message = await ErrorMessageAsync(response, "DaldaRen API", cancellationToken);
            // A refused token signs the session out, so IsAuthenticated reports it.
            if (signedIn && response.StatusCode == HttpStatusCode.Unauthorized && ReferenceEquals(token, _token))
                Logout();
            throw new InvalidOperationException(message);
        }
        return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken)
            ?? throw new InvalidOperationException("DaldaRen API returned an empty answer.");
    }

    /// <summary>The service's "message", or the status when the answer has none.</summary>
    internal static async Task<string> ErrorMessageAsync(HttpResponseMessage response, string service, CancellationToken cancellationToken)
    {
        try
        {
            var body = await response.Content.ReadFromJsonAsync<JsonElement>(Json, cancellationToken);
            if (body.ValueKind == JsonValueKind.Object && body.TryGetProperty("message", out var message) &&
                message.GetString() is { Length: > 0 } text)
                return text;
        }
        catch (JsonException) { }
        catch (NotSupportedException) { }
        return $"{service} request failed ({(int)response.StatusCode} {response.ReasonPhrase}).";
    }
}
