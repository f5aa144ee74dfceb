using Eto.Drawing;

namespace DaldaRen.RhinoAgent;

/// <summary>
/// The window's palette (AgentWindow.12.cs), repeated here because those fields are private to
/// AgentWindow.
/// </summary>
internal static class ControlColors
{
    public static readonly Color Canvas = Color.FromArgb(247, 245, 255, 255);
    public static readonly Color Surface = Colors.White;
    public static readonly Color Accent = Color.FromArgb(124, 58, 237, 255);
    public static readonly Color AccentSoft = Color.FromArgb(238, 231, 255, 255);
    public static readonly Color Ink = Color.FromArgb(34, 25, 50, 255);
    public static readonly Color Muted = Color.FromArgb(116, 102, 143, 255);
}
