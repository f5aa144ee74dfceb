/*
 * Holds one generated media result's task id, URLs, dimensions and file details as an immutable
 * record.
 */
namespace DaldaRen.RhinoAgent.Cloud;

/// <summary>
/// Width and Height may be null, and the last four fields default to null when omitted.
/// </summary>
internal sealed record RhinoGeneratedMediaResult(
    string TaskId,
    string Url,
    string PreviewUrl,
    int? Width,
    int? Height,
    bool? AssetSaved = null,
    string? MimeType = null,
    string? FileName = null,
    string? Format = null);
