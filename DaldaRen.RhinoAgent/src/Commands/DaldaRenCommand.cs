/*
 * Hands the active Rhino document to AgentWindow.ShowOrFocus and always reports success.
 */
using Rhino;
using Rhino.Commands;

namespace DaldaRen.RhinoAgent.Commands;

public sealed class DaldaRenCommand : Command
{
    public override string EnglishName => "DaldaRen";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        AgentWindow.ShowOrFocus(doc);
        return Result.Success;
    }
}
