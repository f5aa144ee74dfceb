using Eto.Drawing;
using Eto.Forms;

namespace DaldaRen.RhinoAgent;

/// <summary>
/// A small square button showing a single glyph. Primary buttons use the accent colour, others the
/// soft accent. A glyph has no translation, so localization leaves it as it is and translates
/// only the tooltip.
/// </summary>
internal sealed class IconActionButton : Button
{
    private const int Side = 36;

    public IconActionButton(string glyph, bool primary = false)
    {
        Text = glyph;
        MinimumSize = new Size(Side, Side);
        Width = Side;
        Height = Side;
        BackgroundColor = primary ? AgentWindow.AccentColor : AgentWindow.AccentSoftColor;
        TextColor = primary ? Colors.White : AgentWindow.InkColor;
    }
}
