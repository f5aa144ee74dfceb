namespace DaldaRen.RhinoAgent.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

public sealed class LocalizationCatalog
{
    private static readonly Regex Placeholder = new(@"\{(\d+)\}", RegexOptions.CultureInvariant);
    private readonly IReadOnlyDictionary<string, string> _translations;
    private readonly Dictionary<string, string> _cache = new(StringComparer.Ordinal);
    private readonly (Regex Matcher, string Template)[] _templates;

    public LocalizationCatalog(IReadOnlyDictionary<string, string> translations)
    {
        _translations = translations;
        _templates = translations
            // A blank value is no template: the string falls through to the next one, or to itself.
            .Where(pair => Placeholder.IsMatch(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
            .OrderByDescending(pair => Placeholder.Replace(pair.Key, string.Empty).Length)
            .Select(pair =>
            {
                var parts = new List<string>();
                var cursor = 0;
                foreach (Match match in Placeholder.Matches(pair.Key))
                {
                    parts.Add(Regex.Escape(pair.Key[cursor..match.Index]));
                    // Each placeholder becomes a named lazy group, so a template whose value
                    // reorders "{1} of {0}" still fills each slot from the right capture.
                    parts.Add($"(?<p{match.Groups[1].Value}>.*?)");
                    cursor = match.Index + match.Length;
                }

                parts.Add(Regex.Escape(pair.Key[cursor..]));
                // Anchored at both ends and run non-backtracking (linear in the input), so only
                // whole strings match and a long input can't stall translation. No time limit: it
                // would also count the matcher's lazy set-up on first use and throw under load.
                return (new Regex(@"\A" + string.Concat(parts) + @"\z", RegexOptions.Singleline | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking), pair.Value);
            })
            .ToArray();
    }

    public string Translate(string source)
    {
        // An entry with a blank value falls through to template matching and then to the source
        // text itself.
        if (_translations.TryGetValue(source, out var direct) && !string.IsNullOrWhiteSpace(direct))
        {
            return direct;
        }

        if (_cache.TryGetValue(source, out var cached))
        {
            return cached;
        }

        var result = source;
        foreach (var (matcher, template) in _templates)
        {
            var match = matcher.Match(source);
            if (!match.Success)
            {
                continue;
            }

            result = Placeholder.Replace(
                template,
                placeholder => match.Groups["p" + placeholder.Groups[1].Value].Value);
            break;
        }

        // The cache is dropped wholesale at 512 entries rather than evicted one by one, bounding
        // memory for endlessly varied inputs.
        if (_cache.Count >= 512)
        {
            _cache.Clear();
        }

        // Untranslated strings are cached too, so repeat misses skip the template scan.
        _cache[source] = result;
        return result;
    }
}
