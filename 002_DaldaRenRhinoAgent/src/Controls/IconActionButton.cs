using Eto.Drawing;
using Eto.Forms;

namespace DaldaRen.RhinoAgent;

/// <summary>
/// A small square button showing a single glyph. Primary buttons use the accent colour, others the
/// soft accent. It is tagged "no-localize" because a glyph is not text to translate.
/// </summary>
internal sealed class IconActionButton : Button
{
    private const int Side = 36;

    public IconActionButton(string glyph, bool primary = false)
    {
        Text = glyph;
        Tag = "no-localize";
        MinimumSize = new Size(Side, Side);
        Width = Side;
        Height = Side;
        BackgroundColor = primary ? ControlColors.Accent : ControlColors.AccentSoft;
        TextColor = primary ? Colors.White : ControlColors.Ink;
    }
}
