/*
 * Declares the state of a window form whose members are spread across partial class files: the Eto
 * controls for each page and the per-operation data those controls act on. Pages for viewport
 * rendering, image-to-3D and text-to-3D generation, text-to-image, region editing, upscaling, PBR
 * materials, an asset library, account sign-in and an agent chat each keep their own controls,
 * byte buffers, asset URLs and a nullable CancellationTokenSource. Because the buffers and token
 * sources are separate per page, cancelling or replacing one page's work leaves the other pages'
 * data alone. A single static slot can hold one instance of the window, shared by all instances.
 */
using Eto.Drawing;
using Eto.Forms;
using DaldaRen.RhinoAgent.Cloud;
using DaldaRen.RhinoAgent.Core;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Text.Json;
using System.Threading;

namespace DaldaRen.RhinoAgent;

/// <summary>
/// Non-modal window for calling the agent services.
/// It lives outside of Rhino's tool manager so clicks go directly to the
/// Eto UI instead of the active Rhino command or viewport.
/// </summary>
internal sealed partial class AgentWindow : Form
{
  /// <summary>
  /// Static, so every AgentWindow shares this one nullable reference; it is null until something
  /// assigns it.
  /// </summary>
  private static AgentWindow? _current;
  /// <summary>
  /// Defaults to false; as an instance field it is tracked per window, not shared the way _current
  /// is.
  /// </summary>
  private bool _creatingInsertionDocument;

  /// <summary>
  /// Readonly fields can only be assigned in their declaration or a constructor, so each of these
  /// controls keeps the same instance for the window's lifetime; the nullable non-readonly controls
  /// further down can be created or swapped later.
  /// </summary>
  private readonly Label _documentLabel;
  private readonly Label _statusLabel;
  private readonly Label _renderInputLabel;
  private readonly Label _imageInputLabel;
  private readonly TextArea _selectionText;
  private readonly TextArea _renderPrompt;
  private readonly DropDown _renderVersion;
  private readonly TextArea _textTo3DPrompt;
  private readonly TextBox _emailInput;
  private readonly PasswordBox _passwordInput;
  private readonly Label _accountStatusLabel;
  private readonly Button _signInButton;
  private readonly Button _signOutButton;
  private readonly Panel _signInForm;

  // Me-page labels.
  private readonly Label _meAvatarLabel;
  private readonly Label _meNameLabel;
  private readonly Label _meEmailLabel;
  private readonly Label _mePlanLabel;
  private readonly Label _meCreditsLabel;
  private readonly Label _meAgentLabel;
  private readonly Label _meEnvironmentLabel;
  private readonly Label _welcomeEnvironmentLabel;
  private readonly Label _meVersionLabel;
  private readonly Button _meRefreshButton;
  private readonly DropDown _languagePicker;
  private readonly RegionSelectionView _regionEditor;
  private readonly TextArea _regionPrompt;
  private readonly Label _regionStatus;
  private readonly Button _regionCaptureButton;
  private readonly Button _regionGenerateButton;
  private readonly Button _regionCancelButton;
  private readonly Button _regionSaveButton;
  private readonly Button _regionPlaceButton;
  private readonly TextArea _agentTranscript;
  private readonly TextBox _agentPrompt;
  private readonly Label _agentStatusLabel;
  private readonly Label _agentArtifactLabel;
  private readonly StackLayout _chatMessages;
  private readonly Scrollable _chatScroll;
  private readonly Panel _agentConversationHost;
  /// <summary>
  /// Each entry pairs a chat label with its Wide flag, so the two stay together in one list instead
  /// of two lists that would have to be kept in step.
  /// </summary>
  private readonly List<(Label Label, bool Wide)> _chatMessageLabels;
  private readonly List<Button> _agentModelChoiceButtons;
  private readonly List<Button> _agent3DChoiceButtons;
  /// <summary>
  /// Nullable and not readonly, so it can be assigned after construction; any caller must check it
  /// for null, for example with ?.Invoke, before running it.
  /// </summary>
  private Action? _refreshAgent3DChoices;
  private readonly IconActionButton _agentSendButton;
  private readonly Button _agentCancelButton;
  private readonly Button _agentPlaceButton;
  private readonly Button _agentSaveButton;
  private readonly Button _agentImportModelButton;
  private readonly ScaledImageView _agentPreview;
  private readonly Label _agentAttachmentLabel;
  private readonly DropDown _agentSessionPicker;
  private readonly DropDown _agentImageModel;
  private readonly Button _agentNewSessionButton;
  private readonly Button _agentRefreshSessionsButton;
  private readonly Panel _agentResultPanel;
  /// <summary>
  /// Not readonly, unlike most controls here, so the welcome panel can be built or replaced later
  /// and is null until then.
  /// </summary>
  private Control? _agentWelcomePanel;
  private readonly Button _renderButton;
  private readonly Button _cancelRenderButton;
  private readonly Button _showCaptureButton;
  private readonly Button _showResultButton;
  private readonly Button _saveResultButton;
  private readonly Button _placeResultButton;
  private readonly Button _imageTo3DButton;
  private readonly Button _cancel3DButton;
  private readonly Button _import3DButton;
  private readonly Button _textTo3DButton;
  private readonly Button _textTo3DCancelButton;
  private readonly Button _textTo3DImportButton;
  private readonly Label _textTo3DStatus;
  private readonly DropDown _image3DQuality;
  private readonly DropDown _image3DType;
  private readonly CheckBox _image3DFastMode;
  private readonly Label _image3DPrice;
  private readonly DropDown _text3DQuality;
  private readonly DropDown _text3DType;
  private readonly CheckBox _text3DFastMode;
  private readonly Label _text3DPrice;
  private readonly ScaledImageView _preview;
  private readonly ScaledImageView _imageTo3DPreview;
  private readonly TestEnvironmentSession _testSession;
  private readonly RhinoAgentClient _rhinoAgentClient;
  private readonly UITimer _selectionTimer;
  private string _lastSelectionSummary = "";
  private string? _sourceImagePath;
  private string? _sourceImageAssetUrl;
  private byte[]? _capturedViewPng;
  /// <summary>
  /// The captured view is kept both as raw PNG bytes and as a nullable asset URL; either one can be
  /// null independently of the other.
  /// </summary>
  private string? _capturedViewAssetUrl;
  private byte[]? _renderResultBytes;
  /// <summary>
  /// Each long-running operation has its own token source, and cancelling one source does not
  /// signal tokens from another, so cancelling a render leaves a running 3D generation untouched.
  /// </summary>
  private CancellationTokenSource? _renderCancellation;
  private CancellationTokenSource? _generation3DCancellation;
  private bool _renderInProgress;
  private bool _generation3DInProgress;
  private bool _assetImportInProgress;
  private string? _renderTaskId;
  private string? _generation3DTaskId;
  private string? _generatedModelUrl;
  private uint _documentSerialNumber;
  private Control? _agentPage;
  private RhinoAgentSession? _agentSession;
  private CancellationTokenSource? _agentCancellation;
  /// <summary>
  /// The agent page holds its own captured view and asset URL, separate from _capturedViewPng, so
  /// an agent capture does not overwrite the render page's capture.
  /// </summary>
  private byte[]? _agentCapturedViewPng;
  private string? _agentCapturedViewAssetUrl;
  private byte[]? _agentImageBytes;
  private string? _agentImageFileName;
  private RhinoAgentArtifact? _agentImageArtifact;
  private RhinoAgentArtifact? _agentModelArtifact;
  private string? _agentModelPath;
  private Label? _activeAgentMessage;
  /// <summary>
  /// Readonly fixes only the list instance; its contents can still be added to or cleared.
  /// </summary>
  private readonly List<RhinoAgentSession> _availableAgentSessions;
  private bool _updatingAgentSessionPicker;
  private readonly ConversationHistoryNavigation _agentHistoryNavigation;
  /// <summary>
  /// Kept apart from _agentCancellation, so cancelling a history listing request does not cancel a
  /// running agent request, and the reverse.
  /// </summary>
  private CancellationTokenSource? _agentHistoryListCancellation;
  private readonly TextArea _textImagePrompt;
  private readonly TextBox _textImageNegativePrompt;
  private readonly DropDown _textImageModel;
  private readonly DropDown _textImageRatio;
  private readonly NumericStepper _textImageCount;
  private readonly Button _textImageGenerateButton;
  private readonly Button _textImageCancelButton;
  private readonly Button _textImageSaveButton;
  private readonly Button _textImagePlaceButton;
  private readonly ScaledImageView _textImagePreview;
  private readonly StackLayout _textImageGallery;
  private readonly Label _textImageStatus;
  private readonly Label _textImagePrice;
  /// <summary>
  /// These three lists are separate objects, and nothing in their types keeps their counts or
  /// orders in step; readonly keeps each list instance fixed but not its contents.
  /// </summary>
  private readonly List<byte[]> _textImageResults;
  private readonly List<string> _textImageNames;
  /// <summary>
  /// Eto bitmaps are disposable, so a thumbnail removed from this list keeps its native resources
  /// until it is disposed.
  /// </summary>
  private readonly List<Bitmap> _textImageThumbnails;
  private CancellationTokenSource? _textImageCancellation;
  /// <summary>
  /// Starts at -1, which lies outside every valid list index, so no result counts as selected until
  /// the value is set to 0 or above.
  /// </summary>
  private int _selectedTextImageIndex = -1;
  // Free 3D generations still on the user's account; null means not loaded
  // yet (e.g. signed out).
  private int? _remaining3DFreeUses;

  // Region edit page state.
  private byte[]? _regionSourcePng;
  private string? _regionSourceAssetUrl;
  private byte[]? _regionResultPng;
  private CancellationTokenSource? _regionCancellation;

  // Magic upscale state — fully separate from render/3D so the two panels
  // can't stomp on each other's source/result bytes.
  private readonly ScaledImageView _upscalePreview;
  private readonly TextArea _upscalePrompt;
  private readonly DropDown _upscaleCreativity;
  private readonly DropDown _upscaleResolution;
  private readonly Label _upscaleStatus;
  private readonly Button _upscaleCaptureButton;
  private readonly Button _upscaleChooseButton;
  private readonly Button _upscaleGenerateButton;
  private readonly Button _upscaleCancelButton;
  private readonly Button _upscaleSaveButton;
  private readonly Button _upscalePlaceButton;
  /// <summary>
  /// Source bytes, asset URL and file path are three independent nullable slots, so any combination
  /// of them may be set at the same time.
  /// </summary>
  private byte[]? _upscaleSourceBytes;
  private string? _upscaleSourceAssetUrl;
  private string? _upscaleSourcePath;
  private byte[]? _upscaleResultBytes;
  private CancellationTokenSource? _upscaleCancellation;

  // PBR material page state.
  private readonly ScaledImageView _materialPreview;
  private readonly TextBox _materialName;
  private readonly Label _materialBaseColorLabel;
  private readonly Label _materialNormalLabel;
  private readonly Label _materialRoughnessLabel;
  private readonly Label _materialMetallicLabel;
  private readonly Label _materialAoLabel;
  private readonly Label _materialStatus;
  private readonly Button _materialApplyButton;
  /// <summary>
  /// Each texture path is nullable on its own, so a material can have only some of its five map
  /// slots filled.
  /// </summary>
  private string? _materialBaseColorPath;
  private string? _materialNormalPath;
  private string? _materialRoughnessPath;
  private string? _materialMetallicPath;
  private string? _materialAoPath;

  // Asset library state.
  private readonly ListBox _assetList;
  /// <summary>
  /// Nullable and not readonly, unlike _assetList, so the page's scroll container is assigned after
  /// construction.
  /// </summary>
  private Scrollable? _assetPageScroll;
  private readonly ScaledImageView _assetPreview;
  private readonly Label _assetDetailLabel;
  private readonly Label _assetStatusLabel;
  private readonly Button _assetRefreshButton;
  private readonly Button _assetSaveButton;
  private readonly Button _assetPlaceButton;
  private readonly Button _assetImportButton;
  private readonly Button _assetDeleteButton;
  private readonly Label _assetImportStatusLabel;
  /// <summary>
  /// The list instance stays fixed while the loaded generation assets in it change.
  /// </summary>
  private readonly List<RhinoGenerationAsset> _generationAssets;
  private CancellationTokenSource? _assetCancellation;
  private byte[]? _selectedAssetImageBytes;
  private byte[]? _selectedAssetPreviewBytes;
  private bool _updatingAssetList;
  /// <summary>
  /// Nullable and not readonly, so the shell control is null until it is assigned.
  /// </summary>
  private Control? _workspaceShell;
}
