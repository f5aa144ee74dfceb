/*
 * Immutable records for pending actions, artifacts, generation assets, download descriptors and
 * text-to-image results; value equality compares every positional field.
 */
namespace DaldaRen.RhinoAgent.Cloud;

/// <summary>
/// Artifact, Material and Document may be null, and Destination defaults to null, so callers can
/// leave it out when constructing.
/// </summary>
internal sealed record RhinoPendingAction(
    string ActionId,
    string Action,
    string Title,
    RhinoPendingArtifact? Artifact,
    RhinoPendingMaterial? Material,
    RhinoPendingDocument? Document,
    string RunId,
    string ToolCallId,
    string? Destination = null);

internal sealed record RhinoAgentArtifact(string Id, string Kind, string Url, string PreviewUrl, string MimeType, string FileName, string Format);

internal sealed record RhinoGenerationAsset(
    string RecordId,
    string Id,
    string Kind,
    string Url,
    string PreviewUrl,
    string MimeType,
    string FileName,
    string Format,
    string Feature,
    string Title,
    string TaskId,
    DateTimeOffset CreatedAt);

internal sealed record RhinoAssetDownload(string Url, bool Member, bool Preview);

/// <summary>
/// AssetSaveFailures is zero when only the artifact list is passed.
/// </summary>
internal sealed record RhinoTextImageResult(IReadOnlyList<RhinoAgentArtifact> Artifacts, int AssetSaveFailures = 0);
