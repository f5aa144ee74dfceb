using Eto.Drawing;
using Eto.Forms;
using DaldaRen.RhinoAgent.Localization;

namespace DaldaRen.RhinoAgent;

/// <summary>
/// The bottom tab bar. Clicking a tab highlights it and reports its index (0 Home, 1 Assets,
/// 2 Chat, 3 3D, 4 Me). The tab buttons are tagged "no-localize" because this control
/// translates them itself in <see cref="RefreshLocalization"/>.
/// </summary>
internal sealed class BottomNavigation : PaintedDrawable, ILocalizedControl
{
    private static readonly string[] Labels = ["Home", "Assets", "Chat", "3D", "Me"];
    private static readonly Color BarFill = Color.FromArgb(255, 255, 255, 235);
    private static readonly Color BarEdge = Color.FromArgb(226, 216, 250, 255);

    private readonly Button[] _tabs;

    public BottomNavigation(Action<int> onSelected)
    {
        Padding = new Padding(12, 7, 12, 9);
        _tabs = new Button[Labels.Length];
        var row = new TableRow();
        for (var i = 0; i < Labels.Length; i++)
        {
            var index = i;
            var tab = new Button { Text = PluginLocalization.Translate(Labels[i]), Tag = "no-localize", Height = 38 };
            tab.Click += (_, _) =>
            {
                Highlight(index);
                onSelected(index);
            };
            _tabs[i] = tab;
            row.Cells.Add(new TableCell(tab, true));
        }
        Content = new TableLayout { Spacing = new Size(6, 0), Rows = { row } };
        Highlight(0);
    }

    public void RefreshLocalization()
    {
        for (var i = 0; i < _tabs.Length; i++)
            _tabs[i].Text = PluginLocalization.Translate(Labels[i]);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (Width <= 0 || Height <= 0) return;
        // A near-white bar with a hairline along its top edge.
        e.Graphics.FillRectangle(BarFill, new RectangleF(0, 0, Width, Height));
        e.Graphics.FillRectangle(BarEdge, new RectangleF(0, 0, Width, 1));
    }

    private void Highlight(int selected)
    {
        for (var i = 0; i < _tabs.Length; i++)
        {
            _tabs[i].BackgroundColor = i == selected ? AgentWindow.AccentSoftColor : AgentWindow.SurfaceColor;
            _tabs[i].TextColor = i == selected ? AgentWindow.AccentColor : AgentWindow.MutedColor;
        }
    }
}
