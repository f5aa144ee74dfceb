/*
 * Builds the plugin's main Eto window. The constructor creates every control used by the feature
 * pages, assembles the pages behind a home page inside a gradient shell, and first shows a welcome
 * page whose callback swaps the shell in. A half-second UI timer then polls the Rhino selection
 * and re-applies localization to whatever content is on screen. The Closed handler stops the
 * timer, cancels and disposes pending work, and releases preview images. A static _current field
 * lets ShowOrFocus reuse a visible window and CloseCurrent drop it. TargetDocument looks the Rhino
 * document up from a stored serial number rather than holding the document itself.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Net.Http.Headers;
using System.Text.Json;
using Eto.Forms;
using DaldaRen.RhinoAgent.Cloud;
using DaldaRen.RhinoAgent.Commands;
using DaldaRen.RhinoAgent.Core;
using DaldaRen.RhinoAgent.Localization;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input.Custom;
using Rhino.Runtime;
using Drawing = Eto.Drawing;
using Image = Eto.Drawing.Image;

namespace DaldaRen.RhinoAgent;

internal sealed partial class AgentWindow : Form
{
    /// <summary>
    /// Every control field is assigned before any Create*Page call runs below, so each page builder
    /// finds its controls already constructed. Most result, cancel, save, place and import buttons
    /// start with Enabled = false. The capture, choose, refresh, sign-in, generate-images and
    /// new-conversation buttons start enabled.
    /// </summary>
    private AgentWindow(RhinoDoc document)
    {
        _documentLabel = new Label { TextColor = InkColor };
        _statusLabel = new Label { TextColor = MutedColor };
        _renderInputLabel = new Label { Text = "No view captured", TextColor = MutedColor };
        _imageInputLabel = new Label { Text = "No source image selected", TextColor = MutedColor };
        _selectionText = new TextArea { ReadOnly = true, Height = 280 };
        _renderPrompt = new TextArea { Height = 72, Wrap = true };
        _renderVersion = new DropDown();
        _textTo3DPrompt = new TextArea { Height = 86, Wrap = true };
        _emailInput = new TextBox { PlaceholderText = "DaldaRen account email" };
        _passwordInput = new PasswordBox();
        _accountStatusLabel = new Label { Text = "Not signed in", TextColor = MutedColor, Wrap = WrapMode.Word };
        // Sign-in is the one button given the accent background with white text, making it the
        // primary action of the account form.
        _signInButton = new Button
        {
            Text = "Sign in",
            BackgroundColor = AccentColor,
            TextColor = Drawing.Colors.White
        };
        // Starts hidden because the window opens signed out, matching the "Not signed in" account
        // label above.
        _signOutButton = new Button { Text = "Sign out", Visible = false };
        _signInForm = new Panel();
        // Carries the "no-localize" tag, as do the name and email labels below. The texts of those
        // two are passed through PluginLocalization.Translate here when they are created.
        _meAvatarLabel = new Label
        {
            Text = "P",
            Tag = "no-localize",
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Font = new Drawing.Font(Drawing.SystemFont.Bold, 18),
            TextColor = AccentColor
        };
        _meNameLabel = new Label
        {
            Text = PluginLocalization.Translate("Guest"),
            Tag = "no-localize",
            Font = new Drawing.Font(Drawing.SystemFont.Bold, 20),
            TextColor = InkColor
        };
        _meEmailLabel = new Label
        {
            Text = PluginLocalization.Translate("Sign in to access DaldaRen"),
            Tag = "no-localize",
            TextColor = MutedColor,
            Wrap = WrapMode.Word
        };
        // The "—" placeholders stand for plan and credit values that are not known yet when the
        // window opens signed out.
        _mePlanLabel = new Label { Text = "Plan · —", TextColor = InkColor };
        _meCreditsLabel = new Label { Text = "Credits · —", TextColor = InkColor };
        _meAgentLabel = new Label
        {
            Text = "Agent service · Not checked",
            TextColor = MutedColor,
            Wrap = WrapMode.Word
        };
        _meEnvironmentLabel = new Label
        {
            TextColor = MutedColor,
            Wrap = WrapMode.Word
        };
        _welcomeEnvironmentLabel = new Label
        {
            TextColor = MutedColor,
            Wrap = WrapMode.Word,
            TextAlignment = TextAlignment.Center
        };
        // The version text is a fixed literal in this constructor, not read from the assembly.
        _meVersionLabel = new Label
        {
            Text = "Plugin · 0.20.33",
            TextColor = MutedColor,
            Wrap = WrapMode.Word
        };
        _meRefreshButton = new Button { Text = "Refresh status" };
        _languagePicker = new DropDown();
        _regionEditor = new RegionSelectionView { Height = 300 };
        _regionPrompt = new TextArea { Height = 70, Wrap = true };
        _regionStatus = new Label
        {
            Text = "Capture the current view, then drag over the area to replace.",
            TextColor = MutedColor
        };
        _regionCaptureButton = new Button { Text = "Capture current view" };
        _regionGenerateButton = new Button { Text = "Render selected region", Enabled = false };
        _regionCancelButton = new Button { Text = "Cancel", Enabled = false };
        _regionSaveButton = new Button { Text = "Save result", Enabled = false };
        _regionPlaceButton = new Button { Text = "Place in Rhino", Enabled = false };
        _agentTranscript = new TextArea { ReadOnly = true, Wrap = true };
        _agentPrompt = new TextBox { PlaceholderText = "Write here…", Height = 38 };
        _agentStatusLabel = new Label { Text = "Sign in to use DaldaRen Agent", TextColor = MutedColor };
        _agentArtifactLabel = new Label { Text = "No generated result", TextColor = MutedColor };
        _chatMessages = new StackLayout { Spacing = 10 };
        _chatScroll = new Scrollable { Border = BorderType.None };
        // Eto's FromArgb takes red, green, blue, then alpha, so an alpha of 0 makes this panel
        // fully transparent and lets its parent's background show through.
        _agentConversationHost = new Panel { BackgroundColor = Drawing.Color.FromArgb(255, 255, 255, 0) };
        // These collection expressions start the label and choice-button lists empty; they fill
        // only as chat content is added.
        _chatMessageLabels = [];
        _agentModelChoiceButtons = [];
        _agent3DChoiceButtons = [];
        // The send icon button starts disabled, consistent with the agent status text that asks
        // the user to sign in first.
        _agentSendButton = new IconActionButton("➤", true) { Enabled = false };
        _agentCancelButton = new Button
        {
            Text = "Stop generating",
            Enabled = false,
            Visible = false
        };
        _agentPlaceButton = new Button { Text = "Place in Rhino", Enabled = false };
        _agentSaveButton = new Button { Text = "Save Image", Enabled = false };
        _agentImportModelButton = new Button { Text = "Import 3D Model", Enabled = false };
        _agentPreview = new ScaledImageView { Height = 145 };
        _agentAttachmentLabel = new Label { Text = string.Empty, TextColor = MutedColor, Visible = false };
        _agentSessionPicker = new DropDown();
        _agentImageModel = new DropDown();
        _agentNewSessionButton = new Button { Text = "New conversation" };
        _agentRefreshSessionsButton = new Button { Text = "Refresh" };
        _agentResultPanel = new Panel { Visible = false };
        _renderButton = new Button { Text = "Render with DaldaRen", Enabled = false };
        _cancelRenderButton = new Button { Text = "Cancel", Enabled = false };
        _showCaptureButton = new Button { Text = "Show Capture", Enabled = false };
        _showResultButton = new Button { Text = "Show Result", Enabled = false };
        _saveResultButton = new Button { Text = "Save Result", Enabled = false };
        _placeResultButton = new Button { Text = "Place in Rhino", Enabled = false };
        _imageTo3DButton = new Button { Text = "Generate 3D", Enabled = false };
        _cancel3DButton = new Button { Text = "Cancel", Enabled = false };
        _import3DButton = new Button { Text = "Import into Rhino", Enabled = false };
        _textTo3DButton = new Button { Text = "Generate 3D", Enabled = false };
        _textTo3DCancelButton = new Button { Text = "Cancel", Enabled = false };
        _textTo3DImportButton = new Button { Text = "Import into Rhino", Enabled = false };
        _textTo3DStatus = new Label { Text = "Describe one standalone object to generate.", TextColor = MutedColor };
        _image3DQuality = new DropDown();
        _image3DType = new DropDown();
        _image3DFastMode = new CheckBox { Text = "Fast Mode · Paid priority generation" };
        _image3DPrice = new Label
        {
            TextColor = AccentColor,
            Font = new Drawing.Font(Drawing.SystemFont.Bold)
        };
        _text3DQuality = new DropDown();
        _text3DType = new DropDown();
        _text3DFastMode = new CheckBox { Text = "Fast Mode · Paid priority generation" };
        _text3DPrice = new Label
        {
            TextColor = AccentColor,
            Font = new Drawing.Font(Drawing.SystemFont.Bold)
        };
        _preview = new ScaledImageView { Height = 260 };
        _imageTo3DPreview = new ScaledImageView { Height = 220 };
        _testSession = new TestEnvironmentSession();
        _rhinoAgentClient = new RhinoAgentClient();
        _lastSelectionSummary = string.Empty;
        _availableAgentSessions = [];
        _agentHistoryNavigation = new ConversationHistoryNavigation();
        _textImagePrompt = new TextArea { Height = 82, Wrap = true };
        _textImageNegativePrompt = new TextBox { PlaceholderText = "Optional: elements to avoid" };
        _textImageModel = new DropDown();
        _textImageRatio = new DropDown();
        // Limits the image count to whole numbers from 1 to 4, with 2 as the default.
        _textImageCount = new NumericStepper { MinValue = 1, MaxValue = 4, Value = 2, DecimalPlaces = 0 };
        _textImageGenerateButton = new Button { Text = "Generate images" };
        _textImageCancelButton = new Button { Text = "Cancel", Enabled = false };
        _textImageSaveButton = new Button { Text = "Save selected", Enabled = false };
        _textImagePlaceButton = new Button { Text = "Place in Rhino", Enabled = false };
        _textImagePreview = new ScaledImageView { Height = 260 };
        _textImageGallery = new StackLayout { Orientation = Orientation.Horizontal, Spacing = 8 };
        _textImageStatus = new Label { Text = "Describe an image to begin", TextColor = MutedColor };
        _textImagePrice = new Label
        {
            TextColor = AccentColor,
            Font = new Drawing.Font(Drawing.SystemFont.Bold)
        };
        _textImageResults = [];
        _textImageNames = [];
        _textImageThumbnails = [];
        // -1 can never equal a real list index, so it marks that no generated image is selected
        // while the result lists are empty.
        _selectedTextImageIndex = -1;
        _upscalePreview = new ScaledImageView { Height = 270 };
        _upscalePrompt = new TextArea { Height = 62, Wrap = true };
        _upscaleCreativity = new DropDown();
        _upscaleResolution = new DropDown();
        _upscaleStatus = new Label { Text = "Choose an image or capture the current Rhino view.", TextColor = MutedColor };
        _upscaleCaptureButton = new Button { Text = "Current view" };
        _upscaleChooseButton = new Button { Text = "Choose image" };
        _upscaleGenerateButton = new Button { Text = "Upscale", Enabled = false };
        _upscaleCancelButton = new Button { Text = "Cancel", Enabled = false };
        _upscaleSaveButton = new Button { Text = "Save result", Enabled = false };
        _upscalePlaceButton = new Button { Text = "Place in Rhino", Enabled = false };
        _materialPreview = new ScaledImageView { Height = 230 };
        _materialName = new TextBox { Text = "DaldaRen PBR Material", PlaceholderText = "Material name" };
        _materialBaseColorLabel = new Label { Text = "Required", TextColor = MutedColor };
        _materialNormalLabel = new Label { Text = "Optional", TextColor = MutedColor };
        _materialRoughnessLabel = new Label { Text = "Optional", TextColor = MutedColor };
        _materialMetallicLabel = new Label { Text = "Optional", TextColor = MutedColor };
        _materialAoLabel = new Label { Text = "Optional", TextColor = MutedColor };
        _materialStatus = new Label
        {
            Text = "Choose a Base Color map to begin.",
            TextColor = MutedColor
        };
        _materialApplyButton = new Button { Text = "Apply to selection", Enabled = false };
        _assetList = new ListBox { Height = 190 };
        _assetPreview = new ScaledImageView { Height = 220 };
        _assetDetailLabel = new Label
        {
            Text = "Select a generated asset",
            TextColor = MutedColor,
            Wrap = WrapMode.Word
        };
        _assetStatusLabel = new Label { Text = "Refresh to load generation history", TextColor = MutedColor };
        _assetRefreshButton = new Button { Text = "Refresh" };
        _assetSaveButton = new Button { Text = "Save", Enabled = false };
        _assetPlaceButton = new Button { Text = "Place in Rhino", Enabled = false };
        _assetImportButton = new Button { Text = "Import 3D", Enabled = false };
        _assetDeleteButton = new Button { Text = "Remove from history", Enabled = false };
        _assetImportStatusLabel = new Label { Text = string.Empty, TextColor = MutedColor, Visible = false };
        _generationAssets = [];
        Title = "DaldaRen for Rhino";
        // The window opens at 520×720 and can be resized down to 410×560 and no smaller.
        ClientSize = new Drawing.Size(520, 720);
        MinimumSize = new Drawing.Size(410, 560);
        Resizable = true;
        BackgroundColor = CanvasColor;
        ApplyTheme();
        // The borderless tweak is deferred to the Load event so it runs once the prompt box has
        // loaded instead of during construction.
        _agentPrompt.Load += (_, _) => MakeNativeTextBoxBorderless(_agentPrompt);
        // The array order fixes the page indexes. ToArray builds and detaches each page exactly
        // once, so the home page and the bottom bar below receive the same page instances rather
        // than re-running the builders.
        var pages = new[]
        {
            CreateRenderPage(), CreateGenerate3DPage(), CreateImportPage(),
            CreateAccountPage(), CreateTextToImagePage(), CreateRegionRenderPage(),
            CreateUpscalePage(), CreateMaterialPage(), CreateTextTo3DPage(),
            CreateAssetsPage()
        }.Select(DetachPageContent).ToArray();
        // The same transparent colour as the chat host lets the gradient shell show behind
        // whichever page is placed in this host.
        var pageHost = new Panel { BackgroundColor = Drawing.Color.FromArgb(255, 255, 255, 0) };
        // The home page receives the host panel and the page array, and becomes the host's first
        // content.
        var homePage = CreateHomePage(pageHost, pages);
        pageHost.Content = homePage;
        _statusLabel.TextColor = MutedColor;
        // The shell stacks three rows. A header has an empty scaling cell that pushes the
        // workspace caption and document label to the right. The page host expands to fill the
        // remaining space, and the bottom bar also receives the host, home page and pages.
        var shell = new GradientSurface
        {
            Content = new TableLayout
            {
                Spacing = Drawing.Size.Empty,
                Rows =
                {
                    FullWidth(new Panel
                    {
                        BackgroundColor = Drawing.Color.FromArgb(255, 255, 255, 0),
                        Padding = new Drawing.Padding(22, 10, 22, 2),
                        Content = new TableLayout(new TableRow(
                            new TableCell { ScaleWidth = true },
                            new Label { Text = "Rhino workspace", TextColor = MutedColor },
                            _documentLabel)) { Spacing = new Drawing.Size(8, 0) }
                    }),
                    ExpandBoth(pageHost),
                    FullWidth(CreateBottomBar(pageHost, homePage, pages))
                }
            }
        };
        // Keeping the shell in a field lets the timer localize it even while the welcome page, not
        // the shell, is the window's content.
        _workspaceShell = shell;
        ConfigureLanguagePicker();
        Title = PluginLocalization.Translate("DaldaRen for Rhino");
        // The shell is localized before the welcome page is shown, so it is already translated
        // when the welcome callback swaps it in.
        PluginLocalization.Apply(shell);
        // The welcome page is shown first. Its callback replaces the window content with the
        // prepared shell, and the statement after it localizes the welcome page itself.
        Content = CreateWelcomePage(() =>
        {
            Content = shell;
        });
        PluginLocalization.Apply(Content);
        // This is set after the Apply calls above, so any translation of it happens on a later
        // timer tick.
        _statusLabel.Text = "Ready";

        // An interval of 0.5 seconds means the selection is checked and localization re-applied
        // twice per second.
        _selectionTimer = new UITimer { Interval = 0.5 };
        _selectionTimer.Elapsed += (_, _) =>
        {
            RefreshSelectionIfChanged();
            if (_workspaceShell is not null) PluginLocalization.Apply(_workspaceShell);
            // ReferenceEquals skips a second Apply when the shell is the current content; in that
            // case only the welcome page or another replacement gets the extra pass.
            if (Content is not null && !ReferenceEquals(Content, _workspaceShell))
                PluginLocalization.Apply(Content);
        };
        _selectionTimer.Start();
        Closed += (_, _) =>
        {
            // The timer is stopped first so no tick refreshes the selection or localizes controls
            // while they are being torn down.
            _selectionTimer.Stop();
            _agentHistoryNavigation.Dispose();
            CancelAgentHistoryList();
            // For each operation the token source is cancelled before it is disposed, so running
            // work sees the cancellation. The ?. operator skips sources that were never created.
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
            // Clearing the Image properties drops the views' references to the preview bitmaps as
            // the window goes away.
            _materialPreview.Image = null;
            _assetCancellation?.Cancel();
            _assetCancellation?.Dispose();
            _assetPreview.Image = null;
            ClearTextImageResults();
            // Unsubscribing from this static Rhino event stops it from calling into the closed
            // window.
            RhinoDoc.ActiveDocumentChanged -= OnActiveDocumentChanged;
            _preview.Image = null;
            _agentPreview.Image = null;
            DeleteAgentModelDownload();
            _testSession.Dispose();
            _rhinoAgentClient.Dispose();
            // Clearing the static field makes the next ShowOrFocus build a fresh window instead of
            // touching this closed one.
            _current = null;
        };

        // The handler is attached before the initial UpdateDocument call, so document switches
        // after construction are also tracked.
        RhinoDoc.ActiveDocumentChanged += OnActiveDocumentChanged;
        UpdateDocument(document);
        // The returned task is discarded, so the constructor returns and the window can be shown
        // while the saved session is still being restored.
        _ = RestoreSessionAsync();
    }

    /// <summary>
    /// A window that exists and is visible is reused: it is pointed at the given document and
    /// brought forward. A null or hidden _current is replaced by a new window, which is then shown.
    /// </summary>
    public static void ShowOrFocus(RhinoDoc document)
    {
        if (_current is { Visible: true })
        {
            _current.UpdateDocument(document);
            _current.BringToFront();
            return;
        }

        _current = new AgentWindow(document);
        _current.Show();
    }

    public static void CloseCurrent()
    {
        // Close raises Closed, whose handler also nulls _current. The explicit assignment covers
        // the case where no window exists.
        _current?.Close();
        _current = null;
    }

    /// <summary>
    /// The document is looked up by runtime serial number on every access.
    /// RhinoDoc.FromRuntimeSerialNumber yields null when no open document has that number, which is
    /// why the property type is nullable.
    /// </summary>
    private RhinoDoc? TargetDocument =>
        RhinoDoc.FromRuntimeSerialNumber(_documentSerialNumber);
}
