namespace DaldaRen.RhinoAgent.Core;

using System.Text.RegularExpressions;

/// <summary>
/// Turns an agent reply, written in light Markdown, into the plain text a chat bubble shows.
/// </summary>
public static class AgentChatTextFormatter
{
    private static readonly Regex ListItem = new(@"^\s*(?:[-*•]|\d+[.)])\s+(.*)$", RegexOptions.CultureInvariant);
    private static readonly Regex Heading = new(@"^\s*#{1,6}\s+", RegexOptions.CultureInvariant);
    private static readonly Regex Emphasis = new(@"\*\*|__|`", RegexOptions.CultureInvariant);
    private static readonly Regex BlankRuns = new(@"\n{3,}", RegexOptions.CultureInvariant);

    /// <summary>
    /// Headings lose their marks, bold and code marks are dropped and list items become "•" lines.
    /// When three or more list items each name an image model, the window shows those models as a
    /// choice card, so those items are left out of the text.
    /// </summary>
    public static string Format(string text, IReadOnlyList<string> imageModelLabels)
    {
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
            .Select(line => Emphasis.Replace(Heading.Replace(line, string.Empty), string.Empty))
            .ToList();
        bool NamesModel(string line) =>
            ListItem.Match(line) is { Success: true } item &&
            imageModelLabels.Any(label => item.Groups[1].Value.Contains(label, StringComparison.OrdinalIgnoreCase));
        if (lines.Count(NamesModel) >= 3)
            lines.RemoveAll(NamesModel);
        var formatted = string.Join("\n", lines.Select(line => ListItem.Replace(line, "• $1").TrimEnd()));
        return BlankRuns.Replace(formatted, "\n\n").Trim();
    }
}
