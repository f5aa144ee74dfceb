/*
 * Contract for controls that reapply their localized text on request.
 */
namespace DaldaRen.RhinoAgent.Localization;

internal interface ILocalizedControl
{
    void RefreshLocalization();
}
