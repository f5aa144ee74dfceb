/*
 * Immutable record types that carry document, upscale-result, pending-artifact and
 * pending-material data.
 */
#nullable enable

using System.Collections.Generic;

namespace DaldaRen.RhinoAgent.Cloud;

/// <summary>
/// AssetSaved defaults to null, so a result can leave it unreported, which is distinct from true or
/// false.
/// </summary>
internal sealed record RhinoUpscaleResult(
    string? TaskId,
    string Url,
    string? PreviewUrl,
    bool? AssetSaved = null);

internal sealed record RhinoAgentDocument(
    uint RuntimeSerialNumber,
    string? Name,
    string? Units,
    IReadOnlyList<string>? SelectedObjectIds = null);

internal sealed record RhinoPendingArtifact(
    string Id,
    string Url,
    string FileName,
    string MimeType,
    string Format);

internal sealed record RhinoPendingMaterialMaps(
    string? BaseColor,
    string? Normal,
    string? Roughness,
    string? Metallic,
    string? AmbientOcclusion);

internal sealed record RhinoPendingMaterial(
    string Name,
    RhinoPendingMaterialMaps Maps);

/// <summary>
/// Unlike RhinoAgentDocument, SelectedObjectIds here is non-nullable and has no default, so every
/// instance must be given a list.
/// </summary>
internal sealed record RhinoPendingDocument(
    uint RuntimeSerialNumber,
    string? Name,
    string? Units,
    IReadOnlyList<string> SelectedObjectIds);
