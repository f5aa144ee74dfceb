/*
 * Builds the agent chat view: user and agent text bubbles, a tile card for choosing an image
 * generation model, and a 3D settings card whose buttons fill the prompt and go through
 * SendAgentMessageAsync like a typed message. It also loads the signed-in user's past sessions
 * into a picker and restores a chosen session by replaying its messages, downloading up to eight
 * recent assistant images, and showing a choice card again when the last assistant message asks
 * for a model or 3D settings. After each await, the async methods check the history revision, the
 * session token reference, or the restore request against current state, and return early if those
 * have moved on. The methods share the chat item list, the lists of choice buttons and the
 * history-list cancellation source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using DaldaRen.RhinoAgent.Cloud;
using DaldaRen.RhinoAgent.Core;
using DaldaRen.RhinoAgent.Localization;

namespace DaldaRen.RhinoAgent;

internal sealed partial class AgentWindow : Form
{
    /// <summary>
    /// Adds one text bubble to the chat list and returns its label, which is also recorded with its
    /// sender flag in _chatMessageLabels. A user bubble is pushed right by a scaling empty cell
    /// placed before it; an agent bubble is pushed left by one placed after it.
    /// </summary>
    private Label AddChatMessage(string text, bool fromUser)
    {
        var messageLabel = new Label { Tag = "no-localize" };
        // Only agent text goes through the formatter; user text is shown exactly as typed.
        messageLabel.Text = fromUser ? text : FormatAgentChatText(text);
        messageLabel.Wrap = WrapMode.Word;
        // Width is a share of the scroll area's client width, with a floor of 160 pixels. At a
        // client width of 500, a user bubble is 340 wide and an agent bubble 410. Below about 236
        // pixels (160 / 0.68), user bubbles stay at 160.
        messageLabel.Width = Math.Max(160, (int)(_chatScroll.ClientSize.Width * (fromUser ? 0.68 : 0.82)));
        messageLabel.TextColor = fromUser
            ? Color.FromArgb(72, 43, 112, 255)
            : InkColor;
        _chatMessageLabels.Add((messageLabel, fromUser));

        var bubble = fromUser
            ? new RoundedSurface(Color.FromArgb(232, 221, 255, 220), 18f, new Padding(15, 11))
            {
                Content = messageLabel
            }
            : new RoundedSurface(Color.FromArgb(255, 255, 255, 225), 18f, new Padding(15, 11))
            {
                Content = messageLabel
            };

        var row = fromUser
            ? new TableLayout
            {
                Rows =
                {
                    new TableRow(new TableCell { ScaleWidth = true }, bubble)
                }
            }
            : new TableLayout
            {
                Rows =
                {
                    new TableRow(bubble, new TableCell { ScaleWidth = true })
                }
            };

        _chatMessages.Items.Add(row);
        // Shows the scroll view in the conversation host, in case the host held other content
        // before the first message.
        _agentConversationHost.Content = _chatScroll;
        _chatScroll.Visible = true;
        // The scroll is queued on the UI thread rather than run at once, so the new row is in the
        // list first. A vertical position of int.MaxValue scrolls to the bottom.
        Application.Instance.AsyncInvoke(
            () => _chatScroll.ScrollPosition = new Point(0, int.MaxValue));
        return messageLabel;
    }

    /// <summary>
    /// The formatter receives the labels of all text-to-image models along with the text.
    /// </summary>
    private static string FormatAgentChatText(string text)
    {
        string[] imageModelLabels = TextToImageModels.Select(model => model.Label).ToArray();
        return AgentChatTextFormatter.Format(text, imageModelLabels);
    }

    /// <summary>
    /// Treats text as a model-choice question when at least three distinct models are named, by
    /// label or by id, ignoring case. Each model counts at most once even if both its label and id
    /// appear. For example, text naming two models returns false and text naming three returns
    /// true.
    /// </summary>
    private static bool LooksLikeImageModelQuestion(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        int matchedModelCount = TextToImageModels.Count(model =>
            text.Contains(model.Label, StringComparison.OrdinalIgnoreCase)
            || text.Contains(model.Id, StringComparison.OrdinalIgnoreCase));
        return matchedModelCount >= 3;
    }

    private void AddAgentImageModelChoices()
    {
        // If an earlier card still has an enabled tile, no second card is added. Tiles are only
        // disabled once one of them is clicked.
        if (_agentModelChoiceButtons.Any(button => button.Enabled))
            return;

        var tiles = new TableLayout { Spacing = new Size(8, 8) };
        // Lays tiles out two per row. With five models the loop visits indices 0, 2 and 4, and
        // model 4 is paired with an empty scaling cell so it keeps half the row.
        for (int modelIndex = 0; modelIndex < TextToImageModels.Length; modelIndex += 2)
        {
            Button leftButton = CreateAgentImageModelChoice(modelIndex);
            if (modelIndex + 1 < TextToImageModels.Length)
            {
                Button rightButton = CreateAgentImageModelChoice(modelIndex + 1);
                tiles.Rows.Add(new TableRow(
                    new TableCell(leftButton, true),
                    new TableCell(rightButton, true)));
            }
            else
            {
                tiles.Rows.Add(new TableRow(
                    new TableCell(leftButton, true),
                    new TableCell { ScaleWidth = true }));
            }
        }

        var prompt = new Label
        {
            Text = PluginLocalization.Translate("Choose an image generation model below to generate your image."),
            TextColor = Color.FromArgb(48, 48, 48, 255),
            Wrap = WrapMode.Word
        };

        var label = new Label
        {
            Text = PluginLocalization.Translate("Image generation model"),
            Font = new Font(SystemFont.Default),
            TextColor = Color.FromArgb(105, 105, 105, 255),
            TextAlignment = TextAlignment.Left
        };

        var modelContent = new TableLayout { Spacing = new Size(0, 12) };
        modelContent.Rows.Add(FullWidth(prompt));
        modelContent.Rows.Add(FullWidth(label));
        modelContent.Rows.Add(FullWidth(tiles));

        var modelCard = new RoundedSurface(Colors.White, 12f, new Padding(14), Color.FromArgb(225, 225, 225, 255), Color.FromArgb(0, 0, 0, 8))
        {
            Content = modelContent
        };

        _chatMessages.Items.Add(new TableLayout
        {
            Rows =
            {
                new TableRow(modelCard, new TableCell { ScaleWidth = true })
            }
        });

        _agentConversationHost.Content = _chatScroll;
        _chatScroll.Visible = true;

        Application.Instance.AsyncInvoke(
            () => _chatScroll.ScrollPosition = new Point(0, int.MaxValue));
    }

    /// <summary>
    /// Creates the tile for one model and registers it in _agentModelChoiceButtons, the list the
    /// click handler disables and AddAgentImageModelChoices checks before adding a card.
    /// </summary>
    private Button CreateAgentImageModelChoice(int modelIndex)
    {
        (string label, string id) = TextToImageModels[modelIndex];

        var button = new Button
        {
            Text = PluginLocalization.Translate(label),
            Height = 36,
            Font = new Font(SystemFont.Default),
            BackgroundColor = Color.FromArgb(248, 248, 248, 255),
            TextColor = Color.FromArgb(48, 48, 48, 255),
            ToolTip = PluginLocalization.Translate("Click to select this image generation model")
        };

        _agentModelChoiceButtons.Add(button);

        button.Click += async (_, _) =>
        {
            // A click does nothing while an agent request is running, that is, while
            // _agentCancellation is set.
            if (_agentCancellation is not null)
                return;

            // Disables every tile ever registered, not only this card's, so no earlier card can
            // submit after a choice is sent.
            foreach (Button modelButton in _agentModelChoiceButtons)
                modelButton.Enabled = false;

            // The +1 skips the picker's first item, so model 0 selects item 1.
            _agentImageModel.SelectedIndex = modelIndex + 1;
            string prompt = PluginLocalization.Translate("Use image model");
            // Builds the prompt from a translated phrase and the untranslated model label, then
            // sends it through the normal send path.
            _agentPrompt.Text = $"{prompt} · {label}";
            await SendAgentMessageAsync();
        };

        return button;
    }

    /// <summary>
    /// Maps translated option names back to their English terms, ignoring case, before detection.
    /// This lets a localized question match the same way an English one does.
    /// </summary>
    private static bool LooksLike3DSettingsQuestion(string text)
    {
        foreach (string term in new[] { "Quality", "Master", "Textured", "Clay", "Fast Mode" })
            text = text.Replace(PluginLocalization.Translate(term), term, StringComparison.OrdinalIgnoreCase);
        return Agent3DSettingsSelection.IsSettingsQuestion(text);
    }

    private void AddAgent3DSettingsChoices()
    {
        // Skips adding a card if a submit button from an earlier card is still enabled. Option
        // buttons are never put in this list.
        if (_agent3DChoiceButtons.Any(button => button.Enabled))
            return;

        TableRow Pair(Button left, Button right)
            => new TableRow(new TableCell(left, true), new TableCell(right, true));

        Label Caption(string text) => new()
        {
            Text = PluginLocalization.Translate(text),
            Wrap = WrapMode.Word,
            TextColor = Color.FromArgb(90, 90, 90, 255)
        };

        // Each card owns a fresh selection. Option buttons write one of its fields and then call
        // _refreshAgent3DChoices to repaint the card.
        var selection = new Agent3DSettingsSelection();
        // Captures the history revision. Option and submit clicks compare against it, so a card
        // left from before a history navigation ignores clicks.
        int revision = _agentHistoryNavigation.Revision;
        var price = new Label { Wrap = WrapMode.Word, TextColor = Color.FromArgb(70, 70, 70, 255) };
        var submit = new Button
        {
            Text = PluginLocalization.Translate("Generate 3D"),
            Height = 36,
            Enabled = false
        };
        // Each entry keeps a button and a predicate telling whether its value is currently
        // selected. The refresh delegate walks this list to color the buttons.
        var options = new List<(Button Button, string Value, Func<bool> Selected)>();
        Button Option(string text, Action select, Func<bool> selected)
        {
            var button = new Button { Text = PluginLocalization.Translate(text), Height = 36 };
            options.Add((button, text, selected));
            button.Click += (_, _) =>
            {
                if (_agentHistoryNavigation.Revision != revision)
                    return;
                select();
                // Null-conditional because the delegate is a window field, which is assigned
                // further down in this method.
                _refreshAgent3DChoices?.Invoke();
            };
            return button;
        }

        var content = new TableLayout
        {
            Spacing = new Size(8, 8),
            Rows =
            {
                FullWidth(Caption("Hi3D generation settings")),
                FullWidth(Caption("Quality")),
                Pair(Option("Quality", () => selection.ModelId = Agent3DSettingsSelection.QualityModelId,
                    () => selection.ModelId == Agent3DSettingsSelection.QualityModelId), Option("Master", () => selection.ModelId = Agent3DSettingsSelection.MasterModelId,
                        () => selection.ModelId == Agent3DSettingsSelection.MasterModelId)),
                FullWidth(Caption("Quality is faster and costs less; Master targets higher detail.")),
                FullWidth(Caption("Result type")),
                Pair(Option("Textured", () => selection.TextureType = Agent3DSettingsSelection.TexturedType,
                    () => selection.TextureType == Agent3DSettingsSelection.TexturedType), Option("Clay", () => selection.TextureType = Agent3DSettingsSelection.ClayType,
                        () => selection.TextureType == Agent3DSettingsSelection.ClayType)),
                FullWidth(Caption("Textured includes textures; Clay focuses on geometry.")),
                FullWidth(Caption("Fast Mode · Paid priority generation")),
                Pair(Option("Off", () => selection.IsParallel = false, () => !selection.IsParallel), Option("On", () => selection.IsParallel = true, () => selection.IsParallel)),
                FullWidth(price),
                FullWidth(Caption("Coins are charged according to the selected settings when generation starts.")),
                FullWidth(submit)
            }
        };

        // Only the submit button goes into _agent3DChoiceButtons. The guard at the top of this
        // method and the disable loop below therefore see submit buttons only.
        _agent3DChoiceButtons.Add(submit);
        submit.Click += async (_, _) =>
        {
            // Ignored while a request runs or after the history revision has changed.
            if (_agentCancellation is not null || _agentHistoryNavigation.Revision != revision)
                return;
            foreach (Button option in _agent3DChoiceButtons)
                option.Enabled = false;
            // Only the leading phrase is translated; the model id, texture type and the "Fast Mode
            // On/Off" suffix are sent as raw values.
            _agentPrompt.Text = PluginLocalization.Translate("Generate 3D") + " · " + selection.ModelId + " · " + selection.TextureType
                + " · Fast Mode " + (selection.IsParallel ? "On" : "Off");
            await SendAgentMessageAsync();
        };

        // Replaces the window-wide refresh delegate with one bound to this card's options,
        // selection, price label and submit button. It is called once right away so the card's
        // initial look matches the selection.
        _refreshAgent3DChoices = () =>
        {
            foreach ((Button button, string value, Func<bool> selected) in options)
            {
                button.BackgroundColor = selected()
                    ? Color.FromArgb(232, 221, 255, 255)
                    : Color.FromArgb(248, 248, 248, 255);
            }
            // Submit is enabled only for a complete selection while no agent request is running.
            submit.Enabled = selection.IsComplete && _agentCancellation is null;
            // A price shows only when the selection is complete and RequestPrice is non-null;
            // otherwise the label asks the user to choose every setting.
            price.Text = selection.IsComplete && selection.RequestPrice is { } requestPrice
                ? PluginLocalization.Translate("Estimated cost") + $": {requestPrice}"
                : PluginLocalization.Translate("Please choose every setting");
        };
        _refreshAgent3DChoices();

        var card = new RoundedSurface(Colors.White, 12f, new Padding(14), Color.FromArgb(225, 225, 225, 255))
        {
            Content = content
        };

        _chatMessages.Items.Add(new TableLayout
        {
            Rows =
            {
                new TableRow(card, new TableCell { ScaleWidth = true })
            }
        });

        _agentConversationHost.Content = _chatScroll;
        _chatScroll.Visible = true;
        Application.Instance.AsyncInvoke(() =>
            _chatScroll.ScrollPosition = new Point(0, int.MaxValue));
    }

    /// <summary>
    /// Clears the field before cancelling, so code comparing references against
    /// _agentHistoryListCancellation treats the old request as superseded. Disposal is left to the
    /// using in the method that created the source.
    /// </summary>
    private void CancelAgentHistoryList()
    {
        CancellationTokenSource? cancellation = _agentHistoryListCancellation;
        _agentHistoryListCancellation = null;
        cancellation?.Cancel();
    }

    /// <summary>
    /// Fetches the signed-in user's sessions and rebuilds the picker. Each call cancels the
    /// previous list request. Results are applied only if the history revision, the token reference
    /// and the current source are all unchanged after the await, so a late response cannot
    /// overwrite a newer one. Passing reportStatus as false leaves the status label alone.
    /// </summary>
    private async Task RefreshAgentSessionsAsync(
        CancellationToken cancellationToken = default,
        bool reportStatus = true)
    {
        if (!_testSession.IsAuthenticated || string.IsNullOrWhiteSpace(_testSession.Token))
        {
            if (reportStatus)
                _agentStatusLabel.Text = "Sign in to view conversation history";
            return;
        }

        CancelAgentHistoryList();
        // The linked source is cancelled either by the caller's token or by a later call to
        // CancelAgentHistoryList.
        using var request = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _agentHistoryListCancellation = request;
        string token = _testSession.Token;
        int revision = _agentHistoryNavigation.Revision;
        try
        {
            _agentRefreshSessionsButton.Enabled = false;
            IReadOnlyList<RhinoAgentSession> sessions =
                await _rhinoAgentClient.ListSessionsAsync(token, request.Token);
            // The token is compared by reference, so any newly assigned token string counts as a
            // change, even if its text is equal.
            if (_agentHistoryNavigation.Revision != revision
                || !ReferenceEquals(_testSession.Token, token)
                || !ReferenceEquals(_agentHistoryListCancellation, request))
            {
                return;
            }

            string? currentId = _agentHistoryNavigation.SessionId;
            // LoadSelectedAgentSessionAsync returns early while this flag is set, so selection
            // changes made during the rebuild do not start a restore.
            _updatingAgentSessionPicker = true;
            try
            {
                _availableAgentSessions.Clear();
                _availableAgentSessions.AddRange(sessions);
                _agentSessionPicker.Items.Clear();
                // Item 0 is a placeholder, so a picker index is always the session index plus one.
                _agentSessionPicker.Items.Add(new ListItem
                {
                    Text = PluginLocalization.Translate("Conversation history")
                });
                foreach (RhinoAgentSession session in sessions)
                {
                    DateTimeOffset updated = session.UpdatedAt ?? session.CreatedAt;
                    _agentSessionPicker.Items.Add(new ListItem
                    {
                        Key = session.Id,
                        Text = $"{session.Title} · {updated.ToLocalTime():MM-dd HH:mm}"
                    });
                }

                // Keeps the current session selected after the rebuild. A session at list index 2
                // becomes picker index 3. If the current id is not found, including when there is
                // no current session, the placeholder is selected.
                int selectedSessionIndex =
                    _availableAgentSessions.FindIndex(item => item.Id == currentId);
                _agentSessionPicker.SelectedIndex =
                    selectedSessionIndex < 0 ? 0 : selectedSessionIndex + 1;
            }
            finally
            {
                _updatingAgentSessionPicker = false;
            }

            if (reportStatus
                && _agentHistoryNavigation.Revision == revision
                && ReferenceEquals(_testSession.Token, token))
            {
                _agentStatusLabel.Text = sessions.Count == 0
                    ? "No previous conversations"
                    : $"Conversations · {sessions.Count}";
            }
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
            // Cancellation caused by a newer refresh is swallowed, but it is rethrown when the
            // caller's own token was cancelled.
            if (cancellationToken.IsCancellationRequested)
                throw;
        }
        catch (Exception ex)
        {
            // Errors from a stale request are dropped; only the current request logs to the Rhino
            // command line and reports in the status label.
            if (_agentHistoryNavigation.Revision != revision
                || !ReferenceEquals(_testSession.Token, token)
                || !ReferenceEquals(_agentHistoryListCancellation, request))
            {
                return;
            }

            RhinoApp.WriteLine($"DaldaRen session refresh failed: {ex}");
            if (reportStatus
                && _agentHistoryNavigation.Revision == revision
                && ReferenceEquals(_testSession.Token, token))
            {
                _agentStatusLabel.Text = "Unable to load history: " + ex.Message;
            }
        }
        finally
        {
            // Only the request that still owns the field clears it and re-enables the refresh
            // button; a superseded request leaves both to the newer one.
            if (ReferenceEquals(_agentHistoryListCancellation, request))
            {
                _agentHistoryListCancellation = null;
                _agentRefreshSessionsButton.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Restores the session chosen in the picker. It does nothing while the picker is being
    /// rebuilt, while an agent request runs, or when signed out. SelectHistory issues a restore
    /// request; a null request ends the call. After every await, IsCurrent stops the replay once
    /// another navigation has taken over, and only the current request is completed.
    /// </summary>
    private async Task LoadSelectedAgentSessionAsync()
    {
        if (_updatingAgentSessionPicker || _agentCancellation is not null
            || !_testSession.IsAuthenticated || string.IsNullOrWhiteSpace(_testSession.Token))
            return;

        int selectedIndex = _agentSessionPicker.SelectedIndex;
        if (selectedIndex < 0 || selectedIndex >= _agentSessionPicker.Items.Count)
            return;

        string selectedId = _agentSessionPicker.Items[selectedIndex].Key;
        RhinoAgentSession? selected =
            _availableAgentSessions.FirstOrDefault(session => session.Id == selectedId);
        // A picker item whose key matches no loaded session stops here.
        if (selected is null)
            return;

        ConversationHistoryNavigation.RestoreRequest? request =
            _agentHistoryNavigation.SelectHistory(selected.Id);
        if (request is null)
            return;

        string token = _testSession.Token;
        // The chat is cleared and the session reset before downloading, and UpdateAgentActionState
        // is called so the window reflects that no session is active during the load.
        ClearAgentConversation();
        _agentSession = null;
        UpdateAgentActionState();
        try
        {
            _agentStatusLabel.Text = "Loading conversation…";
            IReadOnlyList<RhinoAgentMessage> messages = await _rhinoAgentClient.GetMessagesAsync(
                token,
                selected.Id,
                request.CancellationToken);
            if (!_agentHistoryNavigation.IsCurrent(request))
                return;

            _agentSession = selected;
            // Keeps at most the last eight image artifacts across all assistant messages, in
            // message order. Only these get an image bubble, and the last one becomes the active
            // result. With eleven images, the first three are skipped.
            RhinoAgentArtifact[] recentImages = messages
                .Where(message => message.Role.Equals("assistant", StringComparison.OrdinalIgnoreCase))
                .SelectMany(message => message.Artifacts ?? Array.Empty<RhinoAgentArtifact>())
                .Where(artifact => artifact.Kind.Equals("image", StringComparison.OrdinalIgnoreCase))
                .TakeLast(8)
                .ToArray();
            HashSet<RhinoAgentArtifact> recentImageSet = recentImages.ToHashSet();
            RhinoAgentArtifact? latestImage = recentImages.LastOrDefault();

            foreach (RhinoAgentMessage message in messages)
            {
                if (!_agentHistoryNavigation.IsCurrent(request))
                    return;
                bool fromUser = message.Role.Equals("user", StringComparison.OrdinalIgnoreCase);
                AddChatMessage(message.Text, fromUser);
                if (!fromUser && message.Artifacts is not null)
                {
                    foreach (RhinoAgentArtifact artifact in message.Artifacts.Where(item =>
                        item.Kind.Equals("image", StringComparison.OrdinalIgnoreCase)
                        && recentImageSet.Contains(item)))
                    {
                        // Images are awaited one at a time, so each bubble lands right after its
                        // message and in order.
                        await AddHistoricalAgentImageAsync(
                            artifact,
                            makeActiveResult: artifact == latestImage,
                            request);
                        if (!_agentHistoryNavigation.IsCurrent(request))
                            return;
                    }
                }

                _agentTranscript.Text +=
                    (fromUser ? "You" : "DaldaRen") + "\n" + message.Text + "\n\n";
            }

            // Only the final assistant message decides whether a choice card appears again; the 3D
            // settings check takes precedence over the image model check.
            RhinoAgentMessage? lastAssistant = messages.LastOrDefault(message =>
                message.Role.Equals("assistant", StringComparison.OrdinalIgnoreCase));
            if (lastAssistant is not null && LooksLike3DSettingsQuestion(lastAssistant.Text))
                AddAgent3DSettingsChoices();
            else if (lastAssistant is not null && LooksLikeImageModelQuestion(lastAssistant.Text))
                AddAgentImageModelChoices();

            _agentStatusLabel.Text = messages.Count == 0
                ? "Empty conversation · Ready"
                : $"Restored {messages.Count} messages · Ready";
        }
        catch (OperationCanceledException) when (request.CancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Failures of a stale restore end quietly. A current one is logged and replaced with a
            // new empty session, so the chat is not left half restored.
            if (!_agentHistoryNavigation.IsCurrent(request))
                return;

            RhinoApp.WriteLine($"DaldaRen session restore failed: {ex}");
            StartNewAgentSession();
            _agentStatusLabel.Text = "Unable to restore conversation: " + ex.Message;
        }
        finally
        {
            // Only the current request is completed, which is followed by refreshing the action
            // state.
            if (_agentHistoryNavigation.IsCurrent(request))
            {
                _agentHistoryNavigation.Complete(request);
                UpdateAgentActionState();
            }
        }
    }

    /// <summary>
    /// Restores one historical image. The preview URL is preferred for the chat bubble. When the
    /// image is the active result and the full URL differs, the full file is also downloaded for
    /// the result panel; if both URLs are the same, one download serves both.
    /// </summary>
    private async Task AddHistoricalAgentImageAsync(
        RhinoAgentArtifact artifact,
        bool makeActiveResult,
        ConversationHistoryNavigation.RestoreRequest request)
    {
        try
        {
            string imageUrl = string.IsNullOrWhiteSpace(artifact.PreviewUrl)
                ? artifact.Url
                : artifact.PreviewUrl;
            byte[] bytes = await _rhinoAgentClient.DownloadAsync(imageUrl, request.CancellationToken);
            if (!_agentHistoryNavigation.IsCurrent(request))
                return;
            byte[] activeBytes = bytes;
            if (makeActiveResult && !imageUrl.Equals(artifact.Url, StringComparison.Ordinal))
                activeBytes = await _rhinoAgentClient.DownloadAsync(artifact.Url, request.CancellationToken);
            if (!_agentHistoryNavigation.IsCurrent(request))
                return;
            // The bubble decodes the preview bytes, and the result panel decodes the full bytes
            // separately.
            var bitmap = new Bitmap(new MemoryStream(bytes));
            var preview = new ScaledImageView { Image = bitmap, Width = 230, Height = 145 };
            var bubble = new RoundedSurface(
                Color.FromArgb(255, 255, 255, 225),
                18f,
                new Padding(8))
            {
                Content = preview
            };

            _chatMessages.Items.Add(new TableLayout
            {
                Rows =
                {
                    new TableRow(bubble, new TableCell { ScaleWidth = true })
                }
            });
            _agentConversationHost.Content = _chatScroll;
            _chatScroll.Visible = true;

            // Only the active result updates the stored image bytes, file name and artifact and
            // shows the result panel.
            if (makeActiveResult)
            {
                _agentImageBytes = activeBytes;
                _agentImageFileName = artifact.FileName;
                _agentImageArtifact = artifact;
                _agentPreview.Image = new Bitmap(new MemoryStream(activeBytes));
                _agentArtifactLabel.Text = artifact.FileName;
                _agentResultPanel.Visible = true;
            }
        }
        catch (OperationCanceledException) when (request.CancellationToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // A stale request fails quietly. A current one logs only the message and adds a system
            // line in place of the image, and the caller's replay continues.
            if (!_agentHistoryNavigation.IsCurrent(request))
                return;
            RhinoApp.WriteLine($"DaldaRen historical image restore failed: {ex.Message}");
            AddSystemChatMessage("The generated image preview is no longer available.");
        }
    }
}
