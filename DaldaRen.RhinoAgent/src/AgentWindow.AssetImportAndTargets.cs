/*
 * Downloads a generated 3D asset, imports it into a Rhino document, and asks where generated
 * results should be placed. ImportSelectedAssetAsync first picks a target document, then resolves
 * a download URL, downloads to a temp file, prepares the model on a worker thread, and imports on
 * the UI thread. A half-second timer refreshes the status labels from a shared phase string while
 * this runs, and a finally block removes temporary files and clears the _assetImportInProgress
 * guard. Destination choice goes from ChooseAgentInsertionTargetDocumentAsync, which can ask
 * inline in the chat, to ChooseInsertionTargetDocument, which can ask in a modal dialog and may
 * save the current document before running Rhino's New command.
 */
using Eto.Drawing;
using Eto.Forms;
using DaldaRen.RhinoAgent.Cloud;
using DaldaRen.RhinoAgent.Import;
using DaldaRen.RhinoAgent.Localization;
using Rhino;
using Rhino.FileIO;
using System.Diagnostics;

namespace DaldaRen.RhinoAgent;

internal sealed partial class AgentWindow : Form
{
    /// <summary>
    /// Runs one import at a time, and only for assets whose Kind is "model3d" in any letter case.
    /// The target document is chosen before _assetImportInProgress is set, so cancelling the
    /// destination dialog leaves the button and labels untouched.
    /// </summary>
    private async Task ImportSelectedAssetAsync()
    {
        var asset = SelectedGenerationAsset;
        if (asset is null || !asset.Kind.Equals("model3d", StringComparison.OrdinalIgnoreCase) || _assetImportInProgress) return;

        // The asset and preview bytes are held in locals, so the timer and every later step keep
        // referring to this asset whatever happens to the selection fields meanwhile.
        var previewBytes = _selectedAssetPreviewBytes;
        var document = ChooseInsertionTargetDocument(asset.Title);
        if (document is null) return;
        RestoreImportingAssetPreview(asset, previewBytes);
        _assetImportInProgress = true;
        _assetImportButton.Enabled = false;
        _assetImportStatusLabel.Visible = true;

        // The "N" format gives 32 hex digits with no hyphens, which makes the temp name unique for
        // each import.
        var downloadPath = Path.Combine(Path.GetTempPath(), $"daldaren-asset-download-{Guid.NewGuid():N}.bin");
        string? modelPath = null;
        string? extractedDirectory = null;
        // Decides in the finally block whether the extracted directory is kept (on success) or
        // deleted.
        var importSucceeded = false;
        var totalTimer = Stopwatch.StartNew();
        var phaseTimer = Stopwatch.StartNew();
        var phase = "Preparing";
        // The Elapsed handler reads the captured phase variable, which is reassigned between
        // awaits, so each half-second tick shows the phase that is running at that moment.
        var progressTimer = new UITimer { Interval = 0.5 };
        progressTimer.Elapsed += (_, _) =>
        {
            RestoreImportingAssetPreview(asset, previewBytes);
            // The phase is translated first, and then the whole composed line is translated again.
            var message = PluginLocalization.Translate(PluginLocalization.Translate(phase) + " · Elapsed " + FormatElapsed(totalTimer.Elapsed));
            _assetStatusLabel.Text = message;
            _assetImportStatusLabel.Text = $"{asset.Title} · {message} · Target: {DisplayName(document)}";
            _statusLabel.Text = message;
        };
        progressTimer.Start();
        var downloadElapsed = TimeSpan.Zero;
        var extractionElapsed = TimeSpan.Zero;
        var rhinoElapsed = TimeSpan.Zero;
        try
        {
            _assetStatusLabel.Text = "Checking DaldaRen download access…";
            _assetImportStatusLabel.Text = $"{asset.Title} · Preparing · Target: {DisplayName(document)}";
            _statusLabel.Text = "Preparing 3D asset download…";
            // With no session token the throw expression raises InvalidOperationException before
            // any request; the catch block below then shows "Import failed: Sign in first."
            var download = await _rhinoAgentClient.ResolveAssetDownloadAsync(
                _testSession.Token ?? throw new InvalidOperationException("Sign in first."),
                asset.RecordId,
                CancellationToken.None);

            phase = "Downloading model";
            phaseTimer.Restart();
            _assetStatusLabel.Text = "Downloading 3D asset in background… You can switch pages.";
            _assetImportStatusLabel.Text = $"{asset.Title} · Downloading · Target: {DisplayName(document)}";
            _statusLabel.Text = "Downloading 3D asset in background…";
            await _rhinoAgentClient.DownloadModelAsync(download.Url, downloadPath, CancellationToken.None);
            downloadElapsed = phaseTimer.Elapsed;

            phase = "Extracting and preparing model";
            phaseTimer.Restart();
            _assetStatusLabel.Text = "Preparing model package in background… You can switch pages.";
            _assetImportStatusLabel.Text = $"{asset.Title} · Extracting · Target: {DisplayName(document)}";
            _statusLabel.Text = "Preparing downloaded 3D model…";
            (modelPath, extractedDirectory) = await Task.Run(() => PrepareGeneratedModelForImport(downloadPath));
            extractionElapsed = phaseTimer.Elapsed;

            phase = "Rhino parsing and importing model";
            phaseTimer.Restart();
            _assetStatusLabel.Text = "Rhino is importing the model; the interface may pause briefly…";
            _assetImportStatusLabel.Text = $"{asset.Title} · Importing into {DisplayName(document)}";
            _statusLabel.Text = "Rhino is importing the 3D model…";
            // Yields so the UI loop can paint the new status text before LocalModelImporter.Import
            // runs synchronously on this thread.
            await Task.Yield();
            var imported = LocalModelImporter.Import(document, modelPath, out var summary, out var importedBounds);
            rhinoElapsed = phaseTimer.Elapsed;
            importSucceeded = imported;
            // Every duration goes through FormatElapsed; for example, 75 seconds in total reads
            // "Total 01:15".
            var timingReport = PluginLocalization.Translate($"Total {FormatElapsed(totalTimer.Elapsed)} · Download {FormatElapsed(downloadElapsed)} · Extract {FormatElapsed(extractionElapsed)} · Rhino {FormatElapsed(rhinoElapsed)}");
            summary = PluginLocalization.Translate(summary);
            _assetStatusLabel.Text = $"{summary} {timingReport}";
            _assetImportStatusLabel.Text = $"{asset.Title} · {summary} · {timingReport}";
            _statusLabel.Text = imported ? $"Import succeeded · {timingReport}" : $"Import did not add a model · {timingReport}";
            // Framing and selection update only happen when the importer reports that a model was
            // added.
            if (imported) { FocusImportedModel(document, importedBounds); UpdateSelection(document, true); }
        }
        catch (Exception ex)
        {
            // Failures from any phase, including sign-in, download, extraction or import, end up
            // here and are shown on all three labels; the timer is still stopped in finally.
            _assetStatusLabel.Text = "Import failed: " + ex.Message;
            _assetImportStatusLabel.Text = $"{asset.Title} · {_assetStatusLabel.Text}";
            _statusLabel.Text = _assetStatusLabel.Text;
        }
        finally
        {
            progressTimer.Stop();
            totalTimer.Stop();
            // Only IOException is swallowed here, so a failed cleanup cannot hide the import
            // result.
            try { File.Delete(downloadPath); } catch (IOException) { }
            // A prepared model file separate from the download and not inside an extracted
            // directory is a loose temp file, so it is removed.
            if (extractedDirectory is null && modelPath is not null && !modelPath.Equals(downloadPath, StringComparison.Ordinal))
                try { File.Delete(modelPath); } catch (IOException) { }
            // On failure the extracted directory is removed recursively; after a successful import
            // it is left on disk.
            if (!importSucceeded && extractedDirectory is not null)
                try { Directory.Delete(extractedDirectory, true); } catch (IOException) { }
            _assetImportInProgress = false;
            // Re-enabled from the current selection, which may have changed while the import ran.
            _assetImportButton.Enabled = SelectedGenerationAsset?.Kind.Equals("model3d", StringComparison.OrdinalIgnoreCase) == true;
        }
    }

    /// <summary>
    /// Called on every timer tick to keep the detail panel on the importing asset. The bitmap is
    /// built only while the preview is empty, so an image already shown is not replaced or decoded
    /// again.
    /// </summary>
    private void RestoreImportingAssetPreview(RhinoGenerationAsset asset, byte[]? previewBytes)
    {
        _assetDetailLabel.Text = $"{PluginLocalization.Translate(asset.Feature)} · {PluginLocalization.Translate(asset.Kind)}\n{asset.Title}\n{asset.FileName}";
        if (previewBytes is not null && _assetPreview.Image is null)
            _assetPreview.Image = new Bitmap(new MemoryStream(previewBytes));
    }

    /// <summary>
    /// Under one hour the format is mm:ss (75 s gives "01:15"); from one hour on it is hh:mm:ss
    /// (3725 s gives "01:02:05").
    /// </summary>
    private static string FormatElapsed(TimeSpan elapsed) => elapsed.TotalHours >= 1 ? elapsed.ToString(@"hh\:mm\:ss") : elapsed.ToString(@"mm\:ss");

    /// <summary>
    /// Works only when the import target is still Rhino's active document. It switches the active
    /// viewport to Rendered, then zooms to the imported bounds, or to extents when the bounds are
    /// invalid. Errors go to the command line, because the import has already succeeded.
    /// </summary>
    private static void FocusImportedModel(RhinoDoc document, Rhino.Geometry.BoundingBox importedBounds)
    {
        if (RhinoDoc.ActiveDoc?.RuntimeSerialNumber != document.RuntimeSerialNumber) return;
        try
        {
            var viewport = document.Views.ActiveView?.ActiveViewport;
            if (viewport is null) return;
            viewport.DisplayMode = Rhino.Display.DisplayModeDescription.GetDisplayMode(Rhino.Display.DisplayModeDescription.RenderedId);
            if (importedBounds.IsValid) viewport.ZoomBoundingBox(importedBounds);
            else viewport.ZoomExtents();
            document.Views.Redraw();
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("DaldaRen imported the model but could not frame it in the viewport: " + ex.Message);
        }
    }

    /// <summary>
    /// Shows a modal Yes/No prompt. Both the default button and the abort button are No, so Enter
    /// and Escape decline.
    /// </summary>
    private bool ShowLocalizedConfirmation(string message, string title)
    {
        var dialog = new Dialog<bool>
        {
            Title = title,
            Resizable = false,
            Padding = new Padding(18),
            Content = new Label { Text = message, Wrap = WrapMode.Word, TextColor = InkColor }
        };
        var yes = new Button { Text = PluginLocalization.Translate("Yes") };
        var no = new Button { Text = PluginLocalization.Translate("No") };
        yes.Click += (_, _) => dialog.Close(true);
        no.Click += (_, _) => dialog.Close(false);
        dialog.PositiveButtons.Add(yes);
        dialog.NegativeButtons.Add(no);
        dialog.DefaultButton = no;
        dialog.AbortButton = no;
        PluginLocalization.Apply(dialog);
        return dialog.ShowModal(this);
    }
    /// <summary>
    /// Accepts "current-document" or "new-document" directly; any other value, null included, posts
    /// a choice card in the chat and waits for a click. The target's serial number is recorded
    /// first so that a change of active document while waiting is detected. Cancellation surfaces
    /// as OperationCanceledException, not as null.
    /// </summary>
    private async Task<RhinoDoc?> ChooseAgentInsertionTargetDocumentAsync(string assetTitle, string? requestedDestination, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var originalSerial = RequireTargetDocument().RuntimeSerialNumber;
        if (requestedDestination is not ("current-document" or "new-document"))
        {
            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside a
            // button's Click handler. TrySetResult ignores any click after the first.
            var completion = new TaskCompletionSource<ImportDestination>(TaskCreationOptions.RunContinuationsAsynchronously);
            var current = new Button { Text = PluginLocalization.Translate("This Document") };
            var create = new Button { Text = PluginLocalization.Translate("New Document") };
            var cancel = new Button { Text = PluginLocalization.Translate("Cancel") };
            var buttons = new[] { current, create, cancel };
            current.Click += (_, _) => completion.TrySetResult(ImportDestination.CurrentDocument);
            create.Click += (_, _) => completion.TrySetResult(ImportDestination.NewDocument);
            cancel.Click += (_, _) => completion.TrySetResult(ImportDestination.Cancel);
            foreach (var button in buttons)
            {
                button.Height = 36;
                button.BackgroundColor = Color.FromArgb(248, 248, 248);
                button.TextColor = Color.FromArgb(48, 48, 48);
            }
            var dialog = new RoundedSurface(Color.FromArgb(255, 255, 255), 16f, new Padding(12), Color.FromArgb(225, 225, 225), Color.FromArgb(0, 0, 0, 0))
            {
                Content = new TableLayout
                {
                    Spacing = new Size(8, 10),
                    Rows =
                    {
                        FullWidth(new Label
                        {
                            Text = PluginLocalization.Translate("Where should this generated result be placed?"),
                            TextColor = Color.FromArgb(48, 48, 48),
                            Wrap = WrapMode.Word
                        }),
                        FullWidth(new TableLayout { Spacing = new Size(8, 0), Rows = { new TableRow(new TableCell(current, true), new TableCell(create, true), cancel) } })
                    }
                }
            };
            // The empty scaling cell takes up the spare width, so the card keeps its natural size
            // beside it.
            _chatMessages.Items.Add(new TableLayout { Rows = { new TableRow(dialog, new TableCell { ScaleWidth = true }) } });
            _agentConversationHost.Content = _chatScroll;
            _chatScroll.Visible = true;
            _agentStatusLabel.Text = "Choose Rhino Destination";
            // Deferred to a later pass of the UI loop, after the new row has been added, so
            // scrolling to the list height reaches the card.
            Application.Instance.AsyncInvoke(() => _chatScroll.ScrollPosition = new Point(_chatScroll.ScrollPosition.X, _chatMessages.Height));
            // A cancellation resolves the wait as Cancel, and the ThrowIfCancellationRequested
            // check below then turns it into an exception.
            using var cancellation = cancellationToken.Register(() => completion.TrySetResult(ImportDestination.Cancel));
            ImportDestination choice;
            try { choice = await completion.Task; }
            finally { foreach (var button in buttons) button.Enabled = false; }
            cancellationToken.ThrowIfCancellationRequested();
            if (choice == ImportDestination.Cancel) return null;
            requestedDestination = choice == ImportDestination.NewDocument ? "new-document" : "current-document";
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Stops if the user switched documents while the card was open, rather than placing the
        // result in a different document.
        if (RequireTargetDocument().RuntimeSerialNumber != originalSerial)
            throw new InvalidOperationException("The target document is no longer active. Select the intended Rhino document and try again.");
        // The resolved destination is passed on, so ChooseInsertionTargetDocument does not show
        // its own dialog as well.
        return ChooseInsertionTargetDocument(assetTitle, requestedDestination);
    }

    /// <summary>
    /// A known destination string skips the dialog; null or any other string opens a modal where
    /// Enter picks the current document and Escape cancels. Returns null when the user cancels or a
    /// new document cannot be created.
    /// </summary>
    private RhinoDoc? ChooseInsertionTargetDocument(string assetTitle, string? requestedDestination = null)
    {
        var current = RequireTargetDocument();
        var choice = requestedDestination switch
        {
            "current-document" => ImportDestination.CurrentDocument,
            "new-document" => ImportDestination.NewDocument,
            _ => ImportDestination.Cancel
        };
        if (choice == ImportDestination.Cancel)
        {
            var resultLabel = PluginLocalization.Translate("Generated result");
            var currentLabel = PluginLocalization.Translate("This Document");
            var dialog = new Dialog<ImportDestination>
            {
                Title = PluginLocalization.Translate("Choose Rhino Destination"),
                Resizable = false,
                Padding = new Padding(18),
                Content = new TableLayout
                {
                    Spacing = new Size(0, 12),
                    Rows =
                    {
                        FullWidth(new Label { Text = PluginLocalization.Translate("Where should this generated result be placed?"), Wrap = WrapMode.Word, TextColor = InkColor }),
                        FullWidth(new Label { Text = resultLabel + " · " + assetTitle, Wrap = WrapMode.Word, TextColor = InkColor }),
                        FullWidth(new Label { Text = currentLabel + " · " + DisplayName(current), Wrap = WrapMode.Word, TextColor = MutedColor })
                    }
                }
            };
            var useCurrent = new Button { Text = currentLabel };
            var createNew = new Button { Text = PluginLocalization.Translate("New Document") };
            var cancel = new Button { Text = PluginLocalization.Translate("Cancel") };
            useCurrent.Click += (_, _) => dialog.Close(ImportDestination.CurrentDocument);
            createNew.Click += (_, _) => dialog.Close(ImportDestination.NewDocument);
            cancel.Click += (_, _) => dialog.Close(ImportDestination.Cancel);
            dialog.PositiveButtons.Add(useCurrent);
            dialog.PositiveButtons.Add(createNew);
            dialog.NegativeButtons.Add(cancel);
            dialog.DefaultButton = useCurrent;
            dialog.AbortButton = cancel;
            PluginLocalization.Apply(dialog);
            choice = dialog.ShowModal(this);
        }
        if (choice == ImportDestination.Cancel) return null;
        if (choice == ImportDestination.CurrentDocument) return current;
        // Creating a new document needs the save check to pass first; declining it ends the import
        // with null.
        if (!ConfirmSaveBeforeCreatingDocument(current)) return null;

        // Stays true only while the New command runs, and is reset in finally even on early
        // returns or exceptions.
        _creatingInsertionDocument = true;
        try
        {
            // Runs Rhino's New command with no template and without echoing the command.
            if (!RhinoApp.RunScript("_-New _None", false))
            {
                _statusLabel.Text = "Rhino did not create a new document. Import cancelled.";
                return null;
            }
            var created = RhinoDoc.ActiveDoc;
            // The new document must be active and differ from the previous one; otherwise the
            // import is cancelled, not sent into the old document.
            if (created is null || created.RuntimeSerialNumber == current.RuntimeSerialNumber)
            {
                _statusLabel.Text = "Rhino did not activate the new document. Import cancelled.";
                return null;
            }
            // UpdateDocument switches the window to the new document, and RequireTargetDocument
            // returns it as the window's target.
            UpdateDocument(created);
            return RequireTargetDocument();
        }
        finally
        {
            _creatingInsertionDocument = false;
        }
    }

    /// <summary>
    /// Returns true to go ahead with a new document. It does so at once when there are no unsaved
    /// changes, and when the user continues without saving. Cancel, or closing the file dialog,
    /// returns false. A failed save throws.
    /// </summary>
    private bool ConfirmSaveBeforeCreatingDocument(RhinoDoc current)
    {
        if (!current.Modified) return true;
        var message = PluginLocalization.Translate("This document has unsaved changes. Save it before creating a new document?");
        var dialog = new Dialog<SaveBeforeNewDocument>
        {
            Title = PluginLocalization.Translate("Save Current Document?"),
            Resizable = false,
            Padding = new Padding(18),
            Content = new Label { Text = "“" + DisplayName(current) + "”\n" + message, Wrap = WrapMode.Word, TextColor = InkColor }
        };
        var save = new Button { Text = PluginLocalization.Translate("Save Current Document") };
        var discard = new Button { Text = PluginLocalization.Translate("Continue Without Saving") };
        var cancel = new Button { Text = PluginLocalization.Translate("Cancel") };
        save.Click += (_, _) => dialog.Close(SaveBeforeNewDocument.Save);
        discard.Click += (_, _) => dialog.Close(SaveBeforeNewDocument.ContinueWithoutSaving);
        cancel.Click += (_, _) => dialog.Close(SaveBeforeNewDocument.Cancel);
        dialog.PositiveButtons.Add(save);
        dialog.PositiveButtons.Add(discard);
        dialog.NegativeButtons.Add(cancel);
        dialog.DefaultButton = save;
        dialog.AbortButton = cancel;
        PluginLocalization.Apply(dialog);
        var decision = dialog.ShowModal(this);
        if (decision == SaveBeforeNewDocument.Cancel) return false;
        if (decision == SaveBeforeNewDocument.ContinueWithoutSaving) return true;

        // A document that has never been saved has no path, so the user is asked for one, with a
        // default name of the translated "Untitled" plus ".3dm".
        var path = current.Path;
        if (string.IsNullOrWhiteSpace(path))
        {
            var saveDialog = new SaveFileDialog
            {
                Title = PluginLocalization.Translate("Save Current Document"),
                FileName = PluginLocalization.Translate("Untitled") + ".3dm"
            };
            saveDialog.Filters.Add(new FileFilter("3DM", ".3dm"));
            if (saveDialog.ShowDialog(this) != DialogResult.Ok) return false;
            path = saveDialog.FileName;
        }
        // The dialogs above are modal, and the active document may have changed while they were
        // open, so this is checked before writing.
        if (RequireTargetDocument().RuntimeSerialNumber != current.RuntimeSerialNumber)
            throw new InvalidOperationException("The target document is no longer active. Select the intended Rhino document and try again.");
        // Writes the full document without prompts and updates its path, so the document becomes
        // the saved file.
        using var options = new FileWriteOptions
        {
            UpdateDocumentPath = true,
            WriteSelectedObjectsOnly = false,
            WriteGeometryOnly = false,
            WriteUserData = true,
            IncludeBitmapTable = true,
            IncludeHistory = true,
            IncludeRenderMeshes = true,
            IncludePreviewImage = true,
            SuppressDialogBoxes = true
        };
        // A write that reports success but leaves the document still marked modified is also
        // treated as a failure.
        if (string.IsNullOrWhiteSpace(path) || !current.WriteFile(path, options) || current.Modified)
            throw new InvalidOperationException("The current document could not be saved. New document creation was stopped.");
        // The document's path or name may have just changed, so the labels are refreshed.
        RefreshDocumentLabels();
        return true;
    }

    /// <summary>
    /// Needs a selected asset and a session token, and asks first with a confirmation prompt. After
    /// the server deletes the record, the asset list is reloaded; errors appear on the asset status
    /// label.
    /// </summary>
    private async Task DeleteSelectedAssetAsync()
    {
        var asset = SelectedGenerationAsset;
        if (asset is null || string.IsNullOrWhiteSpace(_testSession.Token)) return;
        if (!ShowLocalizedConfirmation(PluginLocalization.Translate("Remove this entry from Rhino generation history?\n\nThis does not delete the original DaldaRen cloud file."), PluginLocalization.Translate("Remove asset history"))) return;
        try { await _rhinoAgentClient.DeleteAssetAsync(_testSession.Token, asset.RecordId, CancellationToken.None); await RefreshAssetsAsync(); }
        catch (Exception ex) { _assetStatusLabel.Text = "Unable to remove history entry: " + ex.Message; }
    }

    /// <summary>
    /// The boolean passed to AddChatMessage marks the message as from the user (true) or from the
    /// system (false).
    /// </summary>
    private void AddUserChatMessage(string text) => AddChatMessage(text, true);
    private Label AddSystemChatMessage(string text) => AddChatMessage(text, false);
}
