/*
 * Imports a GLB or OBJ file into a given Rhino document and reports how many objects it added and
 * their combined bounding box. Before importing, it checks the extension policy, that the file
 * exists and that the target is still the active document, and it checks the active document again
 * afterwards. New objects are found by comparing object ids with a snapshot taken before the
 * import, and the whole import runs inside one undo record.
 */
using DaldaRen.RhinoAgent.Core;
using Rhino;
using Rhino.Geometry;

namespace DaldaRen.RhinoAgent.Import;

internal static class LocalModelImporter
{
    /// <summary>
    /// Convenience overload that discards the imported bounds.
    /// </summary>
    public static bool Import(RhinoDoc targetDocument, string path, out string message)
        => Import(targetDocument, path, out message, out _);

    public static bool Import(RhinoDoc targetDocument, string path, out string message, out BoundingBox importedBounds)
    {
        // Set before any early return, so every failure path hands back an invalid box.
        importedBounds = BoundingBox.Unset;
        if (!ImportFilePolicy.IsSupported(path))
        {
            message = "Choose a GLB or OBJ file.";
            return false;
        }
        if (!File.Exists(path))
        {
            message = "The selected file no longer exists.";
            return false;
        }

        // The guard remembers the target's runtime serial number and compares it with whichever
        // document is active at the moment of each check.
        var guard = new DocumentOperationGuard(targetDocument.RuntimeSerialNumber);
        if (!guard.Matches(RhinoDoc.ActiveDoc?.RuntimeSerialNumber))
        {
            message = "The target Rhino document is no longer active. Import cancelled.";
            return false;
        }

        // The id snapshot is the only way imported objects are told apart from objects that were
        // already there.
        var beforeIds = targetDocument.Objects.Select(item => item.Id).ToHashSet();
        var undo = targetDocument.BeginUndoRecord("Import DaldaRen model");
        try
        {
            var timer = System.Diagnostics.Stopwatch.StartNew();
            // OBJ files go through the explicit OBJ reader in import mode, keeping textures and
            // taking display colour from OBJ materials; every other supported file uses the
            // document's generic Import.
            if (Path.GetExtension(path).Equals(".obj", StringComparison.OrdinalIgnoreCase))
            {
                var options = new Rhino.FileIO.FileObjReadOptions(new Rhino.FileIO.FileReadOptions
                {
                    ImportMode = true
                })
                {
                    IgnoreTextures = false,
                    DisplayColorFromObjMaterial = true
                };
                Rhino.FileIO.FileObj.Read(path, targetDocument, options);
            }
            else
            {
                targetDocument.Import(path);
            }

            timer.Stop();
            // The active document can change during a long import; the objects stay in the target,
            // so the message asks the user to undo them.
            if (!guard.Matches(RhinoDoc.ActiveDoc?.RuntimeSerialNumber))
            {
                message = "The active document changed while importing. Undo the import before continuing.";
                return false;
            }

            var imported = targetDocument.Objects.Where(item => !beforeIds.Contains(item.Id)).ToArray();
            var count = imported.Length;
            foreach (var item in imported)
            {
                // Geometry that is null or has an invalid box is skipped; the first valid box
                // replaces Unset and later ones are unioned into it.
                var bounds = item.Geometry?.GetBoundingBox(true) ?? BoundingBox.Unset;
                if (bounds.IsValid)
                    importedBounds = importedBounds.IsValid ? BoundingBox.Union(importedBounds, bounds) : bounds;
            }
            var added = count > 0;
            message = added
                ? $"Imported {count} object(s) in {timer.Elapsed.TotalSeconds:N1}s. Rhino applied the document's unit and file import settings."
                : $"Rhino did not add any objects after {timer.Elapsed.TotalSeconds:N1}s. Review the command history for importer details.";
            return added;
        }
        catch (Exception ex)
        {
            // The full exception goes to the command line, while the caller only gets the short
            // message.
            RhinoApp.WriteLine($"DaldaRen import failed: {ex}");
            message = "Import failed: " + ex.Message;
            return false;
        }
        finally
        {
            // The undo record is closed on every exit path, including exceptions, but only when
            // BeginUndoRecord returned a nonzero serial.
            if (undo > 0)
                targetDocument.EndUndoRecord(undo);
        }
    }
}
