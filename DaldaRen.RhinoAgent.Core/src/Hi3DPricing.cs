namespace DaldaRen.RhinoAgent.Core;

/// <summary>
/// A Hi3D estimate split into its parts; the total is their sum.
/// </summary>
public sealed record Hi3DPrice(decimal ModelCoins, decimal FastModeCoins, decimal ReferenceImageCoins)
{
    public decimal TotalCoins => ModelCoins + FastModeCoins + ReferenceImageCoins;
}

public static class Hi3DPricing
{
    /// <summary>
    /// Quality costs less than Master and a textured result more than clay; Fast Mode is a paid
    /// surcharge, and the coins of a reference image generated first (text to 3D) are added.
    /// Any quality other than "Master" prices as Quality, any type other than "Clay" as Textured.
    /// </summary>
    public static Hi3DPrice Estimate(string quality, string resultType, bool fastMode, decimal referenceImageCoins)
    {
        var modelCoins = quality == "Master" ? 30m : 15m;
        if (resultType != "Clay")
            modelCoins += 5m;
        return new Hi3DPrice(modelCoins, fastMode ? 10m : 0m, referenceImageCoins);
    }
}
