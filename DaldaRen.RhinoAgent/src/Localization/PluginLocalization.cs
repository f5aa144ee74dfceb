/*
 * Manages the plugin's UI language: the supported locale codes, the active translation catalog
 * loaded from embedded JSON resources, and a saved preference file. SetCulture normalizes a code,
 * loads its catalog and adds a reverse map from translated text back to English, and the static
 * constructor applies the saved preference without rewriting the file. Apply walks an Eto control
 * tree and rewrites texts, placeholders and tooltips. For each control it remembers the English
 * source and the last text it wrote, so after a language switch a control is translated again from
 * English rather than from an earlier translation.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Eto.Forms;
using DaldaRen.RhinoAgent.Core;

namespace DaldaRen.RhinoAgent.Localization;

internal sealed record PluginLocale(string Code, string Name);

internal static class PluginLocalization
{
    /// <summary>
    /// Each Code also names an embedded resource file, and each Name is written in its own
    /// language.
    /// </summary>
    public static readonly IReadOnlyList<PluginLocale> SupportedLocales =
    [
        new("en", "English"),
        new("zh-CN", "简体中文"),
        new("pt", "Português"),
        new("es", "Español"),
        new("fr", "Français"),
        new("ar", "بالعربية"),
        new("ru", "Русский язык"),
        new("de", "Deutsch"),
        new("ja", "日本語"),
        new("hi", "हिंदी"),
        new("ko", "한국어"),
        new("it", "Italiano")
    ];

    /// <summary>
    /// The weak table lets per-control state be collected together with the control.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, LocalizedControlState> States = new();
    private static readonly string PreferencePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DaldaRen", "RhinoAgent", "language-v2.txt");
    private static LocalizationCatalog _catalog = new(new Dictionary<string, string>());
    /// <summary>
    /// Entries are only added or overwritten, never cleared, so text written in any earlier
    /// language can still be mapped back to English.
    /// </summary>
    private static readonly Dictionary<string, string> SourcesByTranslation = new(StringComparer.Ordinal);

    public static string CurrentCulture { get; private set; } = "en";

    static PluginLocalization()
    {
        SetCulture(LoadPreferredCulture(), persist: false);
    }

    public static void SetCulture(string code, bool persist = true)
    {
        // Matching ignores case, so "ZH-cn" becomes "zh-CN", and an unknown code falls back to
        // "en".
        var normalized = SupportedLocales.FirstOrDefault(item => item.Code.Equals(code, StringComparison.OrdinalIgnoreCase))?.Code ?? "en";
        CurrentCulture = normalized;
        var translations = LoadTranslations(normalized);
        _catalog = new(translations);
        foreach (var (source, translation) in translations)
        {
            // Sources containing '{' (format templates) are left out of the reverse map.
            if (!source.Contains('{'))
                SourcesByTranslation[translation] = source;
        }
        // The static constructor passes false here, so loading the preference at startup never
        // rewrites the file.
        if (!persist) return;

        Directory.CreateDirectory(Path.GetDirectoryName(PreferencePath)!);
        File.WriteAllText(PreferencePath, normalized);
    }

    public static string Translate(string english) => _catalog.Translate(english);

    /// <summary>
    /// Children are visited even when their parent is tagged "no-localize", because the tag only
    /// stops ApplyOne.
    /// </summary>
    public static void Apply(Control root)
    {
        ApplyOne(root);
        if (root is Container container)
        {
            foreach (var child in container.VisualControls)
                Apply(child);
        }
    }

    private static void ApplyOne(Control control)
    {
        if (Equals(control.Tag, "no-localize")) return;
        (control as ILocalizedControl)?.RefreshLocalization();
        // Tooltips keep their own source pair, while Text and placeholder share one.
        var state = States.GetOrCreateValue(control);
        if (!string.IsNullOrEmpty(control.ToolTip))
            control.ToolTip = LocalizeValue(control.ToolTip, ref state.SourceToolTip, ref state.LastLocalizedToolTip);

        switch (control)
        {
            case Label label:
                label.Text = LocalizeValue(label.Text, ref state.SourceText, ref state.LastLocalizedText);
                break;
            case Button button:
                button.Text = LocalizeValue(button.Text, ref state.SourceText, ref state.LastLocalizedText);
                break;
            case CheckBox checkBox:
                checkBox.Text = LocalizeValue(checkBox.Text, ref state.SourceText, ref state.LastLocalizedText);
                break;
            case RadioButton radioButton:
                radioButton.Text = LocalizeValue(radioButton.Text, ref state.SourceText, ref state.LastLocalizedText);
                break;
            case TabPage tabPage:
                tabPage.Text = LocalizeValue(tabPage.Text, ref state.SourceText, ref state.LastLocalizedText);
                break;
            case TextBox textBox when !string.IsNullOrWhiteSpace(textBox.PlaceholderText):
                textBox.PlaceholderText = LocalizeValue(textBox.PlaceholderText, ref state.SourceText, ref state.LastLocalizedText);
                break;
        }
    }

    private static string LocalizeValue(string current, ref string? source, ref string? lastLocalized)
    {
        var normalized = current ?? string.Empty;
        // Source is worked out again only on the first call or when the text differs from both the
        // remembered source and the last written value. For example, "Import" written as
        // "Importer" in French stays sourced from "Import" after a switch to German, but text
        // changed elsewhere to "Export" becomes the new source.
        if (source is null || (!normalized.Equals(lastLocalized, StringComparison.Ordinal) && !normalized.Equals(source, StringComparison.Ordinal)))
            source = SourcesByTranslation.TryGetValue(normalized, out var englishSource) ? englishSource : normalized;
        var localized = Translate(source);
        lastLocalized = localized;
        return localized;
    }

    /// <summary>
    /// A missing resource or a null deserialization result gives an empty catalog.
    /// </summary>
    private static Dictionary<string, string> LoadTranslations(string code)
    {
        var resource = $"DaldaRen.RhinoAgent.Localization.Resources.{code}.json";
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);
        return stream is null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new Dictionary<string, string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// The value read here is normalized by SetCulture, so a file holding an unsupported code also
    /// ends up as "en".
    /// </summary>
    private static string LoadPreferredCulture()
    {
        try
        {
            return File.Exists(PreferencePath) ? File.ReadAllText(PreferencePath).Trim() : "en";
        }
        catch (IOException)
        {
            return "en";
        }
    }

    private sealed class LocalizedControlState
    {
        public string? SourceToolTip;
        public string? LastLocalizedToolTip;
        public string? SourceText;
        public string? LastLocalizedText;
    }
}
