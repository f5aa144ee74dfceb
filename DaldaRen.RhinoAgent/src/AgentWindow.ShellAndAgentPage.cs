/*
 * Builds the plugin window's shell: a welcome screen, a home grid of cards, a bottom navigation
 * bar, a tab-style button strip and the chat page for the agent. Cards, bottom-bar taps and strip
 * buttons all work by swapping the Content of one shared page-host Panel. Most of them pick the
 * new page by a hard-coded index into the pages list passed in, so those indices must match that
 * list's order. The chat page is built once and cached in _agentPage. Its event handlers are
 * attached only during that first build, and later calls return the same control.
 */
using Eto.Forms;
using Eto.Drawing;
using DaldaRen.RhinoAgent.Cloud;
using DaldaRen.RhinoAgent.Core;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace DaldaRen.RhinoAgent;

internal sealed partial class AgentWindow : Form
{
    /// <summary>
    /// Builds the entry screen. The caller's enter callback runs when the button is clicked, and
    /// this page keeps no other state.
    /// </summary>
    private Control CreateWelcomePage(Action enter)
    {
        var enterButton = new Button { Text = Localization.PluginLocalization.Translate("Enter workspace  →"), Height = 44, Width = 220 };
        // Runs before the shared _welcomeEnvironmentLabel is placed in the layout below, so
        // whatever it sets is there when the page first appears.
        RefreshEnvironmentLabels();
        StylePrimary(enterButton);
        enterButton.Click += (_, _) => enter();
        var centerLogo = new ImageView { Image = DaldaRenBrandLogo.Create(), Width = 268, Height = 151 };
        var surface = new GradientSurface { Padding = new Padding(38) };
        var content = new TableLayout { Spacing = new Size(0, 16) };
        // An empty row that takes spare height. It is paired with the one at the bottom, so the
        // rows in between stay vertically centred as the window resizes.
        content.Rows.Add(new TableRow { ScaleHeight = true });
        content.Rows.Add(FullWidth(new StackLayout
        {
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Items = { centerLogo }
        }));
        content.Rows.Add(FullWidth(new Label { Text = Localization.PluginLocalization.Translate("Welcome to DaldaRen for Rhino"), TextAlignment = TextAlignment.Center, Font = new Font(SystemFont.Bold, 19), TextColor = InkColor }));
        content.Rows.Add(FullWidth(new Label { Text = Localization.PluginLocalization.Translate("Turn Rhino views and ideas into rendered images and 3D assets."), TextAlignment = TextAlignment.Center, Wrap = WrapMode.Word, TextColor = MutedColor }));
        content.Rows.Add(FullWidth(new StackLayout { HorizontalContentAlignment = HorizontalAlignment.Center, Items = { enterButton } }));
        content.Rows.Add(FullWidth(_welcomeEnvironmentLabel));
        content.Rows.Add(new TableRow { ScaleHeight = true });
        surface.Content = content;
        return surface;
    }

    /// <summary>
    /// Lays out a title block, then labelled sections of two-column card rows. Each card holds an
    /// index into pages; for example, "Text to Image" opens pages[4] and "Assets" opens pages[9].
    /// That means pages needs at least ten entries, or clicking the card for a missing index
    /// throws.
    /// </summary>
    private Control CreateHomePage(Panel pageHost, IReadOnlyList<Control> pages)
    {
        var items = new TableLayout { Spacing = new Size(0, 5) };
        items.Rows.Add(FullWidth(new Label { Text = "DaldaRen", TextAlignment = TextAlignment.Center, Font = new Font(SystemFont.Bold, 24), TextColor = InkColor }));
        items.Rows.Add(FullWidth(new Label { Text = "Create with AI, directly inside Rhino", TextAlignment = TextAlignment.Center, TextColor = MutedColor }));

        Label Section(string text) => new() { Text = text, Font = new Font(SystemFont.Bold, 12), TextColor = InkColor };
        // A card opens its page in the page host; the primary cards carry the accent button.
        Control HomeCard(string title, string subtitle, string glyph, int pageIndex, bool enabled, bool primary)
        {
            var open = new Button { Text = title, Enabled = enabled };
            if (primary) StylePrimary(open);
            else StyleSecondary(open);
            // The index is only used when the card is clicked, so a bad index shows up then, not
            // while the page is being built.
            open.Click += (_, _) => pageHost.Content = pages[pageIndex];
            return new RoundedSurface(SurfaceColor, 16, new Padding(12, 10))
            {
                Content = new TableLayout
                {
                    Spacing = new Size(0, 6),
                    Rows =
                    {
                        FullWidth(new Label { Text = glyph, Tag = "no-localize", Font = new Font(SystemFont.Bold, 16), TextColor = AccentColor }),
                        FullWidth(new Label { Text = subtitle, TextColor = MutedColor }),
                        FullWidth(open)
                    }
                }
            };
        }
        // Horizontal spacing separates the two card columns; vertical spacing separates the rows.
        var content = new TableLayout { Spacing = new Size(12, 9) };
        content.Rows.Add(FullWidth(items));
        content.Rows.Add(FullWidth(Section("Create images")));
        content.Rows.Add(new TableRow(
            new TableCell(HomeCard("Sketch Rendering", "Rhino view to render", "✦", 0, true, true), true),
            new TableCell(HomeCard("Text to Image", "Ideas to visuals", "Aa", 4, true, true), true)));
        content.Rows.Add(new TableRow(
            new TableCell(HomeCard("Region Rendering", "Refine one area", "◫", 5, true, false), true),
            new TableCell(HomeCard("Image Upscaler", "Enhance an image", "↑", 6, true, false), true)));
        content.Rows.Add(FullWidth(Section("Create 3D")));
        content.Rows.Add(new TableRow(
            new TableCell(HomeCard("Image to 3D", "Reference to model", "◇", 1, true, true), true),
            new TableCell(HomeCard("Text to 3D", "Prompt to model", "3D", 8, true, true), true)));
        content.Rows.Add(new TableRow(
            new TableCell(HomeCard("Import 3D Model", "GLB or OBJ", "＋", 2, true, false), true),
            new TableCell(HomeCard("PBR Material", "Apply texture maps", "◇", 7, true, false), true)));
        content.Rows.Add(FullWidth(Section("Your workspace")));
        // The Assets card sits beside an empty scaling cell, so it keeps the same half width as
        // the paired cards above.
        content.Rows.Add(new TableRow(
            new TableCell(HomeCard("Assets", "Your DaldaRen library", "▦", 9, true, false), true),
            new TableCell { ScaleWidth = true }));
        var surface = new GradientSurface();
        // Width is expanded so the cards fill the pane. Height is not expanded, so the card grid
        // keeps its natural height and scrolls when it is taller than the view.
        surface.Content = new Scrollable
        {
            Border = BorderType.None,
            ExpandContentWidth = true,
            ExpandContentHeight = false,
            Content = new Panel
            {
                BackgroundColor = Color.FromArgb(255, 255, 255, 0),
                Padding = new Padding(16, 12, 16, 18),
                Content = content
            }
        };
        return surface;
    }

    private Control CreateBottomBar(Panel pageHost, Control homePage, IReadOnlyList<Control> pages)
    {
        // Maps bottom-bar tabs to pages: 0 is home, 1 is pages[9] (the same page as the Assets
        // card), 2 is the cached agent page, 3 is pages[1] and 4 is pages[3]. Any other index
        // falls back to home. Only the home tab resets the status text.
        var nav = new BottomNavigation(index =>
        {
            if (index == 0) _statusLabel.Text = "Ready";
            pageHost.Content = index switch
            {
                0 => homePage,
                1 => pages[9],
                2 => CreateAgentPage(),
                3 => pages[1],
                4 => pages[3],
                _ => homePage
            };
            // The refresh runs after the page is swapped in, so the page is already showing while
            // its data loads in the background.
            if (index == 1) RefreshAssetsAsync();
            else if (index == 4) RefreshMePageAsync();
            else if (index == 2) PrepareAgentPage();
        });

        // The status label is stacked directly above the navigation bar in a transparent panel, so
        // both sit on the window background.
        return new Panel
        {
            BackgroundColor = Color.FromArgb(255, 255, 255, 0),
            Padding = Padding.Empty,
            Content = new TableLayout
            {
                Spacing = Size.Empty,
                Rows =
                {
                    FullWidth(new Panel { Padding = new Padding(16, 0, 16, 2), BackgroundColor = Color.FromArgb(255, 255, 255, 0), Content = _statusLabel }),
                    FullWidth(nav)
                }
            }
        };
    }

    /// <summary>
    /// Takes a TabPage's content and clears the page's own reference to it. An Eto control can have
    /// only one parent, so this lets the control be hosted elsewhere. A page with no content throws
    /// InvalidOperationException, naming the page's text.
    /// </summary>
    private static Control DetachPageContent(TabPage page)
    {
        var content = page.Content;
        if (content is null)
            throw new InvalidOperationException($"Page {page.Text} has no content.");
        page.Content = null;
        return content;
    }

    /// <summary>
    /// Returns the cached page after the first call. That early return matters: every handler below
    /// is added to shared fields, so building the page twice would attach each handler twice. With
    /// double handlers, one click on Send would send two messages.
    /// </summary>
    private Control CreateAgentPage()
    {
        if (_agentPage != null) return _agentPage;
        var attachButton = new IconActionButton("＋");
        attachButton.Click += async (_, _) => await CaptureAgentViewAsync();
        attachButton.ToolTip = "Attach the current Rhino view";
        StylePrimary(_agentPlaceButton);
        StyleSecondary(_agentSaveButton);
        StylePrimary(_agentImportModelButton);
        _agentSendButton.Click += (_, _) => _ = SendAgentMessageAsync();
        _agentCancelButton.Click += (_, _) => CancelAgentRequest();
        _agentPlaceButton.Click += (_, _) => _ = RunAgentPlacementAsync(PlaceAgentImageAsync);
        _agentSaveButton.Click += (_, _) => RunSafely(SaveAgentImage);
        _agentImportModelButton.Click += ImportAgentModelFromButton;
        _agentPrompt.TextChanged += (_, _) => UpdateAgentActionState();
        // Plain Enter sends the message. Marking the event Handled keeps the Enter key from
        // reaching the text box. Shift+Enter returns early and gets the text box's default
        // handling.
        _agentPrompt.KeyDown += (_, e) =>
        {
            if (e.Key != Keys.Enter || (e.Modifiers & Keys.Shift) == Keys.Shift)
                return;
            e.Handled = true;
            _ = SendAgentMessageAsync();
        };
        _agentNewSessionButton.Click += (_, _) => StartNewAgentSession();
        _agentRefreshSessionsButton.Click += async (_, _) => await RefreshAgentSessionsAsync();
        // Changing the picker's selection loads that session. The returned task is discarded, so
        // the UI thread does not wait for the load.
        _agentSessionPicker.SelectedIndexChanged += (_, _) => _ = LoadSelectedAgentSessionAsync();
        StyleSecondary(_agentNewSessionButton);
        StyleSecondary(_agentRefreshSessionsButton);
        StyleSecondary(_agentCancelButton);
        RefreshAgentImageModelOptions();
        var contentPanel = new Panel { BackgroundColor = Color.FromArgb(255, 255, 255, 0), Padding = new Padding(4, 8), Content = _chatMessages };
        // Neither direction is expanded, so the message list keeps its own measured size and the
        // scroll view can move past the viewport to reach new messages.
        _chatScroll.ExpandContentWidth = false;
        _chatScroll.ExpandContentHeight = false;
        _chatScroll.Content = contentPanel;
        // Scrolls to the newest message both when the view first loads and whenever its size
        // changes.
        _chatScroll.Load += (_, _) => ScrollChatToBottomSoon();
        _chatScroll.SizeChanged += (_, _) => ScrollChatToBottomSoon();
        // Chooses the view once, at build time: the scrolling chat when messages already exist,
        // otherwise the welcome panel with suggestion buttons.
        _chatScroll.Visible = _chatMessages.Items.Count > 0;
        _agentWelcomePanel = new Panel
        {
            BackgroundColor = Color.FromArgb(255, 255, 255, 0),
            Content = new TableLayout
            {
                Spacing = new Size(0, 10),
                Rows =
                {
                    new TableRow { ScaleHeight = true },
                    FullWidth(new AssistantOrb()),
                    FullWidth(new Label { Text = "Hi, can I help you?", TextAlignment = TextAlignment.Center, Font = new Font(SystemFont.Bold, 18), TextColor = InkColor }),
                    FullWidth(new Label { Text = "Create images and 3D models from your Rhino ideas", TextAlignment = TextAlignment.Center, TextColor = MutedColor }),
                    FullWidth(new TableLayout
                    {
                        Spacing = new Size(7, 7),
                        Rows =
                        {
                            new TableRow(
                                new TableCell(AgentSuggestion("Render this view"), true),
                                new TableCell(AgentSuggestion("Create an image"), true)),
                            new TableRow(
                                new TableCell(AgentSuggestion("Generate a 3D model"), true),
                                new TableCell(AgentSuggestion("Improve my design"), true))
                        }
                    }),
                    new TableRow { ScaleHeight = true }
                }
            }
        };
        _agentConversationHost.Content = _chatMessages.Items.Count > 0 ? _chatScroll : _agentWelcomePanel;
        // The result area holds the preview, the artifact label and the Place, Save and Import
        // buttons. A trailing scaling cell keeps those buttons packed to the left.
        _agentResultPanel.Content = new FrostedSurface(new Padding(12))
        {
            Content = new TableLayout
            {
                Spacing = new Size(0, 7),
                Rows =
                {
                    FullWidth(_agentPreview),
                    FullWidth(_agentArtifactLabel),
                    FullWidth(new TableLayout
                    {
                        Spacing = new Size(7, 0),
                        Rows =
                        {
                            new TableRow(_agentPlaceButton, _agentSaveButton, _agentImportModelButton, new TableCell { ScaleWidth = true })
                        }
                    })
                }
            }
        };
        _agentPage = CreatePage(new TableLayout
        {
            Spacing = new Size(0, 7),
            Rows =
            {
                FullWidth(new TableLayout
                {
                    Spacing = new Size(8, 0),
                    Rows =
                    {
                        new TableRow(
                            new Label { Text = "Chat", Font = new Font(SystemFont.Bold, 22), TextColor = InkColor },
                            new TableCell { ScaleWidth = true },
                            _agentRefreshSessionsButton,
                            _agentNewSessionButton)
                    }
                }),
                FullWidth(new TableLayout
                {
                    Rows = { new TableRow(new TableCell(_agentSessionPicker, true)) }
                }),
                FullWidth(new TableLayout
                {
                    Spacing = new Size(8, 0),
                    Rows =
                    {
                        new TableRow(
                            new Label { Text = "Image generation model", TextColor = MutedColor, VerticalAlignment = VerticalAlignment.Center },
                            new TableCell(_agentImageModel, true))
                    }
                }),
                ExpandBoth(_agentConversationHost),
                FullWidth(_agentResultPanel),
                FullWidth(_agentAttachmentLabel),
                FullWidth(new FrostedSurface(new Padding(9, 7))
                {
                    Content = new TableLayout
                    {
                        Spacing = new Size(7, 0),
                        Rows =
                        {
                            new TableRow(attachButton, new TableCell(_agentPrompt, true), _agentCancelButton, _agentSendButton)
                        }
                    }
                }),
                FullWidth(_agentStatusLabel)
            }
        });
        // Adds a placeholder entry only when the picker is empty, so any sessions already listed
        // are kept and the picker always shows a selection.
        if (_agentSessionPicker.Items.Count is 0)
        {
            _agentSessionPicker.Items.Add(new ListItem { Text = Localization.PluginLocalization.Translate("Conversation history") });
            _agentSessionPicker.SelectedIndex = 0;
        }
        return _agentPage;
    }

    /// <summary>
    /// Each suggestion button gets a click handler built from its own text by
    /// CreateAgentSuggestionHandler.
    /// </summary>
    private Control AgentSuggestion(string text)
    {
        var button = new Button { Text = text, Height = 36, BackgroundColor = SurfaceColor, TextColor = InkColor };
        button.Click += CreateAgentSuggestionHandler(text);
        return button;
    }

    /// <summary>
    /// When no request is in flight the cancellation source is null, and the null-conditional call
    /// makes this do nothing.
    /// </summary>
    private void CancelAgentRequest() => _agentCancellation?.Cancel();

    // Posted, so the scroll happens after layout has measured the newest message.
    private void ScrollChatToBottomSoon() =>
        Application.Instance.AsyncInvoke(() => _chatScroll.ScrollPosition = new Point(0, int.MaxValue));

    /// <summary>
    /// Runs each time the bottom bar switches to the chat tab. Signed-out users see a sign-in
    /// prompt, and the session list is not refreshed.
    /// </summary>
    private void PrepareAgentPage()
    {
        UpdateAgentActionState();
        if (!_testSession.IsAuthenticated)
        {
            _agentStatusLabel.Text = "Sign in on Me to use DaldaRen Agent";
            return;
        }
        // The status text is only replaced while no history is being restored and no request holds
        // a cancellation source, so progress text from those operations is not overwritten.
        if (!_agentHistoryNavigation.IsRestoring && _agentCancellation is null)
        {
            // With no session id this is a new conversation; otherwise a loaded session is shown.
            _agentStatusLabel.Text = _agentHistoryNavigation.SessionId is null
                ? "New conversation · Ready"
                : "Agent ready";
        }
        // Refreshes the session list in the background with a default token and the flag set to
        // false; the returned task is not awaited.
        _ = RefreshAgentSessionsAsync(default, false);
    }

    /// <summary>
    /// Makes one equal-width button per tab page. Clicking a button shows that page's content in
    /// the host and restyles every button, so only the clicked one has the accent colours. This
    /// method does not set the host's content, and an empty pages list throws at buttons[0].
    /// </summary>
    private Control CreateNavigation(IReadOnlyList<TabPage> pages, Panel pageHost)
    {
        var buttons = new List<Button>();
        for (var i = 0; i < pages.Count; i++)
        {
            // Each closure needs its own copy of the index. The for-loop variable i is shared
            // across iterations, so with three pages every button would otherwise see i == 3 and
            // index past the end.
            var pageIndex = i;
            var button = new Button { Text = pages[i].Text, Height = 34 };
            button.Click += (_, _) =>
            {
                pageHost.Content = pages[pageIndex].Content;
                // The handler reads the captured buttons list when clicked; by then the loop has
                // filled it, so the loop covers every button.
                for (var j = 0; j < buttons.Count; j++)
                {
                    buttons[j].BackgroundColor = j == pageIndex ? AccentColor : AccentSoftColor;
                    buttons[j].TextColor = j == pageIndex ? Colors.White : InkColor;
                }
            };
            buttons.Add(button);
        }
        // The first button starts highlighted and the rest start in the soft accent colour,
        // matching the styling a click would apply.
        buttons[0].BackgroundColor = AccentColor;
        buttons[0].TextColor = Colors.White;
        for (var i = 1; i < buttons.Count; i++)
        {
            buttons[i].BackgroundColor = AccentSoftColor;
            buttons[i].TextColor = InkColor;
        }
        var layout = new TableLayout
        {
            Spacing = new Size(7, 0),
            Rows =
            {
                new TableRow(buttons.Select(button => new TableCell(button, true)).ToArray())
            }
        };
        return new Panel { BackgroundColor = CanvasColor, Padding = new Padding(16, 4, 16, 8), Content = layout };
    }
}
