/*
 * Event handlers and card builders for the agent chat panel. Prompt, suggestion and 3D-settings
 * controls all end in SendAgentMessageAsync. The 3D settings card and its buttons check shared
 * window state before acting: no active run (_agentCancellation null), no history restore in
 * progress, a signed-in session, and an unchanged history revision. Import destination buttons
 * become an awaitable choice. AgentContinuationStream adds streamed text to the transcript and
 * keeps the first pending Rhino action it sees.
 */
using Eto.Drawing;
using Eto.Forms;
using DaldaRen.RhinoAgent.Cloud;
using DaldaRen.RhinoAgent.Core;
using DaldaRen.RhinoAgent.Localization;
using System.Threading;
namespace DaldaRen.RhinoAgent;

internal sealed partial class AgentWindow : Form
{
    /// <summary>
    /// Async void event handler that passes ImportAgentModelAsync to RunAgentPlacementAsync as the
    /// work to run.
    /// </summary>
    private async void ImportAgentModelFromButton(object? sender, EventArgs e)
    {
        await RunAgentPlacementAsync(ImportAgentModelAsync);
    }

    private async void AgentPromptKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Keys.Enter)
        {
            return;
        }

        // Enter is marked handled even when sending is not possible, so the press is consumed
        // either way.
        e.Handled = true;
        // The send button's Enabled state is the only gate, so Enter cannot start a send while the
        // button is disabled.
        if (_agentSendButton.Enabled)
        {
            await SendAgentMessageAsync();
        }
    }

    private async void AgentProviderChanged(object? sender, EventArgs e)
    {
        await RefreshAgentSessionsAsync(default, true);
    }

    private EventHandler<EventArgs> CreateAgentSuggestionHandler(string text)
    {
        return async (_, _) =>
        {
            // The prompt is filled before the sign-in check, so a signed-out user still sees the
            // suggestion text in the box.
            _agentPrompt.Text = text;
            if (!_testSession.IsAuthenticated)
            {
                _agentStatusLabel.Text = "Sign in on Me to use DaldaRen Agent";
                return;
            }

            await SendAgentMessageAsync();
        };
    }

    private void AttachHi3DPriceUpdates(DropDown quality, DropDown type, CheckBox fastMode, Label priceLabel, decimal referenceImageCoins)
    {
        // Local function that captures the four controls and the reference-image coins, so every
        // trigger recomputes with the same inputs.
        void UpdatePrice() => UpdateHi3DPrice(quality, type, fastMode, priceLabel, referenceImageCoins);

        // Computed once now so the label has a price before any selection changes.
        UpdatePrice();
        quality.SelectedValueChanged += (_, _) => UpdatePrice();
        type.SelectedValueChanged += (_, _) => UpdatePrice();
        fastMode.CheckedChanged += (_, _) => UpdatePrice();
    }

    private static void FitContentWidth(Scrollable scroll, Panel contentPanel)
    {
        scroll.SizeChanged += (_, _) => SetScrollableContentWidth(scroll, contentPanel);
        // Shown covers the first display, and SizeChanged covers later resizes.
        scroll.Shown += (_, _) => SetScrollableContentWidth(scroll, contentPanel);
    }

    private static void SetScrollableContentWidth(Scrollable scroll, Panel contentPanel)
    {
        var width = scroll.ClientSize.Width;
        // A width of 0 is skipped. An unchanged width is not set again.
        if (width > 0 && contentPanel.Width != width)
        {
            contentPanel.Width = width;
        }
    }

    private async Task<ImportDestination> WaitForImportDestinationAsync(Button currentDocumentButton, Button newDocumentButton, Button cancelButton, CancellationToken cancellationToken)
    {
        var completion = new TaskCompletionSource<ImportDestination>();
        var buttons = new[] { currentDocumentButton, newDocumentButton, cancelButton };

        void Choose(ImportDestination destination)
        {
            // TrySetResult fails once a choice or cancellation has already completed the task, so
            // later clicks change nothing.
            if (!completion.TrySetResult(destination))
            {
                return;
            }

            foreach (var button in buttons)
            {
                button.Enabled = false;
            }
        }

        currentDocumentButton.Click += (_, _) => Choose(ImportDestination.CurrentDocument);
        newDocumentButton.Click += (_, _) => Choose(ImportDestination.NewDocument);
        cancelButton.Click += (_, _) => Choose(ImportDestination.Cancel);
        // Queued with AsyncInvoke so the scroll runs later on the UI thread. int.MaxValue asks for
        // the bottom of the chat.
        Application.Instance.AsyncInvoke(() => _chatScroll.ScrollPosition = new Point(0, int.MaxValue));

        // Cancellation moves the task to the canceled state, so the await throws. The registration
        // is disposed when the method returns.
        using var registration = cancellationToken.Register(() => completion.TrySetCanceled(cancellationToken));
        return await completion.Task;
    }

    private Control CreateAgent3DSettingsCard(Agent3DSettingsSelection selection)
    {
        // Revision snapshot. If history moves on, the card compares unequal and all its buttons
        // stop responding.
        var revision = _agentHistoryNavigation.Revision;
        var options = new List<(Button Button, string Label, Func<bool> Selected)>();
        var submit = new Button { Height = 36 };
        var price = new Label();

        void RefreshOptions()
        {
            foreach (var (button, label, selected) in options)
            {
                button.Text = PluginLocalization.Translate(label);
                // selected() is read when styling runs, so the highlight follows the current
                // selection after each choice.
                button.BackgroundColor = selected() ? Color.FromArgb(55, 55, 55, 255) : Color.FromArgb(248, 248, 248, 255);
                button.TextColor = selected() ? Colors.White : Color.FromArgb(48, 48, 48, 255);
            }

            submit.Text = PluginLocalization.Translate("Generate 3D");
            submit.Enabled = selection.IsComplete && _agentCancellation == null && !_agentHistoryNavigation.IsRestoring && _testSession.IsAuthenticated && revision == _agentHistoryNavigation.Revision;
            // Both the image and text estimates are shown. The 0.# format prints 12.5 as "12.5"
            // and 12.0 as "12".
            price.Text = selection.IsComplete
                ? $"{PluginLocalization.Translate("Estimated cost")} · {PluginLocalization.Translate("Image to 3D")} {selection.Estimate(false).TotalCoins:0.#} / {PluginLocalization.Translate("Text to 3D")} {selection.Estimate(true).TotalCoins:0.#} {PluginLocalization.Translate("coins")}"
                : PluginLocalization.Translate("Estimated cost · Calculated by DaldaRen when submitted");
        }

        Button Option(string label, Action choose, Func<bool> selected)
        {
            var button = new Button { Height = 36 };
            button.Click += (_, _) =>
            {
                // The same guards as submit. Clicks on a stale or busy card leave the selection
                // unchanged.
                if (_agentCancellation != null || _agentHistoryNavigation.IsRestoring || !_testSession.IsAuthenticated || revision != _agentHistoryNavigation.Revision)
                {
                    return;
                }

                choose();
                RefreshOptions();
            };
            options.Add((button, label, selected));
            // Each option button is also added to the window-level _agent3DChoiceButtons list.
            _agent3DChoiceButtons.Add(button);
            return button;
        }

        // Each pair sets one field of the selection, so choosing one button clears the other's
        // highlight on refresh.
        var qualityButton = Option("Quality", () => selection.SelectQuality("Quality"), () => selection.Quality == "Quality");
        var masterButton = Option("Master", () => selection.SelectQuality("Master"), () => selection.Quality == "Master");
        var texturedButton = Option("Textured", () => selection.SelectResultType("Textured"), () => selection.ResultType == "Textured");
        var clayButton = Option("Clay", () => selection.SelectResultType("Clay"), () => selection.ResultType == "Clay");
        var fastOffButton = Option("Off", () => selection.SelectFastMode(false), () => selection.FastMode == false);
        var fastOnButton = Option("On", () => selection.SelectFastMode(true), () => selection.FastMode == true);

        submit.Click += async (_, _) =>
        {
            // Conditions are checked again at click time because the Enabled state is only
            // refreshed when an option is clicked.
            if (!selection.IsComplete || _agentCancellation != null || _agentHistoryNavigation.IsRestoring || !_testSession.IsAuthenticated || revision != _agentHistoryNavigation.Revision)
            {
                return;
            }

            // The choices are sent as an ordinary prompt built from translated labels.
            _agentPrompt.Text = $"{PluginLocalization.Translate("Generate 3D")} · {PluginLocalization.Translate(selection.Quality)} · {PluginLocalization.Translate(selection.ResultType)} · {PluginLocalization.Translate("Fast Mode")} {PluginLocalization.Translate(selection.FastMode == true ? "On" : "Off")}";
            await SendAgentMessageAsync();
        };

        RefreshOptions();
        Application.Instance.AsyncInvoke(() => _chatScroll.ScrollPosition = new Point(0, int.MaxValue));

        return new TableLayout
        {
            Spacing = new Size(6, 6),
            Rows =
            {
                new TableRow(qualityButton, masterButton),
                new TableRow(texturedButton, clayButton),
                new TableRow(new Label { Text = PluginLocalization.Translate("Fast Mode") }),
                new TableRow(fastOffButton, fastOnButton),
                new TableRow(price),
                new TableRow(submit)
            }
        };
    }

    /// <summary>
    /// Collects one streamed continuation reply. It adds text deltas to a single new chat message
    /// and records the first pending action.
    /// </summary>
    private sealed class AgentContinuationStream
    {
        private readonly AgentWindow _window;
        private readonly CancellationToken _cancellationToken;
        private Label? _continuationMessage;
        private string _continuationText = string.Empty;

        public AgentContinuationStream(AgentWindow window, CancellationToken cancellationToken)
        {
            _window = window;
            _cancellationToken = cancellationToken;
        }

        public RhinoPendingAction? NextAction { get; private set; }

        public string Text => _continuationText;

        public void Handle(AgentStreamEvent streamEvent)
        {
            // Invoke runs AppendText on the UI thread before Handle continues.
            if (streamEvent.Type == "text-delta" && !string.IsNullOrEmpty(streamEvent.Text))
            {
                Application.Instance.Invoke(() => AppendText(streamEvent));
            }
            else if (streamEvent.Type == "error")
            {
                // An error event throws here, with the payload's "message" if present, or else a
                // fixed fallback text. No action is captured from that event.
                throw new InvalidOperationException(streamEvent.Payload.TryGetProperty("message", out var message) ? message.GetString() : "Agent could not continue after the Rhino action.");
            }

            // Only the first pending action is kept. Later events cannot replace it.
            if (NextAction is null)
            {
                NextAction = RhinoAgentClient.PendingActionFrom(streamEvent);
            }
        }

        private void AppendText(AgentStreamEvent streamEvent)
        {
            // Once cancellation is requested, further deltas are dropped, including the first one,
            // so no message is created.
            if (_cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // The first delta adds a blank line to the transcript and opens an empty system
            // message that later deltas fill.
            if (_continuationMessage is null)
            {
                _window._agentTranscript.Text += "\n\n";
                _continuationMessage = _window.AddSystemChatMessage(string.Empty);
            }

            _window._agentTranscript.Text += streamEvent.Text;
            _continuationText += streamEvent.Text;
            // The transcript gets raw text, while the chat message is reformatted from the whole
            // accumulated text on every delta.
            _continuationMessage.Text = FormatAgentChatText(_continuationText);
            // Makes this message the window's active agent message.
            _window._activeAgentMessage = _continuationMessage;
        }
    }
}
