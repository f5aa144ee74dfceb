/*
 * Lists fixed English label strings, among them Rhino object type and unit system names like those
 * SelectionSummary translates, plus "Agent", "BaseColor" and "AmbientOcclusion".
 */
namespace DaldaRen.RhinoAgent.Localization;

internal static class RuntimeLabels
{
    /// <summary>
    /// Entries must match the enum names exactly, since ToString output is what gets translated.
    /// </summary>
    internal static readonly string[] Sources =
    [
        "Agent", "Point", "PointSet", "Curve", "Surface", "Brep", "Mesh", "Light", "Annotation",
        "InstanceReference", "Hatch", "Extrusion", "SubD", "Unknown", "None", "Microns",
        "Millimeters", "Centimeters", "Meters", "Kilometers", "Microinches", "Mils", "Inches", "Feet", "Yards",
        "Miles", "CustomUnits", "Angstroms", "Nanometers", "Decimeters", "Dekameters", "Hectometers",
        "Megameters", "Gigameters", "PrinterPoints", "PrinterPicas", "NauticalMiles", "AstronomicalUnits",
        "LightYears", "Parsecs", "BaseColor", "AmbientOcclusion"
    ];
}
