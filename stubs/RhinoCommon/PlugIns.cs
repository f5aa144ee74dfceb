// Stand-in for Rhino's RhinoCommon API: plug-ins (namespace Rhino.PlugIns).
namespace Rhino.PlugIns;

public enum LoadReturnCode { Success, ErrorShowDialog, ErrorNoDialog }

/// <summary>Loaded by RhinoApp.LoadPlugIn (constructor, then OnLoad); OnShutdown runs when the host closes.</summary>
public abstract class PlugIn
{
    protected PlugIn()
    {
    }

    protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

    protected virtual void OnShutdown()
    {
    }

    internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);

    internal void Shutdown() => OnShutdown();
}
