// Stand-in for the DaldaRen agent's language model: a plain rule-based responder.
//
// Rules for a message (prompt lower-cased; the first matching rule wins):
//  1. "material": no selected objects in the request's document → text asking to select objects.
//     Otherwise runs daldaren-generate-material (2 coins; PBR maps seeded by the material name, the
//     prompt's words other than apply/material/selection/…), then requests apply-material for the
//     selected objects.
//  2. "insert" | "place" | "import" | "put " without "generate" | "create" | "make" | "draw" |
//     "design" | "render" | "turn ": requests insert-image (latest image; "image"/"picture"/"render")
//     or import-model (latest 3D model; "3d"/"model"), else the latest result of either kind; with
//     none → text saying there is nothing to place.
//  3. "3d": without "quality"/"master" (a quality name or a model id containing it) → asks for the
//     Hi3D settings (names Quality, Master, Textured, Clay and Fast Mode) and remembers the request.
//     With it → "clay" picks Clay (else Textured), "fast mode on"/"parallel" turns Fast Mode on
//     (else off); runs daldaren-image-to-3d when there is a source (the attachment, the remembered
//     request's attachment, or the latest image when the request mentions image/picture/render),
//     else daldaren-text-to-3d of the remembered request (or this prompt). Hi3D price, a free 3D use
//     covering all but the reference coins.
//  4. "render": with an attached view → daldaren-render-view ("v1"/"v2" pick V1/V2, else V3; 1/2/3
//     coins). Without → text asking to attach the view with the ＋ button and ask again (no charge).
//  5. "image" | "picture" | "photo" | "draw", or an answer naming a model after a model question:
//     the image model named in the prompt (label, longest match) or else the id sent by the plug-in;
//     with neither → asks which model, one "- <label>" line per model, and remembers the request.
//     With a model → daldaren-generate-image (text-to-image price of the model) of the remembered
//     request (or this prompt).
//  6. "document" → requests get-document-info.   7. "selection" | "selected" → get-selection-summary.
//  8. "capture" | "screenshot" | "view" → requests capture-active-view.   9. Otherwise a help text.
// After rules 3–5 a place keyword (rule 2's list) also requests insert-image/import-model for the new
// result. Generations charge when they start (an "error" event {message} when the balance is short)
// and save their artifacts to the asset history. On resume: declined → "The action was declined." plus
// the plug-in's message; not completed → "The Rhino action did not complete: …"; completed → the
// document info, selection summary, capture or "Done: <message>".
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DaldaRen.RhinoAgent.Core;

namespace DaldaRen.Services;

/// <summary>Writes one server-sent event stream and remembers what it said for the conversation history.</summary>
internal sealed class SseWriter(HttpResponse response, CancellationToken cancellationToken)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public CancellationToken CancellationToken => cancellationToken;
    public StringBuilder Text { get; } = new();
    public List<ArtifactRecord> Artifacts { get; } = [];

    public async Task StartAsync()
    {
        response.ContentType = "text/event-stream";
        response.Headers.CacheControl = "no-cache";
        await response.Body.FlushAsync(cancellationToken);
    }

    public async Task EventAsync(string type, object payload)
    {
        await response.WriteAsync($"event: {type}\ndata: {JsonSerializer.Serialize(payload, Json)}\n\n", cancellationToken);
        await response.Body.FlushAsync(cancellationToken);
    }

    /// <summary>Sends a paragraph as text-delta events of a few words each.</summary>
    public async Task TextAsync(string text)
    {
        if (Text.Length > 0) text = "\n\n" + text;
        Text.Append(text);
        var words = text.Split(' ');
        for (var index = 0; index < words.Length; index += 4)
        {
            var chunk = string.Join(' ', words.Skip(index).Take(4)) + (index + 4 < words.Length ? " " : string.Empty);
            await EventAsync("text-delta", new { text = chunk });
        }
    }
}

internal sealed class AgentResponder(ServiceState state)
{
    /// <summary>The plug-in's text-to-image models (label, request id).</summary>
    private static readonly (string Label, string Id)[] ImageModels =
    [
        ("GPT Image 2.5 Sunburst", "gpt image 2.5 sunburst"), ("GPT Image 2.5 Flare", "gpt image 2.5 flare"),
        ("QWen Image 3.0", "QWen Image 3.0"), ("QWen Image 3.0 Pro", "QWen Image 3.0 Pro"), ("GPT Image 2", "gpt image 2"),
        ("Nano Banana 2", "nano banana 2"), ("Nano Banana Pro", "nano banana pro"), ("Nano Banana", "nano banana"),
        ("Seedream 5.0 Pro", "seedream 5.0 pro"), ("Seedream 4.5", "seedream 4.5"), ("Seedream 4.0", "seedream 4.0"),
        ("Qwen-Image", "v3"), ("Model V3", "v4"), ("Model V2", "v2")
    ];

    private static readonly string[] PlaceWords = ["insert", "place", "import", "put "];
    private static readonly HashSet<string> MaterialStopWords =
    [
        "apply", "a", "an", "the", "material", "materials", "pbr", "to", "on", "for", "my", "selected", "selection", "objects", "object",
        "it", "them", "please", "make", "create", "generate", "give", "with", "of", "this", "these", "and", "use", "add"
    ];

    private sealed record Turn(Account Account, AgentSession Session, string RunId, DocumentInfo Document, SseWriter Events);

    /// <summary>The request without its leading "generate an image of", e.g. "a lighthouse".</summary>
    private static string Subject(string request)
    {
        var subject = Regex.Replace(request, @"^\s*(please\s+)?(generate|create|make|draw|design)\s+(me\s+)?(an?\s+)?(3d\s+model|image|picture|photo)?\s*(of\s+)?",
            string.Empty, RegexOptions.IgnoreCase);
        return Summary(subject.Length > 0 ? subject : request);
    }

    public static string Summary(string text)
    {
        var compact = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return compact.Length <= 60 ? compact : compact[..57] + "…";
    }

    public Task RespondAsync(Account account, AgentSession session, StreamRequest request, SseWriter events)
    {
        var prompt = request.Prompt!.Trim();
        AddMessage(session, "user", prompt, []);
        var turn = new Turn(account, session, ServiceState.NewId(), request.Document ?? new DocumentInfo(0, null, null, []), events);
        return RunAsync(turn, () => HandleAsync(turn, prompt, request.AttachmentUrl, request.ImageModelId));
    }

    public Task ResumeAsync(PendingAction action, ResumeRequest resume, SseWriter events)
    {
        var turn = new Turn(action.Account, action.Session, action.RunId,
            action.Document with { RuntimeSerialNumber = resume.RuntimeSerialNumber }, events);
        return RunAsync(turn, () => ContinueAsync(turn, action, resume));
    }

    private async Task RunAsync(Turn turn, Func<Task> body)
    {
        var failed = false;
        try
        {
            await body();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            failed = true;
            turn.Events.Text.Append(turn.Events.Text.Length > 0 ? "\n\n" : string.Empty).Append(exception.Message);
            await turn.Events.EventAsync("error", new { message = exception.Message });
        }
        finally
        {
            if (turn.Events.Text.Length > 0 || turn.Events.Artifacts.Count > 0)
                AddMessage(turn.Session, "assistant", turn.Events.Text.ToString(), turn.Events.Artifacts.ToArray());
        }
        if (!failed) await turn.Events.EventAsync("finish", new { runId = turn.RunId, sessionId = turn.Session.Id });
    }

    private async Task HandleAsync(Turn turn, string prompt, string? attachmentUrl, string? imageModelId)
    {
        var lower = prompt.ToLowerInvariant();
        var place = Has(lower, PlaceWords);
        var generate = Has(lower, "generate", "create", "make", "draw", "design", "render", "turn ");
        var session = turn.Session;
        if (lower.Contains("material"))
            await MaterialAsync(turn, prompt);
        else if (place && !generate)
            await PlaceLatestAsync(turn, lower);
        else if (lower.Contains("3d"))
            await ThreeDAsync(turn, prompt, attachmentUrl, place);
        else if (lower.Contains("render"))
        {
            var model = lower.Contains("v1") ? "V1" : lower.Contains("v2") ? "V2" : "V3";
            if (!string.IsNullOrWhiteSpace(attachmentUrl))
                await RenderAsync(turn, attachmentUrl, model, place);
            else
                await turn.Events.TextAsync("I need the current Rhino view first. Attach it with the ＋ button, then ask me again to render it.");
        }
        else if (Has(lower, "image", "picture", "photo", "draw") || session.PendingImagePrompt is not null && ModelNamedIn(prompt) is not null)
            await ImageAsync(turn, prompt, imageModelId, place);
        else if (lower.Contains("document"))
        {
            await turn.Events.TextAsync("Let me read the Rhino document information.");
            await RequestActionAsync(turn, "get-document-info", "Read the document information");
        }
        else if (Has(lower, "selection", "selected"))
        {
            await turn.Events.TextAsync("Let me look at the current selection.");
            await RequestActionAsync(turn, "get-selection-summary", "Summarize the selection");
        }
        else if (Has(lower, "capture", "screenshot", "view"))
        {
            await turn.Events.TextAsync("I am asking the plug-in to capture the active Rhino view.");
            await RequestActionAsync(turn, "capture-active-view", "Capture the active Rhino view");
        }
        else
        {
            var words = prompt.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
            await turn.Events.TextAsync($"I read your {words}-word message but found no task in it. I can generate an image, a 3D model or a " +
                "PBR material, render the captured view, place results in Rhino, and read the document or the selection.");
        }
    }

    private async Task ContinueAsync(Turn turn, PendingAction action, ResumeRequest resume)
    {
        var message = resume.Message?.Trim() ?? string.Empty;
        if (!resume.Approved)
        {
            await turn.Events.TextAsync("The action was declined." + (message.Length > 0 ? " " + message : string.Empty));
            return;
        }
        if (!resume.Completed)
        {
            await turn.Events.TextAsync($"The Rhino action did not complete: {message}");
            return;
        }
        var payload = resume.Payload is { ValueKind: JsonValueKind.Object } value ? value : default;
        switch (action.Action)
        {
            case "get-document-info":
                await turn.Events.TextAsync($"Document “{Read(payload, "name")}” uses {Read(payload, "units")} with an absolute tolerance of " +
                    $"{Read(payload, "absoluteTolerance")}. It has {Read(payload, "objectCount")} object(s) on {Read(payload, "layerCount")} " +
                    $"layer(s); the active view is {Read(payload, "activeView")}.");
                break;
            case "get-selection-summary":
                await turn.Events.TextAsync($"{Read(payload, "selectedObjectCount")} object(s) selected. {Read(payload, "summary")}");
                break;
            case "capture-active-view":
                await turn.Events.TextAsync($"I captured the active view at {Read(payload, "width")} × {Read(payload, "height")}; it is saved in your assets.");
                break;
            default:
                var document = payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("document", out var info) ? info : default;
                await turn.Events.TextAsync($"Done: {message}" + (document.ValueKind == JsonValueKind.Object
                    ? $" (document “{Read(document, "name")}”, runtime serial {Read(document, "runtimeSerialNumber")})."
                    : string.Empty));
                break;
        }
    }

    private async Task MaterialAsync(Turn turn, string prompt)
    {
        var words = Regex.Split(prompt, @"[^\p{L}\p{N}-]+").Where(word => word.Length > 0 && !MaterialStopWords.Contains(word.ToLowerInvariant())).Take(3);
        var name = string.Join(' ', words.Select(word => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(word.ToLowerInvariant())));
        if (name.Length == 0) name = "DaldaRen Material";
        var selected = turn.Document.SelectedObjectIds ?? [];
        if (selected.Length == 0)
        {
            await turn.Events.TextAsync($"Select the objects that should get the “{name}” material in Rhino, then ask again.");
            return;
        }
        var charge = state.Charge(turn.Account, Prices.Material);
        var toolCallId = await ToolStartAsync(turn, "daldaren-generate-material", new { name, objectCount = selected.Length });
        var maps = await WorkAsync(turn, charge, () => Media.MaterialMaps(name));
        var urls = maps.ToDictionary(pair => pair.Key, pair =>
            state.Store(pair.Value, $"{name.ToLowerInvariant().Replace(' ', '-')}-{pair.Key}.png", "image/png").Url);
        var material = new { name, maps = urls };
        await turn.Events.EventAsync("tool-result", new { toolCallId, toolName = "daldaren-generate-material", material, artifacts = Array.Empty<object>() });
        await turn.Events.TextAsync($"I generated the PBR material “{name}” (base colour, normal, roughness, metallic and ambient occlusion " +
            $"maps) for {ServiceState.CoinText(charge.Coins)}. Confirm to apply it to the {selected.Length} selected object(s).");
        await RequestActionAsync(turn, "apply-material", $"Apply the “{name}” material to {selected.Length} selected object(s)", material: material);
    }

    private async Task PlaceLatestAsync(Turn turn, string lower)
    {
        var session = turn.Session;
        var artifact = Has(lower, "3d", "model") ? session.LatestModel
            : Has(lower, "image", "picture", "render") ? session.LatestImage
            : session.LatestArtifact;
        if (artifact is null)
        {
            await turn.Events.TextAsync("There is no generated result to place in this conversation yet. Ask me to generate an image or a 3D model first.");
            return;
        }
        await PlaceAsync(turn, artifact);
    }

    private async Task PlaceAsync(Turn turn, ArtifactRecord artifact)
    {
        var image = artifact.Kind == "image";
        await turn.Events.TextAsync(image ? $"I will place {artifact.FileName} in Rhino." : $"I will import {artifact.FileName} into Rhino.");
        await RequestActionAsync(turn, image ? "insert-image" : "import-model",
            image ? $"Insert {artifact.FileName} as a picture" : $"Import {artifact.FileName}", artifact: artifact);
    }

    private async Task ThreeDAsync(Turn turn, string prompt, string? attachmentUrl, bool place)
    {
        var lower = prompt.ToLowerInvariant();
        var session = turn.Session;
        var quality = lower.Contains("master") ? "Master" : lower.Contains("quality") ? "Quality" : null;
        if (quality is null)
        {
            session.Pending3D = (prompt, attachmentUrl);
            var reference = string.IsNullOrWhiteSpace(attachmentUrl) ? 1m : 0m;
            string Price(string q, string type, bool fast) => ServiceState.Coins(Hi3DPricing.Estimate(q, type, fast, reference).TotalCoins);
            await turn.Events.TextAsync("Which Hi3D settings should I use for the 3D model?\n" +
                $"- Quality: Quality (faster, {Price("Quality", "Textured", false)} coins) or Master (more detail, {Price("Master", "Textured", false)} coins)\n" +
                $"- Result type: Textured (with textures) or Clay (geometry only, {Price("Quality", "Clay", false)} coins with Quality)\n" +
                $"- Fast Mode: Off, or On for paid priority ({Price("Quality", "Textured", true)} coins with Quality · Textured)" +
                (turn.Account.Free3DUses > 0 ? $"\nYou have {turn.Account.Free3DUses} free 3D use(s) left." : string.Empty));
            return;
        }
        var resultType = lower.Contains("clay") ? "Clay" : "Textured";
        var fastMode = Regex.IsMatch(lower, @"fast\s*mode\s*[:·-]?\s*on\b") || lower.Contains("parallel");
        var pending = session.Pending3D;
        session.Pending3D = null;
        var description = pending?.Prompt ?? prompt;
        var sourceUrl = !string.IsNullOrWhiteSpace(attachmentUrl) ? attachmentUrl
            : pending?.AttachmentUrl ?? (Has(description.ToLowerInvariant(), "image", "picture", "render") ? session.LatestImage?.Url : null);
        var textTo3D = sourceUrl is null;
        var source = textTo3D ? null : state.RequireImage(sourceUrl);
        var charge = state.Charge(turn.Account, Prices.ThreeD(quality, resultType, fastMode, textTo3D), threeD: true, referenceCoins: textTo3D ? 1m : 0m);
        var tool = textTo3D ? "daldaren-text-to-3d" : "daldaren-image-to-3d";
        var toolCallId = await ToolStartAsync(turn, tool, new { prompt = description, sourceUrl, quality, resultType, fastMode });
        var glb = await WorkAsync(turn, charge, () => source is null
            ? Media.ModelFromText(description, resultType)
            : Media.ModelFromImage(source, resultType, Summary(description)));
        var artifact = state.SaveResult(turn.Account, glb, $"daldaren-{(textTo3D ? "text" : "image")}-to-3d-{ServiceState.NewId()[..8]}.glb",
            "model/gltf-binary", "glb", "model3d", textTo3D ? "Text to 3D" : "Image to 3D", Summary(description), turn.RunId, sourceUrl);
        await ToolResultAsync(turn, toolCallId, tool, artifact);
        var cost = charge.FreeUse
            ? "a free 3D use" + (charge.Coins > 0 ? $" plus {ServiceState.CoinText(charge.Coins)} for the reference image" : string.Empty)
            : ServiceState.CoinText(charge.Coins);
        await turn.Events.TextAsync($"Your 3D model is ready ({quality} · {resultType} · Fast Mode {(fastMode ? "On" : "Off")}, {cost}).");
        if (place) await PlaceAsync(turn, artifact);
    }

    private async Task RenderAsync(Turn turn, string sourceUrl, string model, bool place)
    {
        var source = state.RequireImage(sourceUrl, "captured view");
        var charge = state.Charge(turn.Account, Prices.Render(model));
        var toolCallId = await ToolStartAsync(turn, "daldaren-render-view", new { sourceUrl, model });
        var png = await WorkAsync(turn, charge, () => Media.Render(source, model));
        var artifact = state.SaveResult(turn.Account, png, $"daldaren-render-{model.ToLowerInvariant()}-{ServiceState.NewId()[..8]}.png",
            "image/png", "png", "image", "AI Render", $"Render {model}", turn.RunId);
        await ToolResultAsync(turn, toolCallId, "daldaren-render-view", artifact);
        await turn.Events.TextAsync($"Here is the {model} render of your view ({ServiceState.CoinText(charge.Coins)}).");
        if (place) await PlaceAsync(turn, artifact);
    }

    private async Task ImageAsync(Turn turn, string prompt, string? imageModelId, bool place)
    {
        var session = turn.Session;
        var model = ModelNamedIn(prompt);
        var named = model is not null;
        if (model is null && !string.IsNullOrWhiteSpace(imageModelId))
            model = ImageModels.FirstOrDefault(item => item.Id.Equals(imageModelId.Trim(), StringComparison.OrdinalIgnoreCase)) is { Label: not null } known
                ? known
                : (imageModelId.Trim(), imageModelId.Trim());
        if (model is not { } chosen)
        {
            session.PendingImagePrompt = prompt;
            await turn.Events.TextAsync("Which image model should I use?\n" + string.Join('\n', ImageModels.Select(item => "- " + item.Label)));
            return;
        }
        var description = named && session.PendingImagePrompt is { } pending ? pending : prompt;
        session.PendingImagePrompt = null;
        var charge = state.Charge(turn.Account, Prices.TextImage(chosen.Id));
        var toolCallId = await ToolStartAsync(turn, "daldaren-generate-image", new { prompt = description, modelId = chosen.Id, ratio = "1:1" });
        var png = await WorkAsync(turn, charge, () => Media.Pattern("1:1", $"{description}|{chosen.Id.ToLowerInvariant()}|0"));
        var artifact = state.SaveResult(turn.Account, png, $"daldaren-agent-image-{ServiceState.NewId()[..8]}.png", "image/png", "png", "image",
            "DaldaRen Agent", Summary(description), turn.RunId);
        await ToolResultAsync(turn, toolCallId, "daldaren-generate-image", artifact);
        await turn.Events.TextAsync($"Here is your image of “{Subject(description)}”, made with {chosen.Label} for {ServiceState.CoinText(charge.Coins)}.");
        if (place) await PlaceAsync(turn, artifact);
    }

    private static (string Label, string Id)? ModelNamedIn(string prompt) =>
        ImageModels.Where(item => prompt.Contains(item.Label, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(item => item.Label.Length)
            .Select(item => ((string Label, string Id)?)item)
            .FirstOrDefault();

    private async Task<string> ToolStartAsync(Turn turn, string toolName, object input)
    {
        var tool = RhinoAgentToolCatalog.All.Single(item => item.Id == toolName);
        var toolCallId = "call_" + ServiceState.NewId()[..12];
        await turn.Events.EventAsync("tool-call-start", new { toolCallId, toolName });
        await turn.Events.EventAsync("tool-call", new { toolCallId, toolName, requiresApproval = tool.RequiresApproval, input });
        return toolCallId;
    }

    private async Task ToolResultAsync(Turn turn, string toolCallId, string toolName, ArtifactRecord artifact)
    {
        turn.Events.Artifacts.Add(artifact);
        lock (state.Gate)
        {
            turn.Session.LatestArtifact = artifact;
            if (artifact.Kind == "image") turn.Session.LatestImage = artifact;
            else turn.Session.LatestModel = artifact;
        }
        await turn.Events.EventAsync("tool-result", new { toolCallId, toolName, artifacts = new[] { artifact } });
    }

    private async Task RequestActionAsync(Turn turn, string action, string title, ArtifactRecord? artifact = null, object? material = null)
    {
        var tool = RhinoAgentToolCatalog.All.Single(item => item.Id == "rhino-" + action);
        var pending = new PendingAction(ServiceState.NewId(), turn.RunId, "call_" + ServiceState.NewId()[..12], turn.Account, turn.Session,
            action, turn.Document);
        state.Actions[pending.Id] = pending;
        var document = turn.Document;
        await turn.Events.EventAsync("rhino-action", new
        {
            actionId = pending.Id, action, title, runId = pending.RunId, toolCallId = pending.ToolCallId, toolName = tool.Id,
            requiresApproval = tool.RequiresApproval,
            artifact = artifact is null ? null : new { artifact.Id, artifact.Url, artifact.FileName, artifact.MimeType, artifact.Format },
            material,
            document = new { document.RuntimeSerialNumber, document.Name, document.Units, selectedObjectIds = document.SelectedObjectIds ?? [] }
        });
    }

    private async Task<T> WorkAsync<T>(Turn turn, Charge charge, Func<T> produce)
    {
        try
        {
            await Task.Delay(state.GenerationDuration, turn.Events.CancellationToken);
            return await Task.Run(produce, turn.Events.CancellationToken);
        }
        catch
        {
            state.Refund(charge);
            throw;
        }
    }

    private void AddMessage(AgentSession session, string role, string text, IReadOnlyList<ArtifactRecord> artifacts)
    {
        lock (state.Gate)
        {
            session.Messages.Add(new MessageRecord(role, text, state.Now, artifacts));
            session.UpdatedAt = state.Now;
        }
    }

    private static bool Has(string text, params string[] words) => words.Any(text.Contains);

    private static string Read(JsonElement payload, string name) =>
        payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(name, out var value)
            ? value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : value.GetRawText()
            : "unknown";
}
