/*
 * Builds the Account ("Me") tab, provides the layout and button-styling helpers used by the
 * window's pages, re-labels controls when the UI language changes, and clears per-document state
 * when Rhino's active document changes. The capture methods grab the current view through
 * ViewCaptureService and upload the PNG as a private asset through _testSession. After the upload
 * they keep the returned URL only if _documentSerialNumber still matches the document that was
 * captured. An Image to 3D source can come from a local file, a view capture or a selected
 * generation asset resolved through _rhinoAgentClient. Local 3D import asks for confirmation, then
 * hands the file to LocalModelImporter and focuses and selects what it created.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using DaldaRen.RhinoAgent.Capture;
using DaldaRen.RhinoAgent.Cloud;
using DaldaRen.RhinoAgent.Documents;
using DaldaRen.RhinoAgent.Import;
using DaldaRen.RhinoAgent.Localization;
using Rhino;
namespace DaldaRen.RhinoAgent {
 internal sealed partial class AgentWindow:Form{
  /// <summary>
  /// Every call subscribes the Click handlers again, so building the page twice would run sign-in,
  /// sign-out and refresh twice per click.
  /// </summary>
  TabPage CreateAccountPage(){
   _signInButton.Click+=async(_,_)=>await SignInAsync(_signInButton);
   _signOutButton.Click+=(_,_)=>SignOut();StyleSecondary(_signOutButton);
   _meRefreshButton.Click+=async(_,_)=>await RefreshMePageAsync();
   StyleSecondary(_meRefreshButton);RefreshEnvironmentLabels();
   _signInForm.Content=new TableLayout{Spacing=new Size(0,6),Rows={
    FullWidth(new Label{Text="Sign in to DaldaRen",Font=new Font(SystemFont.Bold,13),TextColor=InkColor}),
    FullWidth(new Label{Text="Email",TextColor=InkColor}),
    FullWidth(_emailInput),
    FullWidth(new Label{Text="Password",TextColor=InkColor}),
    FullWidth(_passwordInput),
    FullWidth(new Label{Text="Your password is never stored. This device stays signed in for up to 30 days.",Wrap=WrapMode.Word,TextColor=MutedColor}),
    FullWidth(new TableLayout{Rows={new TableRow(_signInButton,new TableCell{ScaleWidth=true})}})}};
   // The final row with ScaleHeight takes up the leftover height, so every row above it keeps its
   // natural height and stays at the top of the scrollable page.
   return new TabPage{Text="Account",Content=CreateWidthConstrainedScrollablePage(new TableLayout{Spacing=new Size(0,6),Rows={
    FullWidth(CreateTitle("Me","Your DaldaRen account and Rhino integration status.")),
    // Avatar + Name / Email identity card.
    FullWidth(new FrostedSurface(new Padding(12,9)){Content=new TableLayout{Spacing=new Size(10,0),Rows={new TableRow(
     new RoundedSurface(AccentSoftColor,23,new Padding(13,9)){Width=46,Height=46,Content=_meAvatarLabel},
     new TableCell(new TableLayout{Rows={FullWidth(_meNameLabel),FullWidth(_meEmailLabel)}},true))}}}),
    // Plan / Credits chips.
    FullWidth(new TableLayout{Spacing=new Size(8,0),Rows={new TableRow(
     new TableCell(new RoundedSurface(SurfaceColor,12,new Padding(10,7)){Content=_mePlanLabel},true),
     new TableCell(new RoundedSurface(SurfaceColor,12,new Padding(10,7)){Content=_meCreditsLabel},true))}}),
    // Preferences: UI language.
    FullWidth(new FrostedSurface(new Padding(12,9)){Content=new TableLayout{Spacing=new Size(0,8),Rows={
     FullWidth(new Label{Text="Preferences",Font=new Font(SystemFont.Bold,13),TextColor=InkColor}),
     new TableRow(new TableCell(new Label{Text="Language",VerticalAlignment=VerticalAlignment.Top,TextColor=InkColor}),new TableCell(_languagePicker,true))}}}),
    // Connection: agent transport, Rhino environment and build version.
    FullWidth(new FrostedSurface(new Padding(12,9)){Content=new TableLayout{Spacing=new Size(0,4),Rows={
     FullWidth(new Label{Text="Connection",Font=new Font(SystemFont.Bold,13),TextColor=InkColor}),
     FullWidth(_meAgentLabel),FullWidth(_meEnvironmentLabel),FullWidth(_meVersionLabel),
     FullWidth(new Label{Text="Conversation history is stored by the Agent service.",Wrap=WrapMode.Word,TextColor=MutedColor}),
     FullWidth(new TableLayout{Rows={new TableRow(_meRefreshButton,new TableCell{ScaleWidth=true})}})}}}),
    // The account status stays outside the sign-in form, which is hidden while signed in.
    FullWidth(_accountStatusLabel),
    FullWidth(_signInForm),
    FullWidth(new TableLayout{Rows={new TableRow(_signOutButton,new TableCell{ScaleWidth=true})}}),new TableRow{ScaleHeight=true}}})};}
 /// <summary>
 /// Gives a gradient background with a fixed 16-pixel padding and no scrolling, unlike
 /// CreateWidthConstrainedScrollablePage.
 /// </summary>
 static Drawable CreatePage(Control content)=>new GradientSurface{Padding=new Padding(16),Content=content};

 /// <summary>
 /// Items are added only while the picker is empty, so a repeated call does not duplicate the
 /// locale list.
 /// </summary>
 void ConfigureLanguagePicker(){if(_languagePicker.Items.Count==0)foreach(var locale in PluginLocalization.SupportedLocales)_languagePicker.Items.Add(new ListItem{Key=locale.Code,Text=locale.Name});
  // Pairs each locale with its index and takes the first whose code equals CurrentCulture,
  // ignoring case. For example, a match on the third locale gives index 2. With no match,
  // FirstOrDefault returns the default tuple, whose index is 0, so the first locale is selected.
  _languagePicker.SelectedIndex=Math.Max(0,PluginLocalization.SupportedLocales.Select((locale,index)=>(locale,index)).FirstOrDefault(item=>item.locale.Code.Equals(PluginLocalization.CurrentCulture,StringComparison.OrdinalIgnoreCase)).index);
  // A SelectedIndex of -1 or past the end of SupportedLocales is ignored, so SetCulture only ever
  // receives a real locale code.
  _languagePicker.SelectedIndexChanged+=(_,_)=>{if(_languagePicker.SelectedIndex<0||_languagePicker.SelectedIndex>=PluginLocalization.SupportedLocales.Count)return;
   // The culture is set before the refresh calls below, so each of them translates its labels with
   // the newly chosen language.
   PluginLocalization.SetCulture(PluginLocalization.SupportedLocales[_languagePicker.SelectedIndex].Code,true);Title=PluginLocalization.Translate("DaldaRen for Rhino");
   RefreshHi3DOptionLabels();_refreshAgent3DChoices?.Invoke();
   RefreshDropDownLabels(_upscaleCreativity,new[]{"Minimum","Low","Slight","Medium","High"});
   RefreshAssetListLabels();RefreshDropDownLabels(_textImageModel,TextToImageModels.Select(model=>model.Label).ToArray());RefreshDocumentLabels();RefreshAccountPlaceholders();
   RefreshEnvironmentLabels();
  // Only the first entry, and only when its key is empty, has its text retranslated; the other
  // session entries keep their text.
  if(_agentSessionPicker.Items.Count>0&&string.IsNullOrEmpty(_agentSessionPicker.Items[0].Key)) _agentSessionPicker.Items[0].Text=PluginLocalization.Translate("Conversation history");
   RefreshAgentImageModelOptions();
   // The workspace shell is localized only once it exists; before that, the null check skips it.
   if(_workspaceShell is not null) PluginLocalization.Apply(_workspaceShell);};}
 // Composition helpers shared by every page.
 static Drawable CreateWidthConstrainedScrollablePage(Control content,Action<Scrollable> onCreated=null){
  // The transparent panel carries the page padding, with an extra 56 pixels at the bottom so the
  // last rows can scroll clear of the edge.
  var contentPanel=new Panel{BackgroundColor=Color.FromArgb(255,255,255,0),Padding=new Padding(16,12,16,56),Content=content};
  // Neither dimension auto-expands, so the content width is set explicitly by
  // SetScrollableContentWidth on Load and on every resize.
  var scroll=new Scrollable{Border=BorderType.None,ExpandContentWidth=false,ExpandContentHeight=false,Content=contentPanel};
  // The callback runs before the size handlers are attached, so a caller can keep a reference to
  // the Scrollable.
  onCreated?.Invoke(scroll);
  scroll.Load+=(_,_)=>SetScrollableContentWidth(scroll,contentPanel);
  scroll.SizeChanged+=(_,_)=>SetScrollableContentWidth(scroll,contentPanel);
  return new GradientSurface{Content=scroll};}
 static Drawable CreateCard(Control content)=>new RoundedSurface(SurfaceColor,14,new Padding(16)){Content=content};
 static Control CreateTitle(string title,string description)=>new TableLayout{Spacing=new Size(0,4),Rows={
  FullWidth(new Label{Text=title,Font=new Font(SystemFont.Bold,17),TextColor=InkColor}),
  FullWidth(new Label{Text=description,TextColor=MutedColor,Wrap=WrapMode.Word})}};
 static Drawable CreateDivider()=>new Drawable{Height=1,BackgroundColor=Color.FromArgb(225,222,232,255)};
 /// <summary>
 /// Clicks go through RunSafely instead of invoking the action directly.
 /// </summary>
 Button CreateButton(string text,Action action){var button=new Button{Text=text,BackgroundColor=AccentSoftColor,TextColor=InkColor};
  button.Click+=(_,_)=>RunSafely(action);return button;}
 void ApplyTheme(){
  foreach(var text in new[]{_selectionText,_renderPrompt,_textTo3DPrompt,_agentTranscript}){text.BackgroundColor=SurfaceColor;text.TextColor=InkColor;}
  _emailInput.BackgroundColor=SurfaceColor;_emailInput.TextColor=InkColor;_passwordInput.BackgroundColor=SurfaceColor;_passwordInput.TextColor=InkColor;
  // The prompt background is fully transparent so that the surface behind it shows through.
  _agentPrompt.BackgroundColor=Color.FromArgb(255,255,255,0);_agentPrompt.TextColor=InkColor;
  StylePrimary(_renderButton);StylePrimary(_imageTo3DButton);StylePrimary(_import3DButton);StylePrimary(_placeResultButton);
  foreach(var button in new[]{_cancelRenderButton,_showCaptureButton,_showResultButton,_saveResultButton,_cancel3DButton})StyleSecondary(button);}
 static void StylePrimary(Button button){button.BackgroundColor=AccentColor;button.TextColor=Colors.White;button.Height=34;}
 static void StyleSecondary(Button button){button.BackgroundColor=AccentSoftColor;button.TextColor=InkColor;button.Height=32;}
 /// <summary>
 /// Cloud buttons start disabled, and the tooltip explains the reason to the user.
 /// </summary>
 static Button CreateCloudButton(string text)=>new() {Text=text,Enabled=false,ToolTip="Available after the DaldaRen Plugin Gateway is connected."};
 /// <summary>
 /// A null document counts as serial 0, which is also what UpdateDocument stores for no document,
 /// so a switch from no document to no document causes no reset.
 /// </summary>
 void OnActiveDocumentChanged(object sender,DocumentEventArgs e){if((e.Document?.RuntimeSerialNumber ?? 0u)!=_documentSerialNumber)UpdateDocument(e.Document);}
 /// <summary>
 /// Cancels upscale, region and text-to-image work and clears their inputs before recording the new
 /// serial number. The capture methods compare that serial number after their awaits, so results
 /// that arrive late are not applied to this document.
 /// </summary>
 void UpdateDocument(RhinoDoc document){
  // Source image, prompt and any unconfirmed 3D result belong to the previous document; reset them.
  _upscaleCancellation?.Cancel();_upscaleSourceBytes=null;_upscaleSourcePath=null;_upscaleSourceAssetUrl=null;_upscaleResultBytes=null;_upscalePreview.Image=null;_upscaleStatus.Text="Choose an image or capture the current Rhino view.";
  _regionCancellation?.Cancel();_regionSourcePng=null;_regionSourceAssetUrl=null;_regionResultPng=null;_regionEditor.DisposeImage();_regionStatus.Text="Capture the current view, then drag over the area to replace.";
  _textImageCancellation?.Cancel();ClearTextImageResults();_textImageStatus.Text="Describe an image to begin";
  // While an insertion document is being created, only the captured-view attachment is cleared;
  // otherwise the whole agent state is reset.
  if(_creatingInsertionDocument){_agentCapturedViewPng=null;_agentCapturedViewAssetUrl=null;_agentAttachmentLabel.Visible=false;_agentAttachmentLabel.Text=string.Empty;}
  else ResetAgentForDocumentChange();
  // The Update*State calls run after the inputs are cleared, so the action buttons reflect that
  // there is no capture, source or result.
  _preview.Image=null;_capturedViewPng=null;_capturedViewAssetUrl=null;_sourceImageAssetUrl=null;_renderResultBytes=null;_generatedModelUrl=null;_textTo3DStatus.Text="Describe one standalone object to generate.";UpdateCloudActionState();UpdateRegionActionState();UpdateUpscaleActionState();UpdateMaterialActionState();_renderInputLabel.Text="No view captured";
  // The serial number falls back to 0 when there is no document, matching the comparison in
  // OnActiveDocumentChanged.
  _documentSerialNumber=document?.RuntimeSerialNumber ?? 0;RefreshDocumentLabels();_lastSelectionSummary=document is null ? "Open a Rhino document to begin." : SelectionSummary.Create(document,null);_selectionText.Text=LocalizeSelectionSummary(_lastSelectionSummary);
  _statusLabel.Text=document is null ? "Waiting for a document" : "Ready";
  UpdateMaterialActionState();}
 /// <summary>
 /// Throws instead of returning false when signed out, so the caller's catch block shows the
 /// sign-in message. Otherwise it returns the user's answer to the confirmation.
 /// </summary>
 bool ConfirmCaptureAssetUpload(){
  if(!_testSession.IsAuthenticated||string.IsNullOrWhiteSpace(_testSession.Token))throw new InvalidOperationException("Sign in before capturing a Rhino view. Captures are saved as private DaldaRen assets.");
  return ShowLocalizedConfirmation(PluginLocalization.Translate("The current Rhino view will be captured and saved to your private DaldaRen assets. Continue?"),PluginLocalization.Translate("Save Rhino capture to DaldaRen"));}
 async Task CaptureCurrentViewAsync(){
  try{
   if(!ConfirmCaptureAssetUpload())return;
   var document=RequireTargetDocument();_statusLabel.Text="Capturing active view…";
   var captured=ViewCaptureService.Capture(document);
   // The new capture replaces the old render result, and the asset URL stays null until the upload
   // finishes, so the render input is not usable in the meantime.
   _preview.Image=captured.Preview;_capturedViewPng=captured.PngBytes;_capturedViewAssetUrl=null;_renderResultBytes=null;
   _statusLabel.Text="Saving capture to DaldaRen assets…";
   // Not cancellable, because CancellationToken.None is passed. A switch of document during the
   // upload does not stop it, but its URL is then dropped: the capture shows the previous document.
   var assetUrl=await _testSession.UploadPngAsync(captured.PngBytes,CancellationToken.None,null);
   // Returns silently when the active document changed during the upload; the status label keeps
   // the "Saving" text.
   if(_documentSerialNumber!=document.RuntimeSerialNumber)return;
   _capturedViewAssetUrl=assetUrl;
   _renderInputLabel.Text="Private asset · View from "+DisplayName(document);_statusLabel.Text="Capture saved to DaldaRen assets and ready for AI Render";
   // Reloads the asset list so the new capture appears on the Assets page.
   await RefreshAssetsAsync();UpdateCloudActionState();}
  catch(Exception error){_statusLabel.Text="Capture failed: "+error.Message;}}
 /// <summary>
 /// Opens a single-file picker for PNG, JPEG or WebP images, with the dialog title and filter label
 /// localized.
 /// </summary>
 void ChooseSourceImage(){
  var dialog=new OpenFileDialog{Title="Choose a source image",MultiSelect=false};
  dialog.Filters.Add(new FileFilter(PluginLocalization.Translate("Images"),".png",".jpg",".jpeg",".webp"));
  dialog.Title=PluginLocalization.Translate(dialog.Title);
  if(dialog.ShowDialog(this)!=DialogResult.Ok)return;
  // The earlier asset URL and generated model are cleared so they are not reused with the new
  // file. File.ReadAllBytes below reads the whole image, and nothing here catches its exceptions.
  _sourceImagePath=dialog.FileName;_sourceImageAssetUrl=null;_generatedModelUrl=null;
  SetImageTo3DPreview(File.ReadAllBytes(_sourceImagePath));_imageInputLabel.Text="Source: "+Path.GetFileName(_sourceImagePath);_statusLabel.Text="Source image is ready for Image to 3D";UpdateCloudActionState();}
 async Task CaptureImageTo3DSourceAsync(){
  try{
   if(!ConfirmCaptureAssetUpload())return;
   var document=RequireTargetDocument();
   var captured=ViewCaptureService.Capture(document);
   // Clearing the local path makes the capture replace any file chosen earlier as the source.
   _imageTo3DPreview.Image=captured.Preview;_sourceImagePath=null;_sourceImageAssetUrl=null;
   _imageInputLabel.Text="Saving Rhino capture to DaldaRen assets…";
   var assetUrl=await _testSession.UploadPngAsync(captured.PngBytes,CancellationToken.None,null);
   // After a document switch during the upload the source stays reset: this view is the previous document's.
   if(_documentSerialNumber==document.RuntimeSerialNumber)_sourceImageAssetUrl=assetUrl;
   // This label is set even when the document changed during the upload, although no asset URL was
   // stored in that case.
   _imageInputLabel.Text="Private asset · Rhino view from "+DisplayName(document);
   await RefreshAssetsAsync();UpdateCloudActionState();}
  catch(Exception error){_imageInputLabel.Text="Capture failed: "+error.Message;}}
 async Task ChooseImageTo3DAssetAsync(){
  try{
   if(!_testSession.IsAuthenticated||string.IsNullOrWhiteSpace(_testSession.Token))throw new InvalidOperationException("Sign in first.");
   // The asset list is fetched only when it is empty, so a list that is already loaded is not
   // refreshed here.
   if(_generationAssets.Count==0)await RefreshAssetsAsync();
   var asset=SelectedGenerationAsset;
   // The selected asset must have the kind "image", compared without regard to case; any other
   // kind or no selection stops here with a message.
   if(asset is null||!asset.Kind.Equals("image",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Select an image on the Assets page first, then return here.");
   // The asset's record id is resolved to a download URL, which becomes the Image to 3D source in
   // place of any local file.
   var download=await _rhinoAgentClient.ResolveAssetDownloadAsync(_testSession.Token,asset.RecordId,CancellationToken.None);
   _sourceImagePath=null;_sourceImageAssetUrl=download.Url;
   // The asset's own preview URL is used when present; otherwise the full download URL is fetched
   // for the preview.
   var preview=string.IsNullOrWhiteSpace(asset.PreviewUrl)?download.Url:asset.PreviewUrl;
   SetImageTo3DPreview(await _rhinoAgentClient.DownloadAsync(preview,CancellationToken.None));
   _imageInputLabel.Text="DaldaRen asset · "+asset.Title;
   UpdateCloudActionState();}
  catch(Exception error){_imageInputLabel.Text="Unable to use asset: "+error.Message;}}
 void ChooseAndImport(){
  // The target document is resolved before the dialog opens, so a missing document fails before
  // the user picks a file.
  var document=RequireTargetDocument();
  var dialog=new OpenFileDialog{Title="Import a local 3D model",MultiSelect=false};
  dialog.Filters.Add(new FileFilter(PluginLocalization.Translate("3D models"),".glb",".obj"));
  dialog.Title=PluginLocalization.Translate(dialog.Title);
  if(dialog.ShowDialog(this)!=DialogResult.Ok)return;
  var fileName=Path.GetFileName(dialog.FileName);
  var message=PluginLocalization.Translate("Import this local 3D model into the current document?");
  var detail=PluginLocalization.Translate("The import will be grouped into one Rhino Undo step.");
  // The confirmation names the file and the target document; declining sets the status and imports
  // nothing.
  if(!ShowLocalizedConfirmation($"{message}\n{fileName} → {DisplayName(document)}\n\n{detail}",PluginLocalization.Translate("Confirm model import"))){_statusLabel.Text="Import cancelled";return;}
  _statusLabel.Text="Importing "+fileName+"…";
  // The importer reports success and a message, and the message is shown whether the import
  // succeeded or not.
  var success=LocalModelImporter.Import(document,dialog.FileName,out var importMessage,out var imported);
  _statusLabel.Text=importMessage;
  // Only on success is the view focused on the imported objects and the selection summary
  // refreshed.
  if(success){FocusImportedModel(document,imported);UpdateSelection(document,true);}}}}
