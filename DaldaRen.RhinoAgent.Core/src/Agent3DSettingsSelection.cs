namespace DaldaRen.RhinoAgent.Core;

using System.Text.RegularExpressions;

/// <summary>
/// The Hi3D settings chosen on an agent chat card: quality (model), result type and Fast Mode.
/// It offers two views of the same state: model id, texture type and parallel flag, or the
/// English names Quality/Master, Textured/Clay and Fast Mode.
/// </summary>
public sealed class Agent3DSettingsSelection
{
    public const string QualityModelId = "hi3d-quality";
    public const string MasterModelId = "hi3d-master";
    public const string TexturedType = "textured";
    public const string ClayType = "clay";

    private static readonly string[] SettingNames = ["Quality", "Master", "Textured", "Clay", "Fast Mode"];

    public string? Quality { get; private set; }

    public string? ResultType { get; private set; }

    public bool? FastMode { get; private set; }

    public string? ModelId
    {
        get => Quality switch { "Quality" => QualityModelId, "Master" => MasterModelId, _ => null };
        set => Quality = value switch { QualityModelId => "Quality", MasterModelId => "Master", _ => null };
    }

    public string? TextureType
    {
        get => ResultType switch { "Textured" => TexturedType, "Clay" => ClayType, _ => null };
        set => ResultType = value switch { TexturedType => "Textured", ClayType => "Clay", _ => null };
    }

    public bool IsParallel
    {
        get => FastMode == true;
        set => FastMode = value;
    }

    public bool IsComplete => Quality is not null && ResultType is not null && FastMode is not null;

    /// <summary>
    /// The price of the request the card sends, known only once every setting is chosen. A chat
    /// request without an image first generates a reference image, so it is priced as text to 3D.
    /// </summary>
    public decimal? RequestPrice => IsComplete ? Estimate(true).TotalCoins : null;

    public void SelectQuality(string quality) => Quality = quality;

    public void SelectResultType(string resultType) => ResultType = resultType;

    public void SelectFastMode(bool fastMode) => FastMode = fastMode;

    /// <summary>
    /// Unchosen settings price as Quality, Textured and Fast Mode off.
    /// </summary>
    public Hi3DPrice Estimate(bool textTo3D) =>
        Hi3DPricing.Estimate(Quality ?? "Quality", ResultType ?? "Textured", FastMode == true, textTo3D ? 1m : 0m);

    /// <summary>
    /// A reply asks for these settings when it names all of Quality, Master, Textured, Clay and
    /// Fast Mode, as whole words in any case.
    /// </summary>
    public static bool IsSettingsQuestion(string text) =>
        SettingNames.All(name => Regex.IsMatch(text, $@"\b{name}\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
}
