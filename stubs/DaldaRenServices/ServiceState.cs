// Stand-in for the two DaldaRen web services: accounts, tokens, billing, stored files, asset
// history, generation tasks and agent sessions, all in memory.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using DaldaRen.RhinoAgent.Core;

namespace DaldaRen.Services;

internal sealed class ServiceException(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

internal sealed class Account(string email, string password)
{
    public string Email { get; } = email;
    public string Password { get; } = password;
    public decimal Credits { get; set; }
    public int Free3DUses { get; set; }
    public bool Member { get; set; }
    public List<AssetRecord> Assets { get; } = [];
    public List<AgentSession> Sessions { get; } = [];
    public string Plan => Member ? "Member" : "Free";
    public string DisplayName => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(Email.Split('@')[0].Replace('.', ' '));
}

internal sealed record StoredFile(string Id, string FileName, string MimeType, byte[] Bytes, string Url);

internal sealed record AssetRecord(string RecordId, string Id, string Kind, string Url, string PreviewUrl, string MimeType,
    string FileName, string Format, string Feature, string Title, string TaskId, DateTimeOffset CreatedAt);

internal sealed record ArtifactRecord(string Id, string Kind, string Url, string PreviewUrl, string MimeType, string FileName, string Format);

internal sealed record MessageRecord(string Role, string Text, DateTimeOffset CreatedAt, IReadOnlyList<ArtifactRecord> Artifacts);

internal sealed record DocumentInfo(uint RuntimeSerialNumber, string? Name, string? Units, string[]? SelectedObjectIds);

internal sealed class AgentSession(string id, string title, DateTimeOffset createdAt)
{
    public string Id { get; } = id;
    public string Title { get; } = title;
    public DateTimeOffset CreatedAt { get; } = createdAt;
    public DateTimeOffset UpdatedAt { get; set; } = createdAt;
    public List<MessageRecord> Messages { get; } = [];
    // What the responder remembers between turns.
    public string? PendingImagePrompt { get; set; }
    public (string Prompt, string? AttachmentUrl)? Pending3D { get; set; }
    public ArtifactRecord? LatestImage { get; set; }
    public ArtifactRecord? LatestModel { get; set; }
    public ArtifactRecord? LatestArtifact { get; set; }
}

/// <summary>A plug-in action the agent asked for.</summary>
internal sealed class PendingAction(string id, string runId, string toolCallId, Account account, AgentSession session,
    string action, DocumentInfo document)
{
    public string Id { get; } = id;
    public string RunId { get; } = runId;
    public string ToolCallId { get; } = toolCallId;
    public Account Account { get; } = account;
    public AgentSession Session { get; } = session;
    public string Action { get; } = action;
    public DocumentInfo Document { get; } = document;
    public bool Resumed { get; set; }
}

/// <summary>Coins (and a free 3D use) taken for one generation, given back once on cancel or failure.</summary>
internal sealed class Charge(Account account, decimal coins, bool freeUse)
{
    public Account Account { get; } = account;
    public decimal Coins { get; } = coins;
    public bool FreeUse { get; } = freeUse;
    public bool Refunded { get; set; }
}

internal sealed class GenerationTask(string id, Account account, Charge charge)
{
    public string Id { get; } = id;
    public Account Account { get; } = account;
    public Charge Charge { get; } = charge;
    public string Status { get; set; } = "running";
    public string? Message { get; set; }
    public object? Result { get; set; }
    public CancellationTokenSource Cancellation { get; } = new();
}

internal static class Prices
{
    public static decimal Render(string model) => model switch { "V1" => 1m, "V2" => 2m, _ => 3m };

    /// <summary>Per result, by model id lower-cased (the plug-in's text-to-image price table).</summary>
    public static decimal TextImage(string modelId) => modelId.ToLowerInvariant() switch
    {
        "gpt image 2.5 sunburst" or "gpt image 2.5 flare" => 1.2m,
        "qwen image 3.0" => 7m,
        "qwen image 3.0 pro" => 10m,
        "gpt image 2" => 1m,
        "nano banana 2" => 6m,
        "nano banana pro" => 10m,
        "nano banana" => 6m,
        "seedream 5.0 pro" => 6m,
        "seedream 4.5" => 6m,
        "seedream 4.0" => 5m,
        "v3" => 0.6m,
        _ => 0.1m
    };

    public const decimal RegionRender = 2m;
    public const decimal Material = 2m;

    public static decimal Upscale(string resolution) => 1m + resolution switch { "4k" => 1m, "8k" => 2m, _ => 0m };

    public static decimal ThreeD(string quality, string resultType, bool fastMode, bool textTo3D) =>
        Hi3DPricing.Estimate(quality, resultType, fastMode, textTo3D ? 1m : 0m).TotalCoins;
}

internal sealed class ServiceState
{
    public static readonly TimeSpan TokenLifetime = TimeSpan.FromDays(30);
    private readonly ConcurrentDictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, (Account Account, DateTimeOffset ExpiresAt)> _tokens = new();
    private readonly ConcurrentDictionary<string, StoredFile> _files = new();
    private readonly ConcurrentDictionary<string, string> _watermarked = new();
    public ConcurrentDictionary<string, GenerationTask> Tasks { get; } = new();
    public ConcurrentDictionary<string, PendingAction> Actions { get; } = new();
    public ConcurrentDictionary<string, byte> UsedNonces { get; } = new();
    public object Gate { get; } = new();
    public TimeSpan ClockOffset { get; set; }
    public TimeSpan GenerationDuration { get; set; } = TimeSpan.FromSeconds(1);
    public string BaseAddress { get; set; } = "http://127.0.0.1";

    public DateTimeOffset Now => DateTimeOffset.UtcNow + ClockOffset;

    public static string NewId() => Guid.NewGuid().ToString("N");

    public static string Coins(decimal value) => value.ToString("0.#", CultureInfo.InvariantCulture);

    public static string CoinText(decimal value) => Coins(value) + (value == 1m ? " coin" : " coins");

    public Account? FindAccount(string email) => _accounts.GetValueOrDefault(email.Trim());

    /// <summary>An unknown email with a password registers; a known one needs the same password.</summary>
    public (string Token, Account Account, DateTimeOffset ExpiresAt) SignIn(string? email, string? password)
    {
        email = email?.Trim() ?? string.Empty;
        if (email.Length == 0 || !email.Contains('@'))
            throw new ServiceException(400, "Enter a valid email address.");
        if (string.IsNullOrEmpty(password))
            throw new ServiceException(401, "Incorrect email or password.");
        var account = _accounts.GetOrAdd(email, _ => new Account(email, password));
        if (!CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.UTF8.GetBytes(account.Password), System.Text.Encoding.UTF8.GetBytes(password)))
            throw new ServiceException(401, "Incorrect email or password.");
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        var expiresAt = Now + TokenLifetime;
        _tokens[token] = (account, expiresAt);
        return (token, account, expiresAt);
    }

    public Account Authenticate(string? token)
    {
        if (string.IsNullOrEmpty(token) || !_tokens.TryGetValue(token, out var entry))
            throw new ServiceException(401, "Sign in to DaldaRen first.");
        if (entry.ExpiresAt <= Now)
            throw new ServiceException(401, "Your DaldaRen session has expired. Sign in again.");
        return entry.Account;
    }

    public Charge Charge(Account account, decimal coins, bool threeD = false, decimal referenceCoins = 0m)
    {
        lock (Gate)
        {
            // A free 3D use covers everything but the reference image coins.
            var freeUse = threeD && account.Free3DUses > 0;
            var cost = freeUse ? referenceCoins : coins;
            if (cost > account.Credits)
                throw new ServiceException(402,
                    $"Not enough credits: this generation costs {CoinText(cost)} and your balance is {Coins(account.Credits)}.");
            account.Credits -= cost;
            if (freeUse) account.Free3DUses--;
            return new Charge(account, cost, freeUse);
        }
    }

    public void Refund(Charge charge)
    {
        lock (Gate)
        {
            if (charge.Refunded) return;
            charge.Refunded = true;
            charge.Account.Credits += charge.Coins;
            if (charge.FreeUse) charge.Account.Free3DUses++;
        }
    }

    public StoredFile Store(byte[] bytes, string fileName, string mimeType)
    {
        var id = NewId();
        var file = new StoredFile(id, fileName, mimeType, bytes, $"{BaseAddress}/agent/files/{id}/{Uri.EscapeDataString(fileName)}");
        _files[id] = file;
        return file;
    }

    public StoredFile? FindFile(string id) => _files.GetValueOrDefault(id);

    /// <summary>Finds a file by one of this service's download URLs (any host).</summary>
    public StoredFile? FindFileByUrl(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return segments.Length >= 3 && segments[0] == "agent" && segments[1] == "files" ? FindFile(segments[2]) : null;
    }

    public byte[] RequireImage(string? url, string what = "source image") =>
        FindFileByUrl(url)?.Bytes ?? throw new ServiceException(400, $"The {what} was not found on DaldaRen. Upload it first.");

    public AssetRecord AddAsset(Account account, string kind, StoredFile file, string format, string feature, string title,
        string taskId, string? previewUrl = null, string? assetKey = null)
    {
        var asset = new AssetRecord(NewId(), assetKey ?? file.Id, kind, file.Url, previewUrl ?? (kind == "image" ? file.Url : string.Empty),
            file.MimeType, file.FileName, format, feature, title, taskId, Now);
        return AddAsset(account, asset);
    }

    public AssetRecord AddAsset(Account account, AssetRecord asset)
    {
        lock (Gate)
        {
            // Registering the same asset key again replaces the earlier record.
            account.Assets.RemoveAll(existing => existing.Id == asset.Id);
            account.Assets.Add(asset);
        }
        return asset;
    }

    /// <summary>Stores a generated file, adds it to the account's asset history and describes it as an artifact.</summary>
    public ArtifactRecord SaveResult(Account account, byte[] bytes, string fileName, string mimeType, string format, string kind,
        string feature, string title, string taskId, string? previewUrl = null)
    {
        var file = Store(bytes, fileName, mimeType);
        var asset = AddAsset(account, kind, file, format, feature, title, taskId, previewUrl);
        return new ArtifactRecord(file.Id, kind, file.Url, asset.PreviewUrl, mimeType, fileName, format);
    }

    /// <summary>Members get the file; everyone else a watermarked copy of an image (a model as is).</summary>
    public (string Url, bool Member, bool Preview) ResolveDownload(Account account, AssetRecord asset)
    {
        if (account.Member) return (asset.Url, true, false);
        if (asset.Kind != "image" || FindFileByUrl(asset.Url) is not { } file) return (asset.Url, false, true);
        var previewId = _watermarked.GetOrAdd(file.Id, _ =>
            Store(Media.Watermark(file.Bytes), "preview-" + Path.ChangeExtension(file.FileName, ".png"), "image/png").Id);
        return (FindFile(previewId)!.Url, false, true);
    }
}
