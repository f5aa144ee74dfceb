/*
 * Declares the fixed list of agent tools, each with an id, where it runs (Plugin or Server),
 * whether it writes the document and whether it needs approval.
 */
namespace DaldaRen.RhinoAgent.Core;

using System.Collections.Generic;

public enum RhinoAgentToolLocation
{
    Plugin,
    Server
}

public sealed record RhinoAgentToolDefinition(
    string Id,
    RhinoAgentToolLocation Location,
    bool WritesDocument,
    bool RequiresApproval);

public static class RhinoAgentToolCatalog
{
    /// <summary>
    /// Of the eleven entries, every tool that writes the document also requires approval. The three
    /// read-only Plugin tools are the only ones that need no approval. All Server tools require
    /// approval but never write the document.
    /// </summary>
    public static IReadOnlyList<RhinoAgentToolDefinition> All { get; } =
    [
        new("rhino-get-document-info", RhinoAgentToolLocation.Plugin, false, false),
        new("rhino-get-selection-summary", RhinoAgentToolLocation.Plugin, false, false),
        new("rhino-capture-active-view", RhinoAgentToolLocation.Plugin, false, false),
        new("rhino-insert-image", RhinoAgentToolLocation.Plugin, true, true),
        new("rhino-import-model", RhinoAgentToolLocation.Plugin, true, true),
        new("rhino-apply-material", RhinoAgentToolLocation.Plugin, true, true),
        new("daldaren-render-view", RhinoAgentToolLocation.Server, false, true),
        new("daldaren-generate-image", RhinoAgentToolLocation.Server, false, true),
        new("daldaren-image-to-3d", RhinoAgentToolLocation.Server, false, true),
        new("daldaren-text-to-3d", RhinoAgentToolLocation.Server, false, true),
        new("daldaren-generate-material", RhinoAgentToolLocation.Server, false, true)
    ];
}
