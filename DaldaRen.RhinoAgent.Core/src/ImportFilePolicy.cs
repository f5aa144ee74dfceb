namespace DaldaRen.RhinoAgent.Core;

public static class ImportFilePolicy
{
    /// <summary>
    /// GLB and OBJ files can be imported, whatever the case of their extension.
    /// </summary>
    public static bool IsSupported(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".glb" or ".obj";
}

/// <summary>
/// Remembers the document an operation started in, so the operation can check that the active
/// document is still that one before it changes anything.
/// </summary>
public sealed class DocumentOperationGuard(uint runtimeSerialNumber)
{
    public bool Matches(uint? activeRuntimeSerialNumber) => activeRuntimeSerialNumber == runtimeSerialNumber;
}
