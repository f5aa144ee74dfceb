/*
 * Handles Agent results after a turn: saving or placing a downloaded image, importing a downloaded
 * model, checking model and texture downloads, and resetting Agent state when the target document
 * changes. Placement and import run through RunAgentPlacementAsync, which claims the same
 * _agentCancellation slot a chat turn uses, so neither can start while the other is running.
 * UpdateAgentActionState sets the Agent buttons from that slot, history restoring, sign-in and
 * which result fields are filled, so it is called after each change to them.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Geometry;
using DaldaRen.RhinoAgent.Cloud;
using DaldaRen.RhinoAgent.Import;
using DaldaRen.RhinoAgent.Localization;

namespace DaldaRen.RhinoAgent;

internal sealed partial class AgentWindow
{
    /// <summary>
    /// Returns null without downloading when the URL is blank.
    /// </summary>
    private async Task<string?> DownloadOptionalMaterialMapAsync(
        string? url, string folder, string name, CancellationToken cancellationToken) =>
        string.IsNullOrWhiteSpace(url) ? null :
        await DownloadMaterialMapAsync(url, folder, name, cancellationToken);

    /// <summary>
    /// Accepts payloads from 1 byte to 52,428,800 bytes (50 MB). The extension comes from the URL
    /// path without its query, so ".../albedo.JPG?v=2" gives ".jpg", while ".webp" or no extension
    /// falls back to ".png". The file is written as folder/name plus extension, replacing any
    /// existing file.
    /// </summary>
    private async Task<string> DownloadMaterialMapAsync(
        string url, string folder, string name, CancellationToken cancellationToken)
    {
        var bytes = await _rhinoAgentClient.DownloadAsync(url, cancellationToken);
        if (bytes.Length == 0 || bytes.Length > 50 * 1024 * 1024)
        {
            throw new InvalidOperationException($"The {name} texture is empty or exceeds the 50 MB limit.");
        }
        // The bitmap is decoded only as a check and is disposed at once.
        using (var image = new Bitmap(new MemoryStream(bytes)))
        {
            if (image.Width <= 0 || image.Height <= 0)
            {
                throw new InvalidOperationException($"The {name} texture is not a valid image.");
            }
        }
        var extension = Path.GetExtension(new Uri(url).AbsolutePath).ToLowerInvariant();
        if (extension is not (".png" or ".jpg" or ".jpeg" or ".tif" or ".tiff" or ".bmp"))
        {
            extension = ".png";
        }
        var path = Path.Combine(folder, name + extension);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    private void SetAgentStatus(string status)
    {
        // AsyncInvoke queues the update on the UI thread without waiting, so stream callbacks and
        // background code can call this.
        Application.Instance.AsyncInvoke(() => _agentStatusLabel.Text = status);
    }

    private void SaveAgentImage()
    {
        if (_agentImageBytes is null)
        {
            return;
        }
        // With no artifact name, a local timestamp name is used. Otherwise Path.GetFileName strips
        // any directory part from the artifact's name.
        var fileName = string.IsNullOrWhiteSpace(_agentImageFileName)
            ? $"daldaren-agent-{DateTime.Now:yyyyMMdd-HHmmss}.png"
            : Path.GetFileName(_agentImageFileName);
        var dialog = new SaveFileDialog
        {
            Title = "Save DaldaRen Agent image",
            FileName = fileName,
            Filters = { new FileFilter(PluginLocalization.Translate("Image"), ".png", ".jpg", ".jpeg", ".webp") }
        };
        dialog.Title = PluginLocalization.Translate(dialog.Title);
        if (dialog.ShowDialog(this) != DialogResult.Ok)
        {
            return;
        }
        // The downloaded bytes are written as they are, whatever extension is chosen in the
        // dialog.
        File.WriteAllBytes(dialog.FileName, _agentImageBytes);
        _agentStatusLabel.Text = "Saved " + Path.GetFileName(dialog.FileName);
    }

    /// <summary>
    /// Runs a placement or import while holding _agentCancellation, so the busy state blocks chat
    /// sends and other placements. Failures are logged and shown in the status label instead of
    /// being thrown.
    /// </summary>
    private async Task RunAgentPlacementAsync(Func<CancellationToken, Task> place)
    {
        if (_agentCancellation != null
            || _agentHistoryNavigation.IsRestoring)
        {
            return;
        }
        // With "using var", the source is disposed when the method exits, after the finally block
        // has released the slot.
        using var cancellation = new CancellationTokenSource();
        _agentCancellation = cancellation;
        UpdateAgentActionState();
        try
        {
            await place(cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            _agentStatusLabel.Text = "Agent request cancelled";
        }
        catch (Exception exception)
        {
            RhinoApp.WriteLine($"DaldaRen placement failed: {exception}");
            _agentStatusLabel.Text = "Unable to complete the action: " + exception.Message;
        }
        finally
        {
            if (ReferenceEquals(_agentCancellation, cancellation))
            {
                _agentCancellation = null;
            }
            UpdateAgentActionState();
        }
    }

    private async Task PlaceAgentImageAsync(CancellationToken cancellationToken)
    {
        if (_agentImageBytes is null)
        {
            return;
        }
        var targetDocument = await ChooseAgentInsertionTargetDocumentAsync(
            _agentImageFileName ?? "DaldaRen Agent image", null, cancellationToken);
        if (targetDocument is null)
        {
            _agentStatusLabel.Text = "Image placement cancelled";
            return;
        }
        // PlaceImageInRhino returning false is reported the same way as declining the target
        // document.
        var placed = PlaceImageInRhino(
            targetDocument, _agentImageBytes, "DaldaRen Agent image", "daldaren-agent");
        _agentStatusLabel.Text = placed
            ? "Image placed in Rhino" : "Image placement cancelled";
    }

    private async Task ImportAgentModelAsync(CancellationToken cancellationToken)
    {
        if (_agentModelPath is null || _agentModelArtifact is null)
        {
            return;
        }
        var targetDocument = await ChooseAgentInsertionTargetDocumentAsync(_agentModelArtifact.FileName, null, cancellationToken);
        if (targetDocument is null)
        {
            _agentStatusLabel.Text = "3D model import cancelled";
            return;
        }
        var imported = LocalModelImporter.Import(
            targetDocument, _agentModelPath, out var description, out var boundingBox);
        _agentStatusLabel.Text = description;
        _statusLabel.Text = description;
        // On success the model is framed and selected, and the temporary file and artifact are
        // cleared, which disables the import button. On failure both are kept, so the import can
        // be tried again.
        if (imported)
        {
            FocusImportedModel(targetDocument, boundingBox);
            UpdateSelection(targetDocument, true);
            DeleteAgentModelDownload();
            _agentModelArtifact = null;
            _agentArtifactLabel.Text = "3D model imported into Rhino";
        }
        UpdateAgentActionState();
    }

    /// <summary>
    /// Matching ignores case, so "GLB" gives ".glb". A null format throws with "unknown" in the
    /// message.
    /// </summary>
    private static string ModelExtension(RhinoAgentArtifact artifact) => artifact.Format?.ToLowerInvariant() switch
    {
        "glb" => ".glb",
        "obj" => ".obj",
        _ => throw new InvalidOperationException($"Unsupported Agent model format: {artifact.Format ?? "unknown"}.")
    };

    private static void ValidateDownloadedModel(string path, string extension)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length == 0)
        {
            throw new InvalidOperationException("The downloaded 3D model is empty.");
        }
        // A GLB file must start with the four ASCII bytes "glTF". An OBJ file is only checked for
        // being non-empty.
        if (extension == ".glb")
        {
            using var stream = File.OpenRead(path);
            Span<byte> magic = stackalloc byte[4];
            if (stream.Read(magic) != magic.Length || !magic.SequenceEqual("glTF"u8))
            {
                throw new InvalidOperationException("The downloaded file is not a valid GLB model.");
            }
        }
    }

    /// <summary>
    /// IOException from the delete is ignored, and the path is nulled either way, so a file that
    /// cannot be deleted is no longer tracked.
    /// </summary>
    private void DeleteAgentModelDownload()
    {
        if (_agentModelPath is null)
        {
            return;
        }
        try
        {
            File.Delete(_agentModelPath);
        }
        catch (IOException)
        {
        }
        _agentModelPath = null;
    }

    /// <summary>
    /// Cancellation is only requested here. The running request's finally block still releases
    /// _agentCancellation. The chat is cleared only when it has items, and then the welcome panel
    /// is made visible instead of being set as the host content.
    /// </summary>
    private void ResetAgentForDocumentChange()
    {
        _agentCancellation?.Cancel();
        foreach (var button in _agent3DChoiceButtons)
        {
            button.Enabled = false;
        }
        _agent3DChoiceButtons.Clear();
        _refreshAgent3DChoices = null;
        _agentHistoryNavigation.StartNewConversation();
        _agentSession = null;
        _updatingAgentSessionPicker = true;
        _agentSessionPicker.SelectedIndex = _agentSessionPicker.Items.Count == 0 ? -1 : 0;
        _updatingAgentSessionPicker = false;
        _agentCapturedViewPng = null;
        _agentImageBytes = null;
        _agentImageFileName = null;
        _agentImageArtifact = null;
        DeleteAgentModelDownload();
        _agentModelArtifact = null;
        _agentPreview.Image = null;
        _agentArtifactLabel.Text = "No generated result";
        _agentResultPanel.Visible = false;
        _agentAttachmentLabel.Visible = false;
        _agentAttachmentLabel.Text = string.Empty;
        _agentStatusLabel.Text = _testSession.IsAuthenticated ? "Agent ready" : "Sign in to use DaldaRen Agent";
        _activeAgentMessage = null;
        if (_chatMessages.Items.Count > 0)
        {
            _chatMessages.Items.Clear();
            _chatScroll.Visible = false;
            if (_agentWelcomePanel is not null)
            {
                _agentWelcomePanel.Visible = true;
            }
        }
        UpdateAgentActionState();
    }

    /// <summary>
    /// Runs the 3D choice refresh first, then sets each button from the busy state (a running
    /// request), history restoring, sign-in and the result fields. The cancel button is shown only
    /// while busy, and the session picker stays usable during restoring.
    /// </summary>
    private void UpdateAgentActionState()
    {
        _refreshAgent3DChoices?.Invoke();
        var busy = _agentCancellation is not null;
        var restoring = _agentHistoryNavigation.IsRestoring;
        _agentSendButton.Enabled = !busy && !restoring && _testSession.IsAuthenticated
            && !string.IsNullOrWhiteSpace(_agentPrompt.Text);
        _agentCancelButton.Enabled = busy;
        _agentCancelButton.Visible = busy;
        _agentPlaceButton.Enabled = !busy && !restoring && _agentImageBytes is not null;
        _agentSaveButton.Enabled = !busy && !restoring && _agentImageBytes is not null;
        _agentImportModelButton.Enabled = !busy && !restoring
            && _agentModelPath is not null && _agentModelArtifact is not null;
        _agentSessionPicker.Enabled = !busy && _testSession.IsAuthenticated;
        _agentNewSessionButton.Enabled = !busy && _testSession.IsAuthenticated;
    }
}
