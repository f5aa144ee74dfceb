/*
 * Builds a five-line text summary of the document's current selection: object count, per-type
 * counts, distinct layer paths, the combined bounding box and the model units. Labels and enum
 * names go through an optional translate function, which defaults to returning its input
 * unchanged.
 */
using Rhino;
using Rhino.DocObjects;

namespace DaldaRen.RhinoAgent.Documents;

internal static class SelectionSummary
{
    public static string Create(RhinoDoc doc, Func<string, string>? translate = null)
    {
        translate ??= text => text;
        // The two false arguments leave lights and grips out of the selection.
        var selected = doc.Objects.GetSelectedObjects(false, false).ToArray();
        if (selected.Length == 0)
            return translate("No objects selected.");

        // Types are ordered by their enum name with ordinal comparison, so two breps and one curve
        // always read "Brep: 2, Curve: 1".
        var byType = selected
            .GroupBy(item => item.ObjectType)
            .OrderBy(group => group.Key.ToString(), StringComparer.Ordinal)
            .Select(group => $"{translate(group.Key.ToString())}: {group.Count()}");

        // A null layer lookup is shown as "(unknown)", and layers shared by several objects are
        // listed once.
        var layers = selected
            .Select(item => doc.Layers[item.Attributes.LayerIndex]?.FullPath ?? "(unknown)")
            .Distinct(StringComparer.Ordinal)
            .OrderBy(name => name, StringComparer.Ordinal);

        // Starting from Empty lets Union grow the box; if no object adds a valid box, the text
        // falls back to "Unavailable".
        var bounds = Rhino.Geometry.BoundingBox.Empty;
        foreach (var item in selected)
            bounds.Union(item.Geometry.GetBoundingBox(accurate: false));

        var boundsText = bounds.IsValid
            ? $"({Format(bounds.Min.X)}, {Format(bounds.Min.Y)}, {Format(bounds.Min.Z)}) – " +
              $"({Format(bounds.Max.X)}, {Format(bounds.Max.Y)}, {Format(bounds.Max.Z)})"
            : translate("Unavailable");

        // Whole lines, values included, are passed to translate, after the type and unit names
        // inside them were already translated one by one.
        return translate($"Objects: {selected.Length}") + "\n" +
               translate("Types: " + string.Join(", ", byType)) + "\n" +
               translate("Layers: " + string.Join(", ", layers)) + "\n" +
               translate("Bounding box: " + boundsText) + "\n" +
               translate("Units: " + translate(doc.ModelUnitSystem.ToString()));
    }

    /// <summary>
    /// Keeps up to three decimals with a dot separator in every culture, so 1.23456 becomes "1.235"
    /// and 2.0 becomes "2".
    /// </summary>
    private static string Format(double value)
        => value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
}
