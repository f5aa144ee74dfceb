// Stand-in for Rhino's RhinoCommon API: commands (namespace Rhino.Commands).
namespace Rhino.Commands;

public enum Result { Success, Cancel, Nothing, Failure }

public enum RunMode { Interactive, Scripted }

/// <summary>A command of a plug-in; RhinoApp.RunScript runs it by its English name.</summary>
public abstract class Command
{
    public abstract string EnglishName { get; }

    protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

    internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
}
