/*
 * Places generated images into the active Rhino document, tracks the target document and its
 * selection, sets which cloud buttons are enabled, refreshes localized labels, and tears the
 * window down on close. PlaceImageInRhino decodes the bytes, sizes the image from the model units,
 * centres it on the view target, saves a PNG under local app data, and adds a picture frame inside
 * an undo record. Selection refresh and RequireTargetDocument both compare the target document's
 * serial number with the active document. Refresh skips quietly on a mismatch, while
 * RequireTargetDocument throws, and RunSafely turns that into status text.
 */
using DaldaRen.RhinoAgent.Documents;
using DaldaRen.RhinoAgent.Localization;
using Rhino;
using Rhino.Geometry;
using Eto.Drawing;
using Eto.Forms;

namespace DaldaRen.RhinoAgent;

internal sealed partial class AgentWindow : Form
{
    internal static readonly Color CanvasColor = Color.FromArgb(247, 245, 255, 255);
    internal static readonly Color SurfaceColor = Colors.White;
    internal static readonly Color AccentColor = Color.FromArgb(124, 58, 237, 255);
    internal static readonly Color AccentSoftColor = Color.FromArgb(238, 231, 255, 255);
    internal static readonly Color InkColor = Color.FromArgb(34, 25, 50, 255);
    internal static readonly Color MutedColor = Color.FromArgb(116, 102, 143, 255);
    /// <summary>
    /// Each entry pairs a display label with a separate identifier string. The two are not always
    /// the same text, so readers of this table must pick the field they need.
    /// </summary>
    private static readonly (string Label, string Id)[] TextToImageModels =
    [
        ("GPT Image 2.5 Sunburst", "gpt image 2.5 sunburst"),
        ("GPT Image 2.5 Flare", "gpt image 2.5 flare"),
        ("QWen Image 3.0", "QWen Image 3.0"),
        ("QWen Image 3.0 Pro", "QWen Image 3.0 Pro"),
        ("GPT Image 2", "gpt image 2"),
        ("Nano Banana 2", "nano banana 2"),
        ("Nano Banana Pro", "nano banana pro"),
        ("Nano Banana", "nano banana"),
        ("Seedream 5.0 Pro", "seedream 5.0 pro"),
        ("Seedream 4.5", "seedream 4.5"),
        ("Seedream 4.0", "seedream 4.0"),
        ("Qwen-Image", "v3"),
        ("Model V3", "v4"),
        ("Model V2", "v2")
    ];

    private bool PlaceImageInRhino(RhinoDoc document, byte[] imageBytes, string displayName, string filePrefix)
    {
        using var stream = new MemoryStream(imageBytes);
        // Decoding happens before any file or document change, so bytes that are not an image fail
        // here and leave nothing behind.
        using var bitmap = new System.Drawing.Bitmap(stream);
        if (bitmap.Width <= 0 || bitmap.Height <= 0)
        {
            throw new InvalidOperationException("The generated image has invalid dimensions.");
        }

        var width = DefaultPictureWidth(document);
        // Height keeps the bitmap's aspect ratio. For example, a 200 mm width with a 1024×768
        // bitmap gives 200*768/1024 = 150.
        var height = width * bitmap.Height / bitmap.Width;
        var activeView = document.Views.ActiveView
            ?? throw new InvalidOperationException("No active Rhino view is available.");
        var placementPlane = activeView.ActiveViewport.ConstructionPlane();
        var viewportTarget = activeView.ActiveViewport.CameraTarget;
        var viewportTargetOnPlane = placementPlane.ClosestPoint(viewportTarget);
        // The camera target is projected onto the construction plane, then the origin is shifted
        // back by half the width and height so the frame is centred on that point. With 200×150
        // the shift is −100 along X and −75 along Y.
        placementPlane.Origin = viewportTargetOnPlane
            - placementPlane.XAxis * (width / 2.0)
            - placementPlane.YAxis * (height / 2.0);
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DaldaRen",
            "RhinoAgent",
            "images");
        Directory.CreateDirectory(directory);
        // The "N" format gives 32 hex digits with no dashes, so each placement writes a new file
        // and never overwrites an earlier one.
        var path = Path.Combine(directory, $"{filePrefix}-{Guid.NewGuid():N}.png");
        // The image is re-encoded as PNG whatever format the incoming bytes used.
        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);

        var undoRecord = document.BeginUndoRecord($"Place {displayName}");
        try
        {
            // The three boolean flags are asMesh, selfIllumination and embedBitmap, in Rhino's
            // AddPictureFrame order.
            var objectId = document.Objects.AddPictureFrame(
                placementPlane,
                path,
                true,
                width,
                height,
                true,
                true);
            if (objectId == Guid.Empty)
            {
                throw new InvalidOperationException("Rhino could not create the picture object.");
            }

            document.Objects.UnselectAll();
            document.Objects.Select(objectId);
            var picture = document.Objects.FindId(objectId);
            // If the lookup fails the box stays Unset, so the zoom below is skipped and the redraw
            // still happens.
            var pictureBounds = picture?.Geometry.GetBoundingBox(true) ?? BoundingBox.Unset;
            if (pictureBounds.IsValid)
            {
                activeView.ActiveViewport.ZoomBoundingBox(pictureBounds);
            }
            document.Views.Redraw();
            _statusLabel.Text = "Image placed at the center of the active Rhino view; use Gumball to move or scale it";
            return true;
        }
        finally
        {
            // BeginUndoRecord returns 0 when no record was started, so only a nonzero serial is
            // ended. The finally block also closes the record when the throw above fires.
            if (undoRecord > 0)
            {
                document.EndUndoRecord(undoRecord);
            }
        }
    }

    /// <summary>
    /// Gives 200 mm expressed in model units: 200 in a millimetre model, 0.2 in metres, about 7.87
    /// in inches. A unitless model gets a plain 100 because there is no scale to convert to.
    /// </summary>
    private static double DefaultPictureWidth(RhinoDoc document)
    {
        if (document.ModelUnitSystem == UnitSystem.None)
        {
            return 100;
        }

        return 200 * RhinoMath.UnitScale(UnitSystem.Millimeters, document.ModelUnitSystem);
    }

    private void UpdateCloudActionState()
    {
        // Rendering needs a captured view, a signed-in session and no render already running.
        // Cancel is enabled only while a render runs.
        _renderButton.Enabled = !_renderInProgress && _capturedViewPng is not null && _testSession.IsAuthenticated;
        _cancelRenderButton.Enabled = _renderInProgress;
        _showCaptureButton.Enabled = _capturedViewPng is not null;
        _showResultButton.Enabled = _renderResultBytes is not null;
        _saveResultButton.Enabled = _renderResultBytes is not null;
        _placeResultButton.Enabled = !_renderInProgress && _renderResultBytes is not null;
        // Image-to-3D needs either a local source path or a non-blank asset URL, plus sign-in, and
        // no 3D job in progress.
        _imageTo3DButton.Enabled = !_generation3DInProgress && (_sourceImagePath is not null || !string.IsNullOrWhiteSpace(_sourceImageAssetUrl)) && _testSession.IsAuthenticated;
        _cancel3DButton.Enabled = _generation3DInProgress;
        _import3DButton.Enabled = !_generation3DInProgress && !string.IsNullOrWhiteSpace(_generatedModelUrl);
        // The prompt must be non-blank and at most 1024 characters. A 1025-character prompt
        // disables the button.
        _textTo3DButton.Enabled = !_generation3DInProgress && _testSession.IsAuthenticated && !string.IsNullOrWhiteSpace(_textTo3DPrompt.Text) && _textTo3DPrompt.Text.Length <= 1024;
        _textTo3DCancelButton.Enabled = _generation3DInProgress;
        _textTo3DImportButton.Enabled = !_generation3DInProgress && !string.IsNullOrWhiteSpace(_generatedModelUrl);
        // Sign-in is checked first, so a signed-out user sees the Account hint even when no view
        // has been captured.
        _renderButton.ToolTip = _testSession.IsAuthenticated
            ? _capturedViewPng is null ? "Capture the current view first." : "Send the captured view to the DaldaRen test environment."
            : "Sign in on the Account tab first.";
    }

    private void RefreshSelectionIfChanged()
    {
        try
        {
            // A null ActiveDoc gives a null serial, which never equals the stored one, so the
            // refresh is skipped when no document is active.
            if (TargetDocument is not { } document
                || RhinoDoc.ActiveDoc?.RuntimeSerialNumber != _documentSerialNumber)
            {
                return;
            }

            UpdateSelection(document, false);
        }
        catch (Exception exception)
        {
            // Errors are logged to the command line and swallowed, so one failure does not stop
            // later refreshes.
            RhinoApp.WriteLine("DaldaRen selection refresh failed: " + exception.Message);
        }
    }

    private void UpdateSelection(RhinoDoc document, bool force)
    {
        // The summary is built without a translator, so comparisons use the untranslated form.
        // Passing force redraws even when that text is unchanged.
        var summary = SelectionSummary.Create(document, null);
        if (!force
            && string.Equals(summary, _lastSelectionSummary, StringComparison.Ordinal))
        {
            return;
        }

        _lastSelectionSummary = summary;
        _selectionText.Text = LocalizeSelectionSummary(summary);
        UpdateMaterialActionState();
    }

    /// <summary>
    /// Uses the same document check as RefreshSelectionIfChanged, but throws instead of returning,
    /// for actions that must not run against another document.
    /// </summary>
    private RhinoDoc RequireTargetDocument()
    {
        if (TargetDocument is not { } document
            || RhinoDoc.ActiveDoc?.RuntimeSerialNumber != _documentSerialNumber)
        {
            throw new InvalidOperationException("The target document is no longer active. Select the intended Rhino document and try again.");
        }

        return document;
    }

    private void RunSafely(Action action)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            // The full exception, including the stack, goes to the command line, while the status
            // label shows only the message.
            RhinoApp.WriteLine($"DaldaRen UI error: {exception}");
            _statusLabel.Text = "Unable to complete the action: " + exception.Message;
        }
    }

    /// <summary>
    /// The cell scales horizontally. ExpandBoth below also makes its row take spare height.
    /// </summary>
    private static TableRow FullWidth(Control control) => new(new TableCell(control, true));

    private static TableRow ExpandBoth(Control control) => new(new TableCell(control, true)) { ScaleHeight = true };

    private void RefreshDocumentLabels()
    {
        var document = TargetDocument;
        var name = document == null || string.IsNullOrWhiteSpace(document.Name)
            ? PluginLocalization.Translate("Untitled")
            : document.Name;
        // The unit name is translated on its own, and then the whole composed line is passed
        // through Translate again.
        _documentLabel.Text = document == null
            ? PluginLocalization.Translate("No active document")
            : PluginLocalization.Translate($"Document: {name} · {PluginLocalization.Translate(document.ModelUnitSystem.ToString())}");
        _selectionText.Text = LocalizeSelectionSummary(_lastSelectionSummary);
    }

    private void RefreshEnvironmentLabels()
    {
        var environment = PluginLocalization.Translate(_testSession.EnvironmentLabel);
        _welcomeEnvironmentLabel.Text = $"v0.20.33 · {environment}";
        _meEnvironmentLabel.Text = PluginLocalization.Translate($"Environment · {environment}");
    }

    private void RefreshAccountPlaceholders()
    {
        if (_testSession.IsAuthenticated)
        {
            return;
        }

        _meNameLabel.Text = PluginLocalization.Translate("Guest");
        _meEmailLabel.Text = PluginLocalization.Translate("Sign in to access DaldaRen");
    }

    /// <summary>
    /// When a target document exists, the stored summary argument is ignored and a fresh translated
    /// summary is built. The stored text is translated only when there is no document.
    /// </summary>
    private string? LocalizeSelectionSummary(string? summary) =>
        TargetDocument is { } document
            ? SelectionSummary.Create(document, PluginLocalization.Translate)
            : PluginLocalization.Translate(summary);

    /// <summary>
    /// Returns the literal "Untitled" without translation, unlike the fallback in
    /// RefreshDocumentLabels.
    /// </summary>
    private static string DisplayName(RhinoDoc document) =>
        !string.IsNullOrWhiteSpace(document.Name) ? document.Name : "Untitled";

    private void MeNameLabel_Click(object? sender, EventArgs e)
    {
        MakeNativeTextBoxBorderless(_agentPrompt);
    }

    private void OnWorkspaceShown(object? sender, EventArgs e)
    {
        // Localization is applied to the shell, and also to Content when it is a different
        // control, so neither is processed twice.
        RefreshSelectionIfChanged();
        if (_workspaceShell is not null)
        {
            PluginLocalization.Apply(_workspaceShell);
        }
        if (Content is not null && Content != _workspaceShell)
        {
            PluginLocalization.Apply(Content);
        }
    }

    private void OnWorkspaceClosed(object? sender, EventArgs e)
    {
        // Each cancellation source is cancelled before it is disposed, and the null checks allow
        // for jobs that never started. Unsubscribing from RhinoDoc.ActiveDocumentChanged stops the
        // static event from calling into a closed window. _current is cleared last.
        _selectionTimer.Stop();
        _agentHistoryNavigation.Dispose();
        CancelAgentHistoryList();
        _renderCancellation?.Cancel();
        _renderCancellation?.Dispose();
        _generation3DCancellation?.Cancel();
        _generation3DCancellation?.Dispose();
        _agentCancellation?.Cancel();
        _agentCancellation?.Dispose();
        _textImageCancellation?.Cancel();
        _textImageCancellation?.Dispose();
        _regionCancellation?.Cancel();
        _regionCancellation?.Dispose();
        _regionEditor.DisposeImage();
        _upscaleCancellation?.Cancel();
        _upscaleCancellation?.Dispose();
        _materialPreview.Image = null;
        _assetCancellation?.Cancel();
        _assetCancellation?.Dispose();
        _assetPreview.Image = null;
        ClearTextImageResults();
        RhinoDoc.ActiveDocumentChanged -= OnActiveDocumentChanged;
        _preview.Image = null;
        _agentPreview.Image = null;
        DeleteAgentModelDownload();
        _testSession.Dispose();
        _rhinoAgentClient.Dispose();
        _current = null;
    }
}
