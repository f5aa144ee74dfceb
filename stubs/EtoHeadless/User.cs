// Stand-in for the Eto platform that Rhino brings: the user's part. Finds controls by what a user
// sees in a window's visible tree, acts on them on the UI thread, and prints the window as text.
using System.Collections;
using System.Text;
using Eto.Drawing;
using Eto.Forms;

namespace EtoHeadless;

public static partial class Headless
{
    /// <summary>The visible controls under root in tree order, each with whether it can be used (it and its parents are enabled).</summary>
    internal static IEnumerable<(Control Control, bool Enabled)> Walk(Control root)
    {
        var seen = new HashSet<Control>();
        var result = new List<(Control, bool)>();
        void Visit(Control parent, bool enabled)
        {
            IEnumerable<Control> children = parent is Container container ? container.VisualControls : [];
            if (parent is Dialog dialog) children = children.Concat(dialog.PositiveButtons).Concat(dialog.NegativeButtons);
            foreach (var child in children.ToList())
            {
                if (child is null || !child.Visible || !seen.Add(child)) continue;
                var childEnabled = enabled && child.Enabled;
                result.Add((child, childEnabled));
                Visit(child, childEnabled);
            }
        }
        Visit(root, root.Enabled);
        return result;
    }

    private static string Where(Container root) => root is Window w ? $"window \"{w.Title}\"" : root.GetType().Name;

    public static IReadOnlyList<T> FindAll<T>(Container root, Func<T, bool>? predicate = null) where T : Control =>
        OnUi(() => Walk(root).Select(c => c.Control).OfType<T>().Where(c => predicate?.Invoke(c) ?? true).ToList());

    /// <summary>The first visible T under root (tree order) that matches; throws when there is none.</summary>
    public static T Find<T>(Container root, Func<T, bool>? predicate = null) where T : Control =>
        FindAll(root, predicate).FirstOrDefault()
        ?? throw new InvalidOperationException($"No visible {typeof(T).Name}{(predicate is null ? "" : " matching the condition")} in {OnUi(() => Where(root))}.");

    /// <summary>The first visible label whose text matches.</summary>
    public static Label FindLabel(Container root, Func<string, bool> text) => Find<Label>(root, l => text(l.Text ?? ""));

    /// <summary>Texts of all visible labels under root, in tree order.</summary>
    public static IReadOnlyList<string> LabelTexts(Container root) => OnUi(() => Walk(root).Select(c => c.Control).OfType<Label>().Select(l => l.Text ?? "").ToList());

    /// <summary>Clicks the one visible button with this text (fails if none, several, or disabled), then waits until idle.</summary>
    public static void Click(Container root, string text) => ClickMatch(root, text, b => b.Text == text, null);

    /// <summary>Clicks the index-th (0-based, tree order) visible button with this text.</summary>
    public static void Click(Container root, string text, int index) => ClickMatch(root, text, b => b.Text == text, index);

    /// <summary>Clicks the one visible button that matches.</summary>
    public static void Click(Container root, Func<Button, bool> predicate) => ClickMatch(root, "(condition)", predicate, null);

    /// <summary>Clicks this button as a user would (it must be shown and enabled), then waits until idle.</summary>
    public static void Click(Button button) => Act(() =>
    {
        RequireUsable(button, $"button \"{button.Text}\"");
        button.PerformClick();
    });

    private static void ClickMatch(Container root, string what, Func<Button, bool> predicate, int? index) => Act(() =>
    {
        var matches = Walk(root).Where(c => c.Control is Button b && predicate(b)).ToList();
        if (matches.Count == 0)
            throw new InvalidOperationException($"No visible button \"{what}\" in {Where(root)}. Buttons: " +
                string.Join(", ", Walk(root).Where(c => c.Control is Button).Select(c => "[" + ((Button)c.Control).Text + "]")));
        if (index is null && matches.Count > 1)
            throw new InvalidOperationException($"{matches.Count} visible buttons \"{what}\" in {Where(root)}; pass an index or a predicate.");
        var i = index ?? 0;
        if (i < 0 || i >= matches.Count) throw new ArgumentOutOfRangeException(nameof(index), $"Only {matches.Count} visible buttons \"{what}\".");
        var (control, enabled) = matches[i];
        if (!enabled) throw new InvalidOperationException($"Button \"{what}\" in {Where(root)} is disabled; a user cannot click it.");
        ((Button)control).PerformClick();
    });

    /// <summary>Types text into a field (replacing its text, so TextChanged fires), then waits until idle.</summary>
    public static void Type(TextControl control, string text) => Act(() =>
    {
        RequireUsable(control, control.GetType().Name);
        if (control is TextBox { ReadOnly: true } or TextArea { ReadOnly: true } or PasswordBox { ReadOnly: true })
            throw new InvalidOperationException($"{control.GetType().Name} is read-only; a user cannot type into it.");
        control.Text = text;
    });

    /// <summary>Selects the item with this text in a drop-down or list, then waits until idle.</summary>
    public static void Pick(ListControl control, string itemText) => Act(() =>
    {
        var items = ItemTexts(control);
        var index = items.IndexOf(itemText);
        if (index < 0) throw new InvalidOperationException($"No item \"{itemText}\" in {control.GetType().Name}; items: {string.Join(", ", items.Select(i => "\"" + i + "\""))}.");
        RequireUsable(control, control.GetType().Name);
        control.SelectedIndex = index;
    });

    public static void Pick(ListControl control, int index) => Act(() =>
    {
        var count = ItemTexts(control).Count;
        if (index < 0 || index >= count) throw new ArgumentOutOfRangeException(nameof(index), $"{control.GetType().Name} has {count} items.");
        RequireUsable(control, control.GetType().Name);
        control.SelectedIndex = index;
    });

    /// <summary>Sets a check box (CheckedChanged fires when it changes), then waits until idle.</summary>
    public static void Check(CheckBox box, bool value = true) => Act(() =>
    {
        RequireUsable(box, $"check box \"{box.Text}\"");
        box.Checked = value;
    });

    /// <summary>Sets a numeric stepper's value (ValueChanged fires when it changes), then waits until idle.</summary>
    public static void SetValue(NumericStepper stepper, double value) => Act(() =>
    {
        RequireUsable(stepper, nameof(NumericStepper));
        stepper.Value = value;
    });

    /// <summary>Drags with the primary button: MouseDown at from, MouseMove along the way, MouseUp at to; then waits until idle.</summary>
    public static void Drag(Control control, PointF from, PointF to, int steps = 5) => Act(() =>
    {
        RequireUsable(control, control.GetType().Name);
        MouseEventArgs At(PointF point) => new(MouseButtons.Primary, Keys.None, point);
        Widgets.Raise(control, "OnMouseDown", At(from));
        for (var i = 1; i <= steps; i++)
        {
            var t = (float)i / steps;
            Widgets.Raise(control, "OnMouseMove", At(new PointF(from.X + (to.X - from.X) * t, from.Y + (to.Y - from.Y) * t)));
        }
        Widgets.Raise(control, "OnMouseUp", At(to));
    });

    /// <summary>Presses a key on a control (KeyDown, then KeyUp unless KeyDown was handled), then waits until idle.</summary>
    public static void PressKey(Control control, Keys key, Keys modifiers = Keys.None) => Act(() =>
    {
        RequireUsable(control, control.GetType().Name);
        var down = new KeyEventArgs(key | modifiers, KeyEventType.KeyDown);
        Widgets.Raise(control, "OnKeyDown", down);
        if (!down.Handled) Widgets.Raise(control, "OnKeyUp", new KeyEventArgs(key | modifiers, KeyEventType.KeyUp));
    });

    private static void Act(Action action)
    {
        OnUi(action);
        if (!IsUiThread) RunUntilIdle();
    }

    // A user can only use a control that is shown (it and all its parents visible) and enabled.
    private static void RequireUsable(Control control, string what)
    {
        for (Control? c = control; c is not null; c = c.Parent)
        {
            if (c is Window window)
            {
                if (!window.Visible) throw new InvalidOperationException($"{what} is in window \"{window.Title}\", which is not shown.");
                break;
            }
            if (!c.Visible) throw new InvalidOperationException($"{what} is not visible.");
            if (!c.Enabled) throw new InvalidOperationException($"{what} is disabled; a user cannot use it.");
        }
    }

    private static List<string> ItemTexts(ListControl control) =>
        control.DataStore is IEnumerable items
            ? items.Cast<object>().Select(item => control.ItemTextBinding?.GetValue(item) ?? (item as IListItem)?.Text ?? item?.ToString() ?? "").ToList()
            : [];

    /// <summary>The stand-in's screen: one line per visible control in tree order (labels, [buttons], «fields», ...).</summary>
    public static string Dump(Container root) => OnUi(() =>
    {
        var text = new StringBuilder();
        void Line(string line) => text.AppendLine(line.Replace("\r\n", "\n").Replace("\n", "\n    "));
        if (root is Window window) Line($"== {window.Title} ==");
        foreach (var (control, enabled) in Walk(root))
        {
            var off = enabled ? "" : " (off)";
            switch (control)
            {
                case Button button:
                    Line($"[{(button.Text is { Length: > 0 } t ? t : ImageText(button.Image))}]{off}");
                    break;
                case CheckBox box:
                    Line($"[{(box.Checked == true ? "x" : " ")}] {box.Text}{off}");
                    break;
                case Label label when !string.IsNullOrEmpty(label.Text):
                    Line(label.Text);
                    break;
                case PasswordBox password:
                    Line($"«{new string('•', password.Text.Length)}»{off}");
                    break;
                case TextBox { Text.Length: 0, PlaceholderText.Length: > 0 } box:
                    Line($"«» ({box.PlaceholderText}){off}");
                    break;
                case TextControl field and (TextBox or TextArea):
                    Line($"«{field.Text}»{(field is TextBox { ReadOnly: true } or TextArea { ReadOnly: true } ? " (read-only)" : "")}{off}");
                    break;
                case DropDown dropDown:
                    var selected = ItemTexts(dropDown).ElementAtOrDefault(dropDown.SelectedIndex);
                    Line($"<{selected ?? "—"} ▾>{off}");
                    break;
                case ListBox list:
                    Line("List: " + string.Join(" | ", ItemTexts(list).Select((item, i) => i == list.SelectedIndex ? "> " + item : item)) + off);
                    break;
                case NumericStepper stepper:
                    Line($"<{stepper.Value} ±>{off}");
                    break;
                case ImageView view:
                    Line($"({ImageText(view.Image)})");
                    break;
                default:
                    // The project's own controls: show an image or a text they carry.
                    var type = control.GetType();
                    if (type.GetProperty("Image")?.GetValue(control) is Image image) Line($"({ImageText(image)})");
                    else if (control is not Container && type.GetProperty("Text")?.GetValue(control) is string { Length: > 0 } own) Line(own + off);
                    break;
            }
        }
        return text.ToString();
    });

    private static string ImageText(Image? image) => image is null ? "no image" : $"image {image.Width}x{image.Height}";
}
