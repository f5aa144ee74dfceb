/*
 * Runs one Agent chat turn. Starting a new conversation resets the chat view, attachments and
 * results. Sending checks sign-in and the prompt, creates a remote session on first use, uploads a
 * captured view once, and streams the reply. Stream callbacks add text on the UI thread and record
 * the latest image or model artifact and the first pending action, which are handled once the
 * stream ends. The shared _agentCancellation field marks a request as running: it blocks new sends
 * and session resets, and only the request that set it clears it. After the stream, an image is
 * shown, a model is downloaded to a temporary file for review, or a text-only reply may bring back
 * the choice buttons.
 */
using Eto.Drawing;
using Eto.Forms;
using DaldaRen.RhinoAgent.Cloud;
using DaldaRen.RhinoAgent.Core;
using DaldaRen.RhinoAgent.Import;
using DaldaRen.RhinoAgent.Localization;
using Rhino;
using Rhino.Geometry;
using System;
using System.Drawing.Imaging;

namespace DaldaRen.RhinoAgent;

internal sealed partial class AgentWindow
{
    /// <summary>
    /// Does nothing while a request holds _agentCancellation, so a running turn cannot have its
    /// session cleared under it.
    /// </summary>
    private void StartNewAgentSession()
    {
        if (_agentCancellation != null)
        {
            return;
        }

        _agentHistoryNavigation.StartNewConversation();
        _agentSession = null;
        // The _updatingAgentSessionPicker flag is raised only around this assignment, which marks
        // the index change as programmatic. With no items the index becomes -1; otherwise it
        // becomes 0.
        _updatingAgentSessionPicker = true;
        _agentSessionPicker.SelectedIndex = _agentSessionPicker.Items.Count == 0 ? -1 : 0;
        _updatingAgentSessionPicker = false;
        ClearAgentConversation();
        _agentPrompt.Text = string.Empty;
        UpdateAgentActionState();
        // The status text depends on sign-in, so a signed-out user is told to sign in instead of
        // being shown a ready state.
        _agentStatusLabel.Text = _testSession.IsAuthenticated ? "New conversation · Ready" : "Sign in to use DaldaRen Agent";
    }

    /// <summary>
    /// Resets the chat to its empty state, dropping the captured view, its cached asset URL, any
    /// image result and the downloaded model file.
    /// </summary>
    private void ClearAgentConversation()
    {
        _chatMessages.Items.Clear();
        _chatMessageLabels.Clear();
        _agentModelChoiceButtons.Clear();
        // The 3D choice buttons are disabled before the list is cleared so they stop responding.
        // The model-choice buttons above are only removed from the list, not disabled.
        foreach (var button in _agent3DChoiceButtons)
        {
            button.Enabled = false;
        }
        _agent3DChoiceButtons.Clear();
        _refreshAgent3DChoices = null;
        _chatScroll.Visible = false;
        // The welcome panel goes back in as the conversation host's content only when one was
        // built.
        if (_agentWelcomePanel is not null)
        {
            _agentConversationHost.Content = _agentWelcomePanel;
        }
        _agentTranscript.Text = string.Empty;
        _activeAgentMessage = null;
        _agentCapturedViewPng = null;
        _agentCapturedViewAssetUrl = null;
        _agentAttachmentLabel.Visible = false;
        _agentAttachmentLabel.Text = string.Empty;
        _agentImageBytes = null;
        _agentImageFileName = null;
        _agentImageArtifact = null;
        _agentPreview.Image = null;
        _agentResultPanel.Visible = false;
        // Deletes the temporary model file and nulls its path before the artifact is dropped, so
        // no download is left behind.
        DeleteAgentModelDownload();
        _agentModelArtifact = null;
    }

    /// <summary>
    /// Sends the prompt as one Agent turn and shows the result. Any failure or cancellation is
    /// reported in the status label and transcript instead of being thrown.
    /// </summary>
    private async Task SendAgentMessageAsync()
    {
        var prompt = _agentPrompt.Text.Trim();
        // Returns without any message if the user is signed out, there is no token, the prompt is
        // blank, a request is already running, or history is being restored.
        if (
            !_testSession.IsAuthenticated
            || string.IsNullOrWhiteSpace(_testSession.Token)
            || string.IsNullOrWhiteSpace(prompt)
            || _agentCancellation is not null
            || _agentHistoryNavigation.IsRestoring
        )
        {
            return;
        }
        var document = RequireTargetDocument();
        var cancellation = new CancellationTokenSource();
        // Storing the source before the first await marks the window busy at once, so a second
        // click is rejected by the guard above.
        _agentCancellation = cancellation;
        // Read before the buttons are frozen: a free-text reply to an open model card re-offers it.
        var modelChoicesWereOpen = _agentModelChoiceButtons.Any(button => button.Enabled);
        foreach (var button in _agentModelChoiceButtons)
        {
            button.Enabled = false;
        }
        foreach (var button in _agent3DChoiceButtons)
        {
            button.Enabled = false;
        }
        // With the refresh callback dropped, UpdateAgentActionState no longer calls it during this
        // turn, so the frozen 3D buttons stay disabled.
        _refreshAgent3DChoices = null;
        var cancellationToken = cancellation.Token;
        RhinoAgentArtifact? imageArtifact = null;
        RhinoAgentArtifact? modelArtifact = null;
        RhinoPendingAction? pendingAction = null;
        var streamedAssistantText = string.Empty;
        Label? responseMessage = null;
        _agentTranscript.Text += "You\n" + prompt + "\n\nDaldaRen\n";
        AddUserChatMessage(prompt);
        _activeAgentMessage = null;
        _agentPrompt.Text = string.Empty;
        _agentStatusLabel.Text = "Agent is working…";
        _agentArtifactLabel.Text = "Waiting for a generated result";
        UpdateAgentActionState();
        try
        {
            // The remote session is created lazily on the first send, titled from the document's
            // display name, and registered with history navigation.
            if (_agentSession is null)
            {
                _agentSession = await _rhinoAgentClient.CreateSessionAsync(
                    _testSession.Token!, "Rhino · " + DisplayName(document), cancellationToken);
                _agentHistoryNavigation.UseCreatedSession(_agentSession.Id);
            }
            string? attachmentUrl = null;
            // A captured view is uploaded only once. Its asset URL is cached in
            // _agentCapturedViewAssetUrl, so later sends with the same capture reuse it.
            if (_agentCapturedViewPng is not null)
            {
                attachmentUrl = _agentCapturedViewAssetUrl;
                if (string.IsNullOrWhiteSpace(attachmentUrl))
                {
                    SetAgentStatus("Saving active view to DaldaRen assets…");
                    attachmentUrl = await _testSession.UploadPngAsync(_agentCapturedViewPng, cancellationToken);
                    _agentCapturedViewAssetUrl = attachmentUrl;
                }
            }
            // Picker index 0 sends no image model. Index n maps to TextToImageModels[n - 1], so
            // index 2 sends the Id of the second model in the list.
            await _rhinoAgentClient.StreamAsync(
                _testSession.Token!,
                _agentSession.Id,
                prompt,
                attachmentUrl,
                CreateAgentDocument(document),
                PluginLocalization.CurrentCulture,
                _agentImageModel.SelectedIndex > 0
                    ? TextToImageModels[_agentImageModel.SelectedIndex - 1].Id
                    : null,
                streamEvent =>
                {
                    if (streamEvent.Type == "text-delta" && !string.IsNullOrEmpty(streamEvent.Text))
                    {
                        // Text deltas are marshalled to the UI thread and dropped once
                        // cancellation is requested. The first delta creates an empty reply
                        // bubble, and each later one rewrites that bubble with all the text so
                        // far.
                        Application.Instance.Invoke(() =>
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                return;
                            }
                            _agentTranscript.Text += streamEvent.Text;
                            streamedAssistantText += streamEvent.Text;
                            responseMessage ??= AddSystemChatMessage(string.Empty);
                            responseMessage.Text = FormatAgentChatText(streamedAssistantText);
                            _activeAgentMessage = responseMessage;
                        });
                    }
                    else if (streamEvent.Type == "tool-call-start" || streamEvent.Type == "tool-call")
                    {
                        SetAgentStatus("DaldaRen is generating…");
                    }
                    else if (streamEvent.Type == "error")
                    {
                        // An error event throws from the callback, carrying the payload's message
                        // when it has one and a generic text otherwise.
                        throw new InvalidOperationException(
                            streamEvent.Payload.TryGetProperty("message", out var message)
                                ? message.GetString()
                                : "Agent request failed");
                    }
                    // Each event's first image replaces any earlier one, so the last event that
                    // carries an image wins. Model artifacts work the same way below.
                    if (RhinoAgentClient.ArtifactsFrom(streamEvent).FirstOrDefault(item =>
                            item.Kind.Equals("image", StringComparison.OrdinalIgnoreCase)) is { } artifact)
                    {
                        imageArtifact = artifact;
                    }
                    if (RhinoAgentClient.ArtifactsFrom(streamEvent).FirstOrDefault(item =>
                            item.Kind.Equals("model3d", StringComparison.OrdinalIgnoreCase)) is { } model)
                    {
                        modelArtifact = model;
                    }
                    // Only the first pending action is kept. Later ones are ignored.
                    pendingAction ??= RhinoAgentClient.PendingActionFrom(streamEvent);
                }, cancellationToken);
            // When ResolvePendingAgentActionAsync returns true, the artifact that matches the
            // action is dropped, so the result panel below does not offer the same image or model
            // again.
            if (pendingAction is not null && await ResolvePendingAgentActionAsync(
                    pendingAction, cancellationToken))
            {
                if (pendingAction.Action.Equals(
                        "insert-image", StringComparison.OrdinalIgnoreCase))
                {
                    imageArtifact = null;
                }
                if (pendingAction.Action.Equals(
                        "import-model", StringComparison.OrdinalIgnoreCase))
                {
                    modelArtifact = null;
                }
            }
            await RefreshAgentSessionsAsync(cancellationToken);
            _agentTranscript.Text += "\n\n";
            // If no text was streamed but a result arrived, a short bubble is added. The image
            // wording wins when both kinds are present.
            if (_activeAgentMessage is null && (imageArtifact is not null || modelArtifact is not null))
            {
                _activeAgentMessage = AddSystemChatMessage(
                    imageArtifact is not null ? "Your image is ready." : "Your 3D model is ready.");
            }
            // An image takes priority over a model. The model download is removed, so only one
            // result is live in the panel.
            if (imageArtifact is not null)
            {
                SetAgentStatus("Downloading generated image…");
                _agentImageBytes = await _rhinoAgentClient.DownloadAsync(imageArtifact.Url, cancellationToken);
                _agentImageFileName = imageArtifact.FileName;
                _agentImageArtifact = imageArtifact;
                DeleteAgentModelDownload();
                _agentModelArtifact = null;
                _agentPreview.Image = new Bitmap(new MemoryStream(_agentImageBytes));
                _agentArtifactLabel.Text = imageArtifact.FileName;
                _agentResultPanel.Visible = true;
                _agentStatusLabel.Text = "Image ready";
            }
            else if (modelArtifact is not null)
            {
                _agentImageBytes = null;
                _agentImageFileName = null;
                _agentImageArtifact = null;
                _agentPreview.Image = null;
                DeleteAgentModelDownload();
                _agentModelArtifact = null;
                // ModelExtension throws for formats other than GLB and OBJ before any temporary
                // file is created.
                var extension = ModelExtension(modelArtifact);
                // The Guid "N" format gives 32 hex digits with no dashes, so every download gets
                // its own file name in the temp folder.
                var temporaryPath = Path.Combine(Path.GetTempPath(),
                    $"daldaren-agent-model-{Guid.NewGuid():N}{extension}");
                SetAgentStatus("Downloading generated 3D model…");
                // The model fields are set only after the download passes validation. On any
                // failure the partial file is deleted, IOException from the delete is ignored, and
                // the original exception is rethrown to the outer handler.
                try
                {
                    await _rhinoAgentClient.DownloadModelAsync(modelArtifact.Url, temporaryPath, cancellationToken);
                    ValidateDownloadedModel(temporaryPath, extension);
                    _agentModelArtifact = modelArtifact;
                    _agentModelPath = temporaryPath;
                    _agentArtifactLabel.Text = "3D model ready · " + modelArtifact.FileName;
                    _agentResultPanel.Visible = true;
                    _agentStatusLabel.Text = "3D model downloaded · Review and confirm import";
                }
                catch
                {
                    try { File.Delete(temporaryPath); } catch (IOException) { }
                    throw;
                }
            }
            else
            {
                _agentArtifactLabel.Text = "The Agent returned text only";

                // For text-only replies, the 3D-settings check runs first. Image-model choices are
                // offered if the text looks like that question or if model buttons were open
                // before this turn.
                if (LooksLike3DSettingsQuestion(streamedAssistantText))
                {
                    AddAgent3DSettingsChoices();
                    _agentStatusLabel.Text = PluginLocalization.Translate("Hi3D generation settings");
                }
                else if (LooksLikeImageModelQuestion(streamedAssistantText)
                    || modelChoicesWereOpen)
                {
                    AddAgentImageModelChoices();
                    _agentStatusLabel.Text = "Choose an image model to continue";
                }
                else
                {
                    _agentStatusLabel.Text = "Complete";
                }
            }
        }
        catch (OperationCanceledException)
        {
            _agentStatusLabel.Text = "Agent request cancelled";
            _agentTranscript.Text += "\n[Cancelled]\n\n";
        }
        catch (Exception exception)
        {
            RhinoApp.WriteLine($"DaldaRen Agent failed: {exception}");
            _agentStatusLabel.Text = "Agent failed: " + exception.Message;
            _agentTranscript.Text += "\n[Error: " + exception.Message + "]\n\n";
        }
        finally
        {
            cancellation.Dispose();
            // The field is cleared only if it still refers to this source, so a newer request's
            // source is never cleared here.
            if (ReferenceEquals(_agentCancellation, cancellation))
            {
                _agentCancellation = null;
            }
            _activeAgentMessage = null;
            UpdateAgentActionState();
        }
    }

    /// <summary>
    /// Builds the snapshot sent with each turn: runtime serial number, display name, unit system
    /// name, and the ids of the selected objects, with lights and grips left out.
    /// </summary>
    private static RhinoAgentDocument CreateAgentDocument(RhinoDoc document) =>
        new RhinoAgentDocument(
            document.RuntimeSerialNumber,
            DisplayName(document),
            document.ModelUnitSystem.ToString(),
            document.Objects.GetSelectedObjects(false, false)
                .Select(item => item.Id.ToString())
                .ToArray());
}
