/*
 * Carries out one local Rhino action that the remote agent asked for, then reports the outcome
 * back so the conversation can continue. It first checks that the active document's runtime
 * serial, and for material actions the selection, still match the request. It asks the user to
 * confirm, except for read-only actions and the image and model actions, which have their own
 * target prompt. It then runs the matching branch and sends the approval, completion, message,
 * object ids and payload through ResumeActionAsync. If the streamed reply asks for another action,
 * the method calls itself with a depth limit. Downloaded images and models are cached in window
 * fields, so a repeat request for the same artifact skips the download.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using DaldaRen.RhinoAgent.Capture;
using DaldaRen.RhinoAgent.Cloud;
using DaldaRen.RhinoAgent.Core;
using DaldaRen.RhinoAgent.Documents;
using DaldaRen.RhinoAgent.Import;
using DaldaRen.RhinoAgent.Localization;

namespace DaldaRen.RhinoAgent
{
    internal sealed partial class AgentWindow : Form
    {
        /// <summary>
        /// Three outcomes of a save-before-new-document prompt; Cancel is the first member and so
        /// the default value of the enum.
        /// </summary>
        private enum SaveBeforeNewDocument
        {
            Cancel,
            Save,
            ContinueWithoutSaving,
        }

        /// <summary>
        /// Where an import should go; as the first member, Cancel is also the default value.
        /// </summary>
        private enum ImportDestination
        {
            Cancel,
            CurrentDocument,
            NewDocument,
        }

        /// <summary>
        /// The five PBR map kinds, matching the five texture downloads done for a material action.
        /// </summary>
        private enum MaterialMap
        {
            BaseColor,
            Normal,
            Roughness,
            Metallic,
            AmbientOcclusion,
        }

        /// <summary>
        /// Returns whether this action, not any chained one, completed. It throws at the depth
        /// limit, and it rethrows cancellation that happens while the result is being sent back.
        /// </summary>
        private async Task<bool> ResolvePendingAgentActionAsync(
            RhinoPendingAction action,
            CancellationToken cancellationToken,
            int continuationDepth = 0)
        {
            // Each chained action passes continuationDepth + 1, so a chain of at most eight
            // actions (depths 0 to 7) can run; a request at depth 8 throws before it touches the
            // document.
            if (continuationDepth >= 8)
                throw new InvalidOperationException("The Agent requested too many consecutive local Rhino actions.");
            var originalDocument = RequireTargetDocument();
            // When the request carries no document info, the expected serial is null and any
            // active document is accepted.
            var expectedRuntimeSerial = action.Document?.RuntimeSerialNumber;
            var documentMatches = expectedRuntimeSerial is null ||
                                  originalDocument.RuntimeSerialNumber == expectedRuntimeSerial;
            // Both id lists are sorted ordinally so that only set membership matters. For example,
            // a requested ["b","a"] and a current ["a","b"] compare equal.
            var expectedSelection = (action.Document?.SelectedObjectIds ?? Array.Empty<string>())
                .OrderBy(value => value, StringComparer.Ordinal)
                .ToArray();
            // The two false arguments leave lights and grips out of the selection, so they never
            // count toward a match.
            var currentSelection = originalDocument.Objects.GetSelectedObjects(false, false)
                .Select(item => item.Id.ToString())
                .OrderBy(value => value, StringComparer.Ordinal)
                .ToArray();
            // These three actions skip the confirmation prompt; capture-active-view asks its own
            // upload question later.
            var readOnly = action.Action is "get-document-info" or "get-selection-summary" or "capture-active-view";
            var producesAgentDocument = action.Action is "insert-image" or "import-model";
            // Only apply-material needs a selection check, and it needs a non-empty one. An empty
            // requested selection makes this false, so the action is never approved.
            var materialSelectionMatches = !action.Action.Equals("apply-material", StringComparison.OrdinalIgnoreCase) ||
                                           expectedSelection.Length > 0 &&
                                           expectedSelection.SequenceEqual(currentSelection, StringComparer.Ordinal);
            // A document or selection mismatch rejects the action without asking. Insert-image and
            // import-model skip this prompt because the user picks their target document later.
            var approved = documentMatches && materialSelectionMatches && (readOnly || producesAgentDocument ||
                ShowLocalizedConfirmation(
                    PluginLocalization.Translate("Allow this Rhino action?") + "\n" +
                    action.Title + "\n\n" +
                    PluginLocalization.Translate("Target document") + " · " + DisplayName(originalDocument) +
                    (action.Action.Equals("apply-material", StringComparison.OrdinalIgnoreCase)
                        ? "\n" + PluginLocalization.Translate("Selected objects") + " · " + expectedSelection.Length
                        : string.Empty) +
                    "\n" + PluginLocalization.Translate("This change is executed locally by the Rhino plugin and can be undone in Rhino."),
                    PluginLocalization.Translate("Confirm Rhino action")));

            var completed = false;
            // The message is chosen by priority: document mismatch, then selection mismatch, then
            // approval. A successful branch overwrites the "did not complete" default.
            var completionMessage = documentMatches is false
                ? $"The active Rhino document changed. Expected runtime serial {expectedRuntimeSerial}, but found {originalDocument.RuntimeSerialNumber}."
                : materialSelectionMatches is false
                    ? "The Rhino selection changed after the material action was requested. Select the original objects and try again."
                    : approved ? "The Rhino action did not complete." : "The user declined the Rhino action.";
            // These stay null unless a branch sets them, and null is passed through to
            // ResumeActionAsync.
            IReadOnlyList<string>? resultObjectIds = null;
            IReadOnlyDictionary<string, object?>? payload = null;
            if (approved)
            {
                try
                {
                    if (action.Action.Equals("insert-image", StringComparison.OrdinalIgnoreCase))
                    {
                        var artifact = action.Artifact ?? throw new InvalidOperationException("The image action has no artifact.");
                        // A null result means the user cancelled the destination choice.
                        var document = await ChooseAgentInsertionTargetDocumentAsync(
                            artifact.FileName,
                            action.Destination,
                            cancellationToken);
                        if (document is null)
                        {
                            // Resetting approved makes the agent see a decline rather than a
                            // failure. The thrown exception is caught below, and its message is
                            // the same text.
                            approved = false;
                            completionMessage = "The user cancelled image placement.";
                            throw new OperationCanceledException(completionMessage);
                        }
                        // From here on, the chosen document is the one reported back, which may
                        // differ from the one that was active.
                        originalDocument = document;
                        byte[] imageBytes;
                        // The cached bytes are reused when either the artifact id or the URL
                        // matches the last downloaded image.
                        if (_agentImageBytes is not null &&
                            _agentImageArtifact is not null &&
                            (_agentImageArtifact.Id.Equals(artifact.Id, StringComparison.Ordinal) ||
                             _agentImageArtifact.Url.Equals(artifact.Url, StringComparison.Ordinal)))
                        {
                            SetAgentStatus("Using the downloaded image…");
                            imageBytes = _agentImageBytes;
                        }
                        else
                        {
                            SetAgentStatus("Downloading image for Rhino…");
                            imageBytes = await _rhinoAgentClient.DownloadAsync(artifact.Url, cancellationToken);
                            // The cache is refreshed so a later request for the same image skips
                            // the download.
                            _agentImageBytes = imageBytes;
                            _agentImageFileName = artifact.FileName;
                            _agentImageArtifact = new RhinoAgentArtifact(
                                artifact.Id,
                                "image",
                                artifact.Url,
                                null,
                                artifact.MimeType,
                                artifact.FileName,
                                artifact.Format);
                        }

                        cancellationToken.ThrowIfCancellationRequested();
                        // The download awaited, so the active document is checked again. Placing
                        // into a document that is no longer active is refused.
                        if (RequireTargetDocument().RuntimeSerialNumber != document.RuntimeSerialNumber)
                            throw new InvalidOperationException("The target document is no longer active. Select the intended Rhino document and try again.");
                        // A false result is reported as a placement cancelled before a point was
                        // chosen.
                        completed = PlaceImageInRhino(
                            document,
                            imageBytes,
                            "DaldaRen Agent image",
                            "daldaren-agent");
                        completionMessage = completed
                            ? $"Inserted {artifact.FileName} into {DisplayName(document)} as a PictureFrame."
                            : "The user cancelled image placement before choosing a point.";
                    }
                    else if (action.Action.Equals("import-model", StringComparison.OrdinalIgnoreCase))
                    {
                        var backendArtifact = action.Artifact ?? throw new InvalidOperationException("The model action has no artifact.");
                        // A copy of the backend artifact with its kind set to "model3d". It is
                        // used for the cache comparison and for picking the extension.
                        var artifact = new RhinoAgentArtifact(
                            backendArtifact.Id,
                            "model3d",
                            backendArtifact.Url,
                            null,
                            backendArtifact.MimeType,
                            backendArtifact.FileName,
                            backendArtifact.Format);
                        var document = await ChooseAgentInsertionTargetDocumentAsync(
                            artifact.FileName,
                            action.Destination,
                            cancellationToken);
                        if (document is null)
                        {
                            approved = false;
                            completionMessage = "The user cancelled 3D model import.";
                            throw new OperationCanceledException(completionMessage);
                        }
                        originalDocument = document;
                        var extension = ModelExtension(artifact);
                        // Reuse needs the cached file to still exist on disk, as well as a
                        // matching id or URL.
                        var reusesDownloadedModel = _agentModelPath is not null &&
                            File.Exists(_agentModelPath) &&
                            _agentModelArtifact is not null &&
                            (_agentModelArtifact.Id.Equals(artifact.Id, StringComparison.Ordinal) ||
                             _agentModelArtifact.Url.Equals(artifact.Url, StringComparison.Ordinal));
                        // A fresh download gets a unique temp name, a GUID in "N" form plus the
                        // model's extension, so parallel actions never collide.
                        var temporaryPath = reusesDownloadedModel
                            ? _agentModelPath!
                            : Path.Combine(Path.GetTempPath(), $"daldaren-agent-action-{Guid.NewGuid():N}{extension}");
                        try
                        {
                            if (reusesDownloadedModel)
                            {
                                SetAgentStatus("Using the downloaded 3D model…");
                            }
                            else
                            {
                                SetAgentStatus("Downloading 3D model for Rhino…");
                                await _rhinoAgentClient.DownloadModelAsync(action.Artifact.Url, temporaryPath, cancellationToken);
                                // The file is validated before Rhino parses it, so a bad download
                                // stops here instead of inside the importer.
                                ValidateDownloadedModel(temporaryPath, extension);
                            }
                            cancellationToken.ThrowIfCancellationRequested();
                            SetAgentStatus("Rhino is parsing and importing the 3D model…");
                            // The importer fills completionMessage in both cases. The view is
                            // framed on the returned bounds only when the import succeeded.
                            completed = LocalModelImporter.Import(document, temporaryPath, out completionMessage, out var bounds);
                            if (completed) FocusImportedModel(document, bounds);
                        }
                        finally
                        {
                            // Only a file this call downloaded is deleted, so the cached model
                            // stays for reuse. An IOException during cleanup is ignored so it
                            // cannot replace the import result.
                            if (!reusesDownloadedModel)
                            {
                                try { File.Delete(temporaryPath); } catch (IOException) { }
                            }
                        }
                    }
                    else if (action.Action.Equals("apply-material", StringComparison.OrdinalIgnoreCase))
                    {
                        var material = action.Material ?? throw new InvalidOperationException("The material action has no PBR maps.");
                        // Each material action gets its own GUID-named folder under local app
                        // data, so map files from different actions never overwrite each other.
                        var temporaryDirectory = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            "DaldaRen",
                            "RhinoAgent",
                            "materials",
                            Guid.NewGuid().ToString("N"));
                        Directory.CreateDirectory(temporaryDirectory);
                        SetAgentStatus("Downloading PBR texture maps…");
                        // The base-color map goes through the required-map helper and the other
                        // four through the optional one. All five download one after another
                        // before the selection is checked again.
                        var baseColorPath = await DownloadMaterialMapAsync(material.Maps.BaseColor, temporaryDirectory, "base-color", cancellationToken);
                        var normalPath = await DownloadOptionalMaterialMapAsync(material.Maps.Normal, temporaryDirectory, "normal", cancellationToken);
                        var roughnessPath = await DownloadOptionalMaterialMapAsync(material.Maps.Roughness, temporaryDirectory, "roughness", cancellationToken);
                        var metallicPath = await DownloadOptionalMaterialMapAsync(material.Maps.Metallic, temporaryDirectory, "metallic", cancellationToken);
                        var ambientOcclusionPath = await DownloadOptionalMaterialMapAsync(material.Maps.AmbientOcclusion, temporaryDirectory, "ambient-occlusion", cancellationToken);
                        // The selection is read again after the downloads and must still be the
                        // one approved, since the user may have changed it meanwhile.
                        var selectedObjects = originalDocument.Objects.GetSelectedObjects(false, false).ToArray();
                        // Comparing with currentSelection is enough, because approval already
                        // required it to equal the requested selection.
                        if (!selectedObjects.Select(item => item.Id.ToString()).Order(StringComparer.Ordinal).SequenceEqual(currentSelection, StringComparer.Ordinal))
                            throw new InvalidOperationException("The Rhino selection changed after the material action was requested. Select the original objects and try again.");
                        ApplyPbrMaterialToObjects(
                            originalDocument,
                            material.Name,
                            selectedObjects,
                            baseColorPath,
                            normalPath,
                            roughnessPath,
                            metallicPath,
                            ambientOcclusionPath,
                            out completionMessage);
                        completed = true;
                        // The ids returned are exactly the objects the material was applied to.
                        resultObjectIds = selectedObjects.Select(item => item.Id.ToString()).ToArray();
                    }
                    else if (action.Action.Equals("get-document-info", StringComparison.OrdinalIgnoreCase))
                    {
                        // A read-only snapshot; activeView is null when the document has no active
                        // view.
                        payload = new Dictionary<string, object?>
                        {
                            ["runtimeSerialNumber"] = originalDocument.RuntimeSerialNumber,
                            ["name"] = DisplayName(originalDocument),
                            ["units"] = originalDocument.ModelUnitSystem.ToString(),
                            ["objectCount"] = originalDocument.Objects.Count,
                            ["layerCount"] = originalDocument.Layers.Count,
                            ["absoluteTolerance"] = originalDocument.ModelAbsoluteTolerance,
                            ["angleToleranceRadians"] = originalDocument.ModelAngleToleranceRadians,
                            ["activeView"] = originalDocument.Views.ActiveView?.ActiveViewport.Name,
                        };
                        completed = true;
                        completionMessage = $"Read document information for {DisplayName(originalDocument)}.";
                    }
                    else if (action.Action.Equals("get-selection-summary", StringComparison.OrdinalIgnoreCase))
                    {
                        // An empty selection still counts as completed, with a count of zero and a
                        // message that says so.
                        var selected = originalDocument.Objects.GetSelectedObjects(false, false).ToArray();
                        resultObjectIds = selected.Select(item => item.Id.ToString()).ToArray();
                        payload = new Dictionary<string, object?>
                        {
                            ["summary"] = SelectionSummary.Create(originalDocument),
                            ["selectedObjectCount"] = selected.Length,
                        };
                        completed = true;
                        completionMessage = selected.Length == 0
                            ? "No Rhino objects are selected."
                            : $"Read {selected.Length} selected Rhino object(s).";
                    }
                    else if (action.Action.Equals("capture-active-view", StringComparison.OrdinalIgnoreCase))
                    {
                        // Capturing uploads the image to DaldaRen assets, so it needs its own
                        // confirmation even though it counts as read-only.
                        if (!ConfirmCaptureAssetUpload())
                            throw new OperationCanceledException("Viewport capture was not saved to DaldaRen assets.");
                        SetAgentStatus("Capturing and uploading the active Rhino view…");
                        var captured = ViewCaptureService.Capture(originalDocument);
                        // The preview size is read before the bitmap is disposed. Only the PNG
                        // bytes are uploaded.
                        var imageWidth = captured.Preview.Width;
                        var imageHeight = captured.Preview.Height;
                        captured.Preview.Dispose();
                        // The uploaded PNG's URL is what the agent receives, along with the
                        // preview dimensions.
                        var imageUrl = await _testSession.UploadPngAsync(captured.PngBytes, cancellationToken);
                        payload = new Dictionary<string, object?>
                        {
                            ["imageUrl"] = imageUrl,
                            ["width"] = imageWidth,
                            ["height"] = imageHeight,
                            ["documentName"] = DisplayName(originalDocument),
                        };
                        completed = true;
                        completionMessage = $"Captured the active Rhino viewport at {imageWidth} × {imageHeight}.";
                    }
                    else
                    {
                        // An unrecognized action leaves completed false while approved is true, so
                        // the status ends as "Rhino action failed".
                        completionMessage = $"Unsupported local action: {action.Action}.";
                    }
                }
                catch (Exception error)
                {
                    // Any exception in a branch, including the cancellations thrown above, is not
                    // propagated. Its message is sent back as the action result instead.
                    completionMessage = error.Message;
                }
            }

            // A successful insert or import replaces the payload with a description of the
            // document that received the artifact.
            if (completed && producesAgentDocument)
                payload = new Dictionary<string, object?> { ["document"] = CreateAgentDocument(originalDocument) };
            SetAgentStatus("Returning Rhino result to Agent…");
            // The continuation stream collects the agent's streamed reply text and any next
            // action, both read after the call returns.
            var continuation = new AgentContinuationStream(this, cancellationToken);
            try
            {
                await _rhinoAgentClient.ResumeActionAsync(
                    _testSession.Token,
                    action.ActionId,
                    approved,
                    completed,
                    completionMessage,
                    originalDocument.RuntimeSerialNumber,
                    resultObjectIds,
                    payload,
                    continuation.Handle,
                    cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the caller stops, and no chained action runs.
                throw;
            }
            catch (Exception continuationError) when (completed)
            {
                // Preserve the actual Rhino result even if the API continuation fails.
                RhinoApp.WriteLine($"DaldaRen Rhino action completed, but Agent continuation sync failed: {continuationError}");
                // This path is taken only when the Rhino work already succeeded. If the action did
                // not complete, the sync error reaches the caller instead.
                SetAgentStatus("Rhino action complete · Conversation sync is temporarily unavailable");
                return completed;
            }
            // The reply text decides which quick-choice buttons, if any, are added for the user's
            // next answer.
            if (LooksLike3DSettingsQuestion(continuation.Text))
                AddAgent3DSettingsChoices();
            else if (LooksLikeImageModelQuestion(continuation.Text))
                AddAgentImageModelChoices();
            // Three end states: complete, failed (approved but not completed) and declined (never
            // approved).
            _agentStatusLabel.Text = completed
                ? "Rhino action complete"
                : approved ? "Rhino action failed" : "Rhino action declined";
            // A chained action runs only after this one's result has been sent. Its own return
            // value is ignored, so the method reports this action's outcome.
            if (continuation.NextAction is not null)
                await ResolvePendingAgentActionAsync(continuation.NextAction, cancellationToken, continuationDepth + 1);
            return completed;
        }
    }
}
