// Stand-in for the two DaldaRen web services: the DaldaRen API under /api (signed requests:
// sign-in, profile, uploads, render/3D generation tasks) and the Rhino Agent service under /agent
// (bearer token: assets, downloads, sessions, messages, streamed agent replies, text to image,
// region rendering, upscaling), one ASP.NET Core app on one port. Tests host it in-process.
using System.Security.Cryptography;
using System.Text;
using DaldaRen.RhinoAgent.Core;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace DaldaRen.Services;

internal sealed record LoginRequest(string? Email, string? Password);
internal sealed record GenerationRequest(string? Workflow, string? SourceUrl, string? Prompt, Dictionary<string, string>? Settings);
internal sealed record SessionRequest(string? Title);
internal sealed record StreamRequest(string? Prompt, string? AttachmentUrl, DocumentInfo? Document, string? Culture, string? ImageModelId);
internal sealed record ResumeRequest(bool Approved, bool Completed, string? Message, uint RuntimeSerialNumber, string[]? ResultObjectIds,
    System.Text.Json.JsonElement? Payload);
internal sealed record RegisterAssetRequest(string? AssetKey, string? Kind, string? Url, string? MimeType, string? FileName, string? Format,
    string? Feature, string? Title, string? TaskId, string? PreviewUrl);
internal sealed record TextImageRequest(string? Prompt, string? NegativePrompt, string? Ratio, string? ModelId, int Count);
internal sealed record RegionRequest(string? SourceUrl, string? MaskPngBase64, string? SourcePngBase64, string? Prompt);
internal sealed record UpscaleRequest(string? SourceUrl, string? Prompt, string? Creativity, string? Resolution);
internal sealed record GeneratedMedia(byte[] Bytes, string FileName, string MimeType, string Format, int? Width, int? Height, string PreviewUrl);

public sealed class DaldaRenServicesHost : IAsyncDisposable
{
    public const string TimestampHeader = "X-DaldaRen-Timestamp";
    public const string NonceHeader = "X-DaldaRen-Nonce";
    public const string VisitorHeader = "X-DaldaRen-Visitor";
    private readonly WebApplication _app;
    private readonly ServiceState _state = new();
    private readonly AgentResponder _responder;

    private DaldaRenServicesHost(WebApplication app)
    {
        _app = app;
        _responder = new AgentResponder(_state);
    }

    /// <summary>Scheme, host and port the services listen on, e.g. http://127.0.0.1:5080.</summary>
    public string BaseAddress => _state.BaseAddress;
    public string ApiBaseUrl => BaseAddress + "/api";
    public string AgentBaseUrl => BaseAddress + "/agent";

    /// <summary>How long every generation runs before it finishes (default 1 s).</summary>
    public TimeSpan GenerationDuration
    {
        get => _state.GenerationDuration;
        set => _state.GenerationDuration = value;
    }

    /// <summary>Starts the services on the URL (port 0 picks a free port).</summary>
    public static async Task<DaldaRenServicesHost> StartAsync(string url = "http://127.0.0.1:0")
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var host = new DaldaRenServicesHost(builder.Build());
        host.MapRoutes();
        await host._app.StartAsync();
        host._state.BaseAddress = host._app.Services.GetRequiredService<IServer>().Features
            .Get<IServerAddressesFeature>()!.Addresses.First().TrimEnd('/');
        return host;
    }

    /// <summary>Moves the services' clock (token expiry) forward, or back with a negative span.</summary>
    public void AdvanceClock(TimeSpan by) => _state.ClockOffset += by;

    /// <summary>Adds credits and free 3D uses to a registered account, and makes it a member when asked.</summary>
    public void Grant(string email, decimal credits = 0, int free3DUses = 0, bool member = false)
    {
        var account = _state.FindAccount(email) ?? throw new InvalidOperationException($"No DaldaRen account for {email}: sign in first.");
        lock (_state.Gate)
        {
            account.Credits += credits;
            account.Free3DUses += free3DUses;
            account.Member |= member;
        }
    }

    public decimal Credits(string email) => _state.FindAccount(email)?.Credits ?? throw new InvalidOperationException($"No DaldaRen account for {email}.");

    /// <summary>"running", "succeeded", "cancelled" or "failed".</summary>
    public string TaskStatus(string taskId) =>
        _state.Tasks.TryGetValue(taskId, out var task) ? task.Status : throw new KeyNotFoundException($"No generation task {taskId}.");

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private void MapRoutes()
    {
        _app.Use(async (context, next) =>
        {
            try
            {
                if (context.Request.Path.StartsWithSegments("/api"))
                    await VerifySignatureAsync(context);
                await next(context);
            }
            catch (ServiceException exception) when (!context.Response.HasStarted)
            {
                context.Response.StatusCode = exception.Status;
                await context.Response.WriteAsJsonAsync(new { message = exception.Message });
            }
        });
        MapApi(_app.MapGroup("/api"));
        MapAgent(_app.MapGroup("/agent"));
    }

    /// <summary>
    /// The signed parameters are the query parameters plus "timestamp" and "nonce" (their headers),
    /// plus "bodySha256" (lower-case hex) for a non-JSON body; a JSON body is signed as itself. The
    /// bearer token, or else the visitor code header, seeds the signature, which travels in the
    /// header named by CreateSignatureHeaderName(request path).
    /// </summary>
    private async Task VerifySignatureAsync(HttpContext context)
    {
        var request = context.Request;
        var signature = request.Headers[TestApiRequestSigner.CreateSignatureHeaderName(request.Path.Value!)].ToString();
        if (signature.Length == 0)
            throw new ServiceException(401, "This request is not signed: DaldaRen API requests need the test environment signature.");
        var timestamp = request.Headers[TimestampHeader].ToString();
        var nonce = request.Headers[NonceHeader].ToString();
        if (!long.TryParse(timestamp, out var seconds) || nonce.Length == 0)
            throw new ServiceException(401, "The request signature is missing its timestamp or nonce.");
        if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - seconds) > 300)
            throw new ServiceException(401, "The request timestamp is outside the allowed five minutes.");

        request.EnableBuffering();
        using var buffer = new MemoryStream();
        await request.Body.CopyToAsync(buffer, context.RequestAborted);
        request.Body.Position = 0;
        var body = buffer.ToArray();
        context.Items["body"] = body;

        var parameters = request.Query.ToDictionary(pair => pair.Key, pair => pair.Value.ToString());
        parameters["timestamp"] = timestamp;
        parameters["nonce"] = nonce;
        var isJson = request.ContentType?.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) == true;
        if (!isJson && body.Length > 0)
            parameters["bodySha256"] = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
        var expected = TestApiRequestSigner.Sign(BearerToken(context) ?? string.Empty, request.Headers[VisitorHeader].ToString(),
            parameters, isJson ? Encoding.UTF8.GetString(body) : null);
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(signature)))
            throw new ServiceException(403, "The request signature is invalid.");
        if (!_state.UsedNonces.TryAdd(nonce, 0))
            throw new ServiceException(403, "This signed request was already used (repeated nonce).");
    }

    private void MapApi(RouteGroupBuilder api)
    {
        api.MapPost("/auth/login", (LoginRequest body) =>
        {
            var (token, account, expiresAt) = _state.SignIn(body.Email, body.Password);
            return new { token, email = account.Email, expiresAt };
        });
        api.MapGet("/account/profile", (HttpContext context) =>
        {
            var account = Account(context);
            lock (_state.Gate)
                return new { displayName = account.DisplayName, email = account.Email, plan = account.Plan, credits = account.Credits,
                    free3DUses = account.Free3DUses, member = account.Member };
        });
        api.MapPost("/uploads", (HttpContext context, string? fileName) =>
        {
            var account = Account(context);
            var bytes = (byte[])context.Items["body"]!;
            if (bytes.Length == 0) throw new ServiceException(400, "The upload is empty.");
            var name = Path.GetFileName(fileName ?? string.Empty);
            if (name.Length == 0) name = $"rhino-capture-{_state.Now:yyyyMMdd-HHmmss}.png";
            // Other files (e.g. a zipped model package) are hosted as they are, outside the image history.
            if (!MimeType(name).StartsWith("image/", StringComparison.Ordinal))
                return new { url = _state.Store(bytes, name, MimeType(name)).Url, width = (int?)null, height = (int?)null };
            var (width, height) = Media.Size(bytes);
            var file = _state.Store(bytes, name, MimeType(name));
            _state.AddAsset(account, "image", file, Path.GetExtension(name).TrimStart('.').ToLowerInvariant(), "Rhino Capture",
                fileName is null ? "Active view capture" : Path.GetFileNameWithoutExtension(name), file.Id);
            return new { url = file.Url, width = (int?)width, height = (int?)height };
        });
        api.MapPost("/generations", (HttpContext context, GenerationRequest body) => new { taskId = StartGeneration(Account(context), body).Id });
        api.MapGet("/generations/{taskId}", (HttpContext context, string taskId) =>
        {
            var task = FindTask(context, taskId);
            lock (_state.Gate)
                return new { taskId, status = task.Status, message = task.Message, result = task.Result };
        });
        api.MapPost("/generations/{taskId}/cancel", (HttpContext context, string taskId) =>
        {
            var task = FindTask(context, taskId);
            bool cancelled;
            lock (_state.Gate)
            {
                cancelled = task.Status == "running";
                if (cancelled) task.Status = "cancelled";
            }
            if (cancelled)
            {
                task.Cancellation.Cancel();
                _state.Refund(task.Charge);
            }
            return new { taskId, status = task.Status };
        });
    }

    private void MapAgent(RouteGroupBuilder agent)
    {
        agent.MapGet("/health", () => new { status = "ok", service = "rhino-agent", time = _state.Now });
        agent.MapGet("/files/{id}/{**name}", (string id) => _state.FindFile(id) is { } file
            ? Results.File(file.Bytes, file.MimeType, file.FileName)
            : Results.Json(new { message = "This file is not available." }, statusCode: 404));

        agent.MapGet("/assets", (HttpContext context) =>
        {
            var account = Account(context);
            lock (_state.Gate) return account.Assets.OrderByDescending(asset => asset.CreatedAt).ToArray();
        });
        agent.MapPost("/assets", (HttpContext context, RegisterAssetRequest body) =>
        {
            var account = Account(context);
            if (string.IsNullOrWhiteSpace(body.Url) || body.Kind is not ("image" or "model3d"))
                throw new ServiceException(400, "An asset needs a URL and the kind \"image\" or \"model3d\".");
            var fileName = string.IsNullOrWhiteSpace(body.FileName) ? Path.GetFileName(new Uri(body.Url).AbsolutePath) : body.FileName;
            return _state.AddAsset(account, new AssetRecord(ServiceState.NewId(), body.AssetKey ?? ServiceState.NewId(), body.Kind, body.Url,
                body.PreviewUrl ?? (body.Kind == "image" ? body.Url : string.Empty), body.MimeType ?? MimeType(fileName), fileName,
                body.Format ?? Path.GetExtension(fileName).TrimStart('.'), body.Feature ?? "DaldaRen", body.Title ?? fileName,
                body.TaskId ?? string.Empty, _state.Now));
        });
        agent.MapDelete("/assets/{recordId}", (HttpContext context, string recordId) =>
        {
            var account = Account(context);
            lock (_state.Gate)
                if (account.Assets.RemoveAll(asset => asset.RecordId == recordId) == 0)
                    throw new ServiceException(404, "This asset is no longer in your history.");
            return Results.NoContent();
        });
        agent.MapGet("/assets/{recordId}/download", (HttpContext context, string recordId) =>
        {
            var account = Account(context);
            AssetRecord asset;
            lock (_state.Gate)
                asset = account.Assets.FirstOrDefault(item => item.RecordId == recordId)
                    ?? throw new ServiceException(404, "This asset is no longer in your history.");
            var (url, member, preview) = _state.ResolveDownload(account, asset);
            return new { url, member, preview };
        });

        agent.MapGet("/sessions", (HttpContext context) =>
        {
            var account = Account(context);
            lock (_state.Gate)
                return account.Sessions.OrderByDescending(session => session.UpdatedAt)
                    .Select(session => new { session.Id, session.Title, session.CreatedAt, session.UpdatedAt }).ToArray();
        });
        agent.MapPost("/sessions", (HttpContext context, SessionRequest body) =>
        {
            var account = Account(context);
            var session = new AgentSession(ServiceState.NewId(), string.IsNullOrWhiteSpace(body.Title) ? "Rhino conversation" : body.Title.Trim(), _state.Now);
            lock (_state.Gate) account.Sessions.Add(session);
            return new { session.Id, session.Title, session.CreatedAt, session.UpdatedAt };
        });
        agent.MapGet("/sessions/{sessionId}/messages", (HttpContext context, string sessionId) =>
        {
            var session = FindSession(context, sessionId, out _);
            lock (_state.Gate) return session.Messages.ToArray();
        });
        agent.MapPost("/sessions/{sessionId}/stream", async (HttpContext context, string sessionId, StreamRequest body) =>
        {
            var session = FindSession(context, sessionId, out var account);
            if (string.IsNullOrWhiteSpace(body.Prompt)) throw new ServiceException(400, "Write a message first.");
            var events = new SseWriter(context.Response, context.RequestAborted);
            await events.StartAsync();
            await _responder.RespondAsync(account, session, body, events);
        });
        agent.MapPost("/actions/{actionId}/resume", async (HttpContext context, string actionId, ResumeRequest body) =>
        {
            var account = Account(context);
            PendingAction? action;
            lock (_state.Gate)
            {
                if (!_state.Actions.TryGetValue(actionId, out action) || action.Account != account)
                    throw new ServiceException(404, "This Rhino action is not pending.");
                if (action.Resumed) throw new ServiceException(409, "This Rhino action was already answered.");
                action.Resumed = true;
            }
            var events = new SseWriter(context.Response, context.RequestAborted);
            await events.StartAsync();
            await _responder.ResumeAsync(action, body, events);
        });

        agent.MapPost("/images/text", async (HttpContext context, TextImageRequest body) =>
        {
            var account = Account(context);
            var prompt = Required(body.Prompt, "Enter a prompt.");
            var modelId = string.IsNullOrWhiteSpace(body.ModelId) ? "gpt image 2" : body.ModelId.Trim();
            var count = Math.Clamp(body.Count, 1, 4);
            var ratio = string.IsNullOrWhiteSpace(body.Ratio) ? "1:1" : body.Ratio;
            var charge = _state.Charge(account, Prices.TextImage(modelId) * count);
            var images = await WorkAsync(charge, () => Enumerable.Range(0, count)
                .Select(index => Media.Pattern(ratio, $"{prompt}|{modelId.ToLowerInvariant()}|{index}")).ToArray(), context.RequestAborted);
            var taskId = ServiceState.NewId();
            var artifacts = images.Select((png, index) => _state.SaveResult(account, png, $"daldaren-text-image-{taskId[..8]}-{index + 1}.png",
                "image/png", "png", "image", "Text to Image", AgentResponder.Summary(prompt), taskId)).ToArray();
            return new { artifacts, assetSaveFailures = 0 };
        });
        agent.MapPost("/images/region", async (HttpContext context, RegionRequest body) =>
        {
            var account = Account(context);
            var prompt = Required(body.Prompt, "Describe what to render in the selected region.");
            var source = string.IsNullOrWhiteSpace(body.SourcePngBase64) ? _state.RequireImage(body.SourceUrl) : Base64(body.SourcePngBase64, "source");
            var mask = Base64(body.MaskPngBase64, "mask");
            var charge = _state.Charge(account, Prices.RegionRender);
            var png = await WorkAsync(charge, () => Media.Region(source, mask, prompt), context.RequestAborted);
            var taskId = ServiceState.NewId();
            var artifact = _state.SaveResult(account, png, $"daldaren-region-{taskId[..8]}.png", "image/png", "png", "image",
                "Region Rendering", AgentResponder.Summary(prompt), taskId);
            return new { taskId, url = artifact.Url, previewUrl = artifact.PreviewUrl, assetSaved = true };
        });
        agent.MapPost("/images/upscale", async (HttpContext context, UpscaleRequest body) =>
        {
            var account = Account(context);
            var source = _state.RequireImage(body.SourceUrl);
            var creativity = body.Creativity?.ToLowerInvariant() ?? "min";
            var resolution = body.Resolution?.ToLowerInvariant() ?? "2k";
            var charge = _state.Charge(account, Prices.Upscale(resolution));
            var png = await WorkAsync(charge, () => Media.Upscale(source, creativity, resolution, body.Prompt ?? string.Empty), context.RequestAborted);
            var taskId = ServiceState.NewId();
            var artifact = _state.SaveResult(account, png, $"daldaren-upscaled-{resolution}-{taskId[..8]}.png", "image/png", "png", "image",
                "Image Upscaler", $"Upscale {resolution.ToUpperInvariant()} · {creativity}", taskId);
            return new { taskId, url = artifact.Url, previewUrl = artifact.PreviewUrl, assetSaved = true };
        });
    }

    private GenerationTask StartGeneration(Account account, GenerationRequest request)
    {
        if (!Enum.TryParse<GenerationWorkflow>(request.Workflow, true, out var workflow))
            throw new ServiceException(400, $"Unknown generation workflow: {request.Workflow}.");
        string Setting(string key, string fallback) =>
            request.Settings?.TryGetValue(key, out var value) == true && !string.IsNullOrWhiteSpace(value) ? value.Trim() : fallback;

        Func<string, GeneratedMedia> produce;
        Charge charge;
        if (workflow == GenerationWorkflow.RenderCurrentView)
        {
            var model = Setting("model", "V3").ToUpperInvariant();
            if (model is not ("V1" or "V2" or "V3")) throw new ServiceException(400, $"Unknown render model: {model}.");
            var source = _state.RequireImage(request.SourceUrl, "captured view");
            charge = _state.Charge(account, Prices.Render(model));
            produce = id =>
            {
                var png = Media.Render(source, model);
                var (width, height) = Media.Size(png);
                return new GeneratedMedia(png, $"daldaren-render-{model.ToLowerInvariant()}-{id[..8]}.png", "image/png", "png", width, height, string.Empty);
            };
        }
        else if (workflow is GenerationWorkflow.ImageTo3D or GenerationWorkflow.TextTo3D)
        {
            var quality = Setting("quality", "Quality");
            var resultType = Setting("resultType", "Textured");
            if (quality is not ("Quality" or "Master") || resultType is not ("Textured" or "Clay"))
                throw new ServiceException(400, "Hi3D settings must be Quality or Master and Textured or Clay.");
            var fastMode = bool.TryParse(Setting("fastMode", "false"), out var fast) && fast;
            var textTo3D = workflow == GenerationWorkflow.TextTo3D;
            var prompt = request.Prompt?.Trim() ?? string.Empty;
            if (textTo3D && (prompt.Length == 0 || prompt.Length > 1024))
                throw new ServiceException(400, "Describe the object in 1 to 1024 characters.");
            var source = textTo3D ? null : _state.RequireImage(request.SourceUrl);
            charge = _state.Charge(account, Prices.ThreeD(quality, resultType, fastMode, textTo3D), threeD: true, referenceCoins: textTo3D ? 1m : 0m);
            produce = id => new GeneratedMedia(
                source is null ? Media.ModelFromText(prompt, resultType) : Media.ModelFromImage(source, resultType, "Image to 3D"),
                $"daldaren-{(textTo3D ? "text" : "image")}-to-3d-{id[..8]}.glb", "model/gltf-binary", "glb", null, null,
                request.SourceUrl ?? string.Empty);
        }
        else
        {
            throw new ServiceException(400, "Text to image runs on the Rhino Agent service.");
        }

        var task = new GenerationTask(ServiceState.NewId(), account, charge);
        _state.Tasks[task.Id] = task;
        _ = RunAsync(task, produce);
        return task;
    }

    private async Task RunAsync(GenerationTask task, Func<string, GeneratedMedia> produce)
    {
        try
        {
            await Task.Delay(_state.GenerationDuration, task.Cancellation.Token);
            var media = await Task.Run(() => produce(task.Id));
            var file = _state.Store(media.Bytes, media.FileName, media.MimeType);
            lock (_state.Gate)
            {
                if (task.Status != "running") return;
                task.Result = new
                {
                    taskId = task.Id, url = file.Url, previewUrl = media.MimeType == "image/png" ? file.Url : media.PreviewUrl,
                    width = media.Width, height = media.Height, assetSaved = false, mimeType = media.MimeType,
                    fileName = media.FileName, format = media.Format
                };
                task.Status = "succeeded";
            }
        }
        catch (OperationCanceledException)
        {
            // Cancel already set the status and refunded.
        }
        catch (Exception exception)
        {
            lock (_state.Gate)
            {
                if (task.Status != "running") return;
                task.Status = "failed";
                task.Message = exception.Message;
            }
            _state.Refund(task.Charge);
        }
    }

    /// <summary>Runs an agent-side generation for GenerationDuration; a failure or an aborted request refunds it.</summary>
    private async Task<T> WorkAsync<T>(Charge charge, Func<T> produce, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(_state.GenerationDuration, cancellationToken);
            return await Task.Run(produce, cancellationToken);
        }
        catch
        {
            _state.Refund(charge);
            throw;
        }
    }

    private GenerationTask FindTask(HttpContext context, string taskId)
    {
        var account = Account(context);
        return _state.Tasks.TryGetValue(taskId, out var task) && task.Account == account
            ? task
            : throw new ServiceException(404, "This generation task was not found.");
    }

    private AgentSession FindSession(HttpContext context, string sessionId, out Account account)
    {
        var owner = account = Account(context);
        lock (_state.Gate)
            return owner.Sessions.FirstOrDefault(session => session.Id == sessionId)
                ?? throw new ServiceException(404, "This conversation was not found.");
    }

    private Account Account(HttpContext context) => _state.Authenticate(BearerToken(context));

    private static string? BearerToken(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
    }

    private static string Required(string? value, string message) =>
        string.IsNullOrWhiteSpace(value) ? throw new ServiceException(400, message) : value.Trim();

    private static byte[] Base64(string? value, string what)
    {
        try { return Convert.FromBase64String(Required(value, $"The {what} image is missing.")); }
        catch (FormatException) { throw new ServiceException(400, $"The {what} image is not valid base64."); }
    }

    private static string MimeType(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".webp" => "image/webp",
        ".glb" => "model/gltf-binary",
        _ => "application/octet-stream"
    };
}
