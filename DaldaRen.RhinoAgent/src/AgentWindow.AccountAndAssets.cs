/*
 * Runs the account and generated-asset side of the agent window: email sign-in, session restore
 * and sign-out, the profile ("Me") page, uploading a view capture, and the list of cloud assets
 * with preview, save and place actions. `_testSession.IsAuthenticated` gates almost everything,
 * and both sign-in paths use the same order: start a new agent session, recompute every action
 * state, then refresh the profile page and the agent session list. The asset list and
 * `_generationAssets` are kept index-aligned. `_updatingAssetList` mutes selection handling while
 * the list is rebuilt, and `_assetCancellation` lets a newer preview load supersede an older one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using DaldaRen.RhinoAgent.Cloud;
using DaldaRen.RhinoAgent.Localization;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace DaldaRen.RhinoAgent;

internal sealed partial class AgentWindow : Form
{
    /// <summary>
    /// Refuses to run while a session is authenticated, so the user has to sign out before
    /// switching accounts. Otherwise it logs in with the raw field values. On success it runs the
    /// shared post-login sequence; any exception in that sequence is reported as a sign-in failure.
    /// </summary>
    private async Task SignInAsync(Button button)
    {
        if (_testSession.IsAuthenticated)
        {
            _accountStatusLabel.Text = "Already signed in. Sign out before changing accounts.";
            return;
        }

        // The inputs stay disabled for the whole await, so a second click or edit cannot start a
        // parallel login; the finally block re-enables them on every path.
        button.Enabled = false;
        _emailInput.Enabled = false;
        _passwordInput.Enabled = false;
        _accountStatusLabel.Text = "Signing in to DaldaRen…";
        _statusLabel.Text = "Signing in…";

        try
        {
            await _testSession.LoginWithEmailAsync(_emailInput.Text, _passwordInput.Text, CancellationToken.None);
            // The agent session is started before the action-state updates and the page refreshes,
            // so they all run after the new session exists.
            StartNewAgentSession();
            // The label shows the trimmed email, while the login call above received the untrimmed
            // text.
            _accountStatusLabel.Text = $"Signed in as {_emailInput.Text.Trim()}";
            _agentStatusLabel.Text = "Agent ready";
            _statusLabel.Text = "DaldaRen account connected";
            UpdateAuthenticationUi();
            UpdateCloudActionState();
            UpdateAgentActionState();
            UpdateTextImageActionState();
            UpdateRegionActionState();
            UpdateUpscaleActionState();
            await RefreshMePageAsync();
            await RefreshAgentSessionsAsync();
        }
        catch (Exception exception)
        {
            RhinoApp.WriteLine($"DaldaRen login failed: {exception.Message}");
            _accountStatusLabel.Text = $"Sign-in failed: {exception.Message}";
            _statusLabel.Text = "Unable to sign in";
        }
        finally
        {
            // The password is wiped on both success and failure, so it never stays in the field
            // after an attempt.
            _passwordInput.Text = string.Empty;
            button.Enabled = true;
            _emailInput.Enabled = true;
            _passwordInput.Enabled = true;
            // Called again here because the success path's call is skipped when the try block
            // throws; this keeps form visibility right after a failure.
            UpdateAuthenticationUi();
        }
    }

    /// <summary>
    /// Tries to reuse a stored session at startup. A false result means there is nothing to
    /// restore, and the user is simply prompted. An exception from the restore or from either page
    /// refresh drops the session and reports it as expired.
    /// </summary>
    private async Task RestoreSessionAsync()
    {
        _accountStatusLabel.Text = "Restoring DaldaRen session…";
        try
        {
            if (!await _testSession.TryRestoreAsync())
            {
                _accountStatusLabel.Text = "Sign in to continue";
                return;
            }
            StartNewAgentSession();
            // The email field is filled from the session (null becomes empty), so it is populated
            // if the user later signs out and back in.
            _emailInput.Text = _testSession.SignedInEmail ?? string.Empty;
            _accountStatusLabel.Text = $"Signed in as {_testSession.SignedInEmail}";
            _agentStatusLabel.Text = "Agent ready";
            _statusLabel.Text = "DaldaRen session restored";
            UpdateCloudActionState();
            UpdateAgentActionState();
            UpdateTextImageActionState();
            UpdateRegionActionState();
            UpdateUpscaleActionState();
            await RefreshMePageAsync();
            await RefreshAgentSessionsAsync();
        }
        catch (Exception exception)
        {
            RhinoApp.WriteLine($"DaldaRen session restore failed: {exception.Message}");
            // The session is logged out before the finally block recomputes which of the sign-in
            // form and sign-out button is visible.
            _testSession.Logout();
            _accountStatusLabel.Text = "Session expired. Sign in again.";
        }
        finally
        {
            UpdateAuthenticationUi();
        }
    }

    /// <summary>
    /// The sign-in form and the sign-out button are mutually exclusive: exactly one is visible,
    /// depending on `IsAuthenticated`.
    /// </summary>
    private void UpdateAuthenticationUi()
    {
        var signedIn = _testSession.IsAuthenticated;
        _signInForm.Visible = !signedIn;
        _signOutButton.Visible = signedIn;
    }

    /// <summary>
    /// Tears down in dependency order. It resets the conversation and history, cancels running
    /// agent work, and drops sessions and assets. It then empties the list and picker under their
    /// suppression flags, logs out, and resets the Me page to guest placeholders. Finally it
    /// recomputes every action state against the signed-out session.
    /// </summary>
    private void SignOut()
    {
        _agentHistoryNavigation.StartNewConversation();
        CancelAgentHistoryList();
        _agentCancellation?.Cancel();
        _agentSession = null;
        _availableAgentSessions.Clear();
        _generationAssets.Clear();
        // With the flag set, `LoadSelectedAssetAsync` returns immediately, so clearing the items
        // and selection cannot trigger a preview load on the emptied list.
        _updatingAssetList = true;
        _assetList.Items.Clear();
        _assetList.SelectedIndex = -1;
        _updatingAssetList = false;
        ClearSelectedAsset();
        _assetStatusLabel.Text = "Sign in to view generated assets";
        // The same guard applies to the session picker, so clearing it does not look like the user
        // choosing a session.
        _updatingAgentSessionPicker = true;
        _agentSessionPicker.Items.Clear();
        _agentSessionPicker.SelectedIndex = -1;
        _updatingAgentSessionPicker = false;
        ClearAgentConversation();
        _testSession.Logout();
        _emailInput.Text = string.Empty;
        _passwordInput.Text = string.Empty;
        _accountStatusLabel.Text = "Not signed in";
        // "P" is also the fallback that `UpdateMeAvatar` uses when neither a name nor an email is
        // available.
        _meAvatarLabel.Text = "P";
        _meNameLabel.Text = PluginLocalization.Translate("Guest");
        _meEmailLabel.Text = PluginLocalization.Translate("Sign in to access DaldaRen");
        _mePlanLabel.Text = "Plan · —";
        _meCreditsLabel.Text = "Credits · —";
        // Clearing the free-use count before `UpdateHi3DPrices` means the prices are recomputed
        // without the previous account's allowance.
        _remaining3DFreeUses = null;
        UpdateHi3DPrices();
        _meAgentLabel.Text = "Agent service · Not checked";
        _agentStatusLabel.Text = "Sign in to use DaldaRen Agent";
        _statusLabel.Text = "Signed out";
        UpdateAuthenticationUi();
        UpdateCloudActionState();
        UpdateAgentActionState();
        UpdateTextImageActionState();
        UpdateRegionActionState();
        UpdateUpscaleActionState();
    }

    /// <summary>
    /// The health check runs first and in its own try block, so an unreachable agent service still
    /// lets the profile refresh. The refresh button stays disabled until the finally block, which
    /// also runs after the early return.
    /// </summary>
    private async Task RefreshMePageAsync()
    {
        _meRefreshButton.Enabled = false;
        try
        {
            try
            {
                var agentHealthy = await _rhinoAgentClient.IsHealthyAsync();
                _meAgentLabel.Text = agentHealthy
                    ? PluginLocalization.Translate("Agent service · Available")
                    : PluginLocalization.Translate("Agent service · Unavailable");
                // Green when the health call reports healthy, red when it reports unhealthy or
                // throws.
                _meAgentLabel.TextColor = agentHealthy ? Color.FromArgb(0x3B, 0xB4, 0x6D, 0xFF) : Color.FromArgb(0xBE, 0x58, 0x58, 0xFF);
            }
            catch (Exception exception)
            {
                _meAgentLabel.Text = PluginLocalization.Translate("Agent service · Unavailable");
                _meAgentLabel.TextColor = Color.FromArgb(0xBE, 0x58, 0x58, 0xFF);
                RhinoApp.WriteLine($"DaldaRen Agent health check failed: {exception.Message}");
            }

            // Profile data is fetched only when signed in; otherwise only the account label
            // changes.
            if (_testSession.IsAuthenticated)
            {
                try
                {
                    var profile = await _testSession.GetProfileAsync();
                    _meNameLabel.Text = string.IsNullOrWhiteSpace(profile.DisplayName) ? PluginLocalization.Translate("DaldaRen member") : profile.DisplayName;
                    _meEmailLabel.Text = string.IsNullOrWhiteSpace(profile.Email) ? _testSession.SignedInEmail ?? string.Empty : profile.Email;
                    UpdateMeAvatar(_meNameLabel.Text, _meEmailLabel.Text);
                    // The localized word for "Plan" is taken from the translated template rather
                    // than a separate key. For example, "Plan · —" becomes "Plan", and the label
                    // then reads "Plan · " followed by the translated plan name.
                    _mePlanLabel.Text = $"{LocalizedMetricPrefix("Plan · —")} · {PluginLocalization.Translate(profile.Plan)}";
                    // N1 formats with one decimal place in the current culture; under en-US, 1234
                    // becomes "1,234.0" and 12.5 becomes "12.5".
                    _meCreditsLabel.Text = $"{LocalizedMetricPrefix("Credits · —")} · {profile.Credits:N1}";
                    // A failure here falls into the same catch, which replaces the plan and credit
                    // values just set with "Unavailable".
                    _remaining3DFreeUses = await _testSession.GetRemaining3DFreeUsesAsync();
                    UpdateHi3DPrices();
                }
                catch (Exception exception)
                {
                    // If the failed call left the session unauthenticated, the whole window is
                    // reset through SignOut. The early return then skips the "Signed in as" line
                    // below, and the finally block still re-enables the button.
                    if (!_testSession.IsAuthenticated)
                    {
                        SignOut();
                        _accountStatusLabel.Text = "Session expired. Sign in again.";
                        return;
                    }
                    _meNameLabel.Text = PluginLocalization.Translate("DaldaRen member");
                    _meEmailLabel.Text = _testSession.SignedInEmail ?? string.Empty;
                    UpdateMeAvatar(_meNameLabel.Text, _meEmailLabel.Text);
                    _mePlanLabel.Text = "Plan · Unavailable";
                    _meCreditsLabel.Text = "Credits · Unavailable";
                    RhinoApp.WriteLine($"DaldaRen profile refresh failed: {exception.Message}");
                }
                // `_meEmailLabel` already holds either the profile email or the session email
                // fallback, so both the success and failure paths end up here.
                _accountStatusLabel.Text = $"Signed in as {_meEmailLabel.Text}";
            }
            else
            {
                _accountStatusLabel.Text = "Not signed in";
                // Preserve the agent-service status determined above.
            }
        }
        finally
        {
            _meRefreshButton.Enabled = true;
        }
    }

    private void UpdateMeAvatar(string displayName, string email)
    {
        // A name that is the placeholder, in the current language, is skipped in favour of the
        // email, so the avatar shows a real initial; with neither, it falls back to "P".
        var source = string.IsNullOrWhiteSpace(displayName) || displayName.Equals(PluginLocalization.Translate("DaldaRen member"), StringComparison.Ordinal)
            ? email
            : displayName;
        _meAvatarLabel.Text = string.IsNullOrWhiteSpace(source) ? "P" : source.Trim()[0].ToString().ToUpperInvariant();
    }

    /// <summary>
    /// Returns the trimmed text before the first '·' of the translated template, or the whole
    /// trimmed string if there is no '·'. For example, "Credits · —" gives "Credits".
    /// </summary>
    private static string LocalizedMetricPrefix(string template)
    {
        var localized = PluginLocalization.Translate(template);
        var index = localized.IndexOf('·');
        return (index >= 0 ? localized[..index] : localized).Trim();
    }

    /// <summary>
    /// Asks for confirmation before anything else, then captures the target document's active view.
    /// The capture replaces any previously attached image or artifact, so it becomes the only
    /// attachment. The preview appears right away, but the asset URL is set only after the upload
    /// succeeds.
    /// </summary>
    private async Task CaptureAgentViewAsync()
    {
        try
        {
            if (!ConfirmCaptureAssetUpload()) return;
            var document = RequireTargetDocument();
            var captured = Capture.ViewCaptureService.Capture(document);
            _agentCapturedViewPng = captured.PngBytes;
            // The asset URL is reset before the upload so a URL from an earlier capture cannot be
            // used while this upload is pending.
            _agentCapturedViewAssetUrl = null;
            _agentImageBytes = null;
            _agentImageFileName = null;
            _agentImageArtifact = null;
            _agentPreview.Image = captured.Preview;
            _agentStatusLabel.Text = "Saving capture to DaldaRen assets…";
            var assetUrl = await _testSession.UploadPngAsync(captured.PngBytes);
            // After a document switch meanwhile, the capture is the previous document's and is dropped.
            if (_documentSerialNumber != document.RuntimeSerialNumber) return;
            _agentCapturedViewAssetUrl = assetUrl;
            _agentArtifactLabel.Text = $"Private asset · Active view from {DisplayName(document)}";
            _agentAttachmentLabel.Text = $"⌁  DaldaRen asset attached · {DisplayName(document)}";
            _agentAttachmentLabel.Visible = true;
            _agentStatusLabel.Text = "View saved to assets · Agent ready";
            // The asset list is reloaded so the newly uploaded capture appears there. The agent
            // action state is recomputed only after the URL and labels are set.
            await RefreshAssetsAsync();
            UpdateAgentActionState();
        }
        catch (Exception exception)
        {
            // Failures from confirmation, document lookup, capture or upload all land here. The
            // preview set earlier is left in place.
            _agentStatusLabel.Text = $"Capture failed: {exception.Message}";
        }
    }

    /// <summary>
    /// Maps the list selection to an asset by index. This works because `RefreshAssetsAsync` fills
    /// both collections in the same order; -1 or an out-of-range index yields null.
    /// </summary>
    private RhinoGenerationAsset? SelectedGenerationAsset =>
        _assetList.SelectedIndex < 0 || _assetList.SelectedIndex >= _generationAssets.Count
            ? null
            : _generationAssets[_assetList.SelectedIndex];

    /// <summary>
    /// Does nothing while an import is running. Otherwise it needs both an authenticated session
    /// and a non-blank token before asking the service for the account's assets.
    /// </summary>
    private async Task RefreshAssetsAsync()
    {
        if (_assetImportInProgress) return;
        if (!_testSession.IsAuthenticated || string.IsNullOrWhiteSpace(_testSession.Token))
        {
            _assetStatusLabel.Text = "Sign in to view generated assets";
            return;
        }

        try
        {
            _assetRefreshButton.Enabled = false;
            _assetStatusLabel.Text = "Loading your DaldaRen assets…";
            var assets = await _rhinoAgentClient.ListAssetsAsync(_testSession.Token);
            // The flag is raised only after the network await, around the rebuild. Clearing and
            // refilling the items therefore cannot start preview loads, and the finally block
            // lowers it even on failure.
            _updatingAssetList = true;
            _generationAssets.Clear();
            // Newest first; items are added below in this same order, which keeps list indices
            // aligned with `_generationAssets`.
            _generationAssets.AddRange(assets.OrderByDescending(asset => asset.CreatedAt));
            _assetList.Items.Clear();
            foreach (var asset in _generationAssets)
            {
                // Each item is keyed by record id, and its text is the translated feature, the
                // title and the local creation time formatted as month-day hour:minute.
                _assetList.Items.Add(new ListItem
                {
                    Key = asset.RecordId,
                    Text = $"{PluginLocalization.Translate(asset.Feature)} · {asset.Title} · {asset.CreatedAt.ToLocalTime():MM-dd HH:mm}"
                });
            }
            // A refresh always drops the current selection and its preview, even when the same
            // asset is still present.
            _assetList.SelectedIndex = -1;
            ClearSelectedAsset();
            _assetStatusLabel.Text = assets.Count == 0 ? "No DaldaRen assets returned for this account" : $"DaldaRen assets · {assets.Count}";
        }
        catch (Exception exception)
        {
            RhinoApp.WriteLine($"DaldaRen asset history refresh failed: {exception}");
            _assetStatusLabel.Text = $"Unable to load assets: {exception.Message}";
        }
        finally
        {
            _updatingAssetList = false;
            _assetRefreshButton.Enabled = true;
        }
    }

    /// <summary>
    /// Rewrites the item texts and the detail label in place, using the current translations,
    /// without reloading or changing the selection. The loop is bounded by both counts, so a size
    /// mismatch cannot index out of range.
    /// </summary>
    private void RefreshAssetListLabels()
    {
        for (var index = 0; index < _generationAssets.Count && index < _assetList.Items.Count; index++)
        {
            var asset = _generationAssets[index];
            _assetList.Items[index].Text = $"{PluginLocalization.Translate(asset.Feature)} · {asset.Title} · {asset.CreatedAt.ToLocalTime():MM-dd HH:mm}";
        }

        if (SelectedGenerationAsset is { } selected)
        {
            _assetDetailLabel.Text = $"{PluginLocalization.Translate(selected.Feature)} · {PluginLocalization.Translate(selected.Kind)}\n{selected.Title}\n{selected.FileName}";
        }
    }

    /// <summary>
    /// Runs on selection change; it is ignored while the list is being rebuilt or an import is
    /// running. It cancels any earlier preview download and clears the old bytes before looking at
    /// the new selection. Images preview from their own URL, other kinds from `PreviewUrl`, and a
    /// blank URL leaves a 3D asset with no preview.
    /// </summary>
    private async Task LoadSelectedAssetAsync()
    {
        if (_updatingAssetList || _assetImportInProgress) return;
        _assetCancellation?.Cancel();
        _assetCancellation?.Dispose();
        _assetCancellation = null;
        _selectedAssetImageBytes = null;
        _selectedAssetPreviewBytes = null;
        _assetPreview.Image = null;
        var asset = SelectedGenerationAsset;
        if (asset is null)
        {
            ClearSelectedAsset();
            return;
        }

        _assetDetailLabel.Text = $"{PluginLocalization.Translate(asset.Feature)} · {PluginLocalization.Translate(asset.Kind)}\n{asset.Title}\n{asset.FileName}";
        _assetDeleteButton.Enabled = true;
        _assetSaveButton.Enabled = true;
        // Import is offered only for model3d assets.
        _assetImportButton.Enabled = !_assetImportInProgress && asset.Kind.Equals("model3d", StringComparison.OrdinalIgnoreCase);
        // Place stays disabled until the image bytes have actually been downloaded below.
        _assetPlaceButton.Enabled = false;
        var previewUrl = asset.Kind.Equals("image", StringComparison.OrdinalIgnoreCase) ? asset.Url : asset.PreviewUrl;
        if (string.IsNullOrWhiteSpace(previewUrl))
        {
            _assetStatusLabel.Text = "3D asset ready to save or import";
            return;
        }

        // Each load owns its own token source, published in the field so that a later selection
        // can cancel it.
        var previewCancellation = new CancellationTokenSource();
        _assetCancellation = previewCancellation;
        try
        {
            _assetStatusLabel.Text = "Loading asset preview…";
            var bytes = await _rhinoAgentClient.DownloadAsync(previewUrl, previewCancellation.Token);
            // After the await, the result is discarded if a newer load replaced the token source
            // or the selection moved to another record. This stops a slow download from
            // overwriting a newer preview.
            if (!ReferenceEquals(_assetCancellation, previewCancellation) || SelectedGenerationAsset?.RecordId != asset.RecordId) return;
            _selectedAssetPreviewBytes = bytes;
            _assetPreview.Image = new Bitmap(new MemoryStream(bytes));
            if (asset.Kind.Equals("image", StringComparison.OrdinalIgnoreCase))
            {
                // For image assets, the preview bytes are the full image, and they are kept for
                // placement.
                _selectedAssetImageBytes = bytes;
                _assetPlaceButton.Enabled = true;
            }
            _assetStatusLabel.Text = "Asset ready";
        }
        catch (OperationCanceledException)
        {
            // Cancellation is silent, because the newer load that caused it owns the status label.
            return;
        }
        catch (Exception exception)
        {
            _assetStatusLabel.Text = $"Preview unavailable: {exception.Message}";
        }
        finally
        {
            previewCancellation.Dispose();
            // The field is cleared only if it still holds this load's source; a newer load's
            // source must stay reachable for cancelling.
            if (ReferenceEquals(_assetCancellation, previewCancellation)) _assetCancellation = null;
        }
    }

    /// <summary>
    /// Resets the detail area and disables all four asset actions; it is used when nothing is
    /// selected.
    /// </summary>
    private void ClearSelectedAsset()
    {
        _selectedAssetImageBytes = null;
        _selectedAssetPreviewBytes = null;
        _assetPreview.Image = null;
        _assetDetailLabel.Text = "Select a generated asset";
        _assetSaveButton.Enabled = false;
        _assetPlaceButton.Enabled = false;
        _assetImportButton.Enabled = false;
        _assetDeleteButton.Enabled = false;
    }

    private void SetImageTo3DPreview(byte[] bytes) => _imageTo3DPreview.Image = new Bitmap(new MemoryStream(bytes));

    /// <summary>
    /// Asks for a destination first, then resolves an authorized download URL for the record. The
    /// Preview flag means a watermarked copy rather than the member asset. Models download to a
    /// temp file, and their real type is sniffed before deciding how to write them. Images are
    /// written straight to the chosen path.
    /// </summary>
    private async Task SaveSelectedAssetAsync()
    {
        var asset = SelectedGenerationAsset;
        if (asset is null) return;
        // A zipped model is suggested with an .obj name because its package is extracted on save.
        // For example, "chair.zip" is suggested as "chair.obj", while any other asset keeps its
        // own file name.
        var suggestedFileName = asset.Kind.Equals("model3d", StringComparison.OrdinalIgnoreCase)
            && asset.Format?.Equals("zip", StringComparison.OrdinalIgnoreCase) == true
                ? Path.ChangeExtension(Path.GetFileName(asset.FileName), ".obj")!
                : Path.GetFileName(asset.FileName);
        var dialog = new SaveFileDialog
        {
            Title = $"Save DaldaRen asset",
            FileName = suggestedFileName
        };
        if (asset.Kind.Equals("model3d", StringComparison.OrdinalIgnoreCase))
        {
            dialog.Filters.Add(asset.Format?.Equals("glb", StringComparison.OrdinalIgnoreCase) == true
                ? new FileFilter(PluginLocalization.Translate("GLB 3D model"), ".glb")
                : new FileFilter(PluginLocalization.Translate("Legacy 3D asset"), ".obj", ".zip"));
        }
        else
        {
            dialog.Filters.Add(new FileFilter(PluginLocalization.Translate("Image"), ".png", ".jpg", ".jpeg", ".webp"));
        }
        // The title is translated here from the English literal assigned in the initializer.
        dialog.Title = PluginLocalization.Translate(dialog.Title);

        if (dialog.ShowDialog(this) != DialogResult.Ok) return;

        try
        {
            _assetStatusLabel.Text = "Checking DaldaRen download access…";
            // A missing token throws inside the try block, so it is reported as "Save failed: Sign
            // in first."
            var authorized = await _rhinoAgentClient.ResolveAssetDownloadAsync(
                _testSession.Token ?? throw new InvalidOperationException("Sign in first."),
                asset.RecordId);
            _assetStatusLabel.Text = authorized.Preview
                ? "Downloading watermarked preview…"
                : "Downloading member asset…";
            if (asset.Kind.Equals("model3d", StringComparison.OrdinalIgnoreCase))
            {
                // The N format gives 32 hex digits with no hyphens, so each save gets its own temp
                // file. The .bin extension is neutral because the real type is only known after
                // detection.
                var temporaryPath = Path.Combine(Path.GetTempPath(), $"daldaren-asset-save-{Guid.NewGuid():N}.bin");
                string? extractedDirectory = null;
                try
                {
                    await _rhinoAgentClient.DownloadModelAsync(authorized.Url, temporaryPath);
                    var downloadedExtension = DetectDownloadedModelExtension(temporaryPath);
                    // A GLB is always written with a .glb extension. Overwriting is allowed only
                    // when that equals the exact path picked in the dialog. If the extension had
                    // to change and that file exists, the save is refused; for example, choosing
                    // "chair.obj" writes "chair.glb" unless "chair.glb" already exists.
                    if (downloadedExtension == ".glb")
                    {
                        var exactGlb = Path.ChangeExtension(dialog.FileName!, ".glb")!;
                        if (!exactGlb.Equals(dialog.FileName, StringComparison.Ordinal) && File.Exists(exactGlb)) throw new IOException($"{Path.GetFileName(exactGlb)} already exists. Choose another name.");
                        File.Copy(temporaryPath, exactGlb, overwrite: exactGlb.Equals(dialog.FileName, StringComparison.Ordinal));
                        _assetStatusLabel.Text = $"Saved {Path.GetFileName(exactGlb)} · Ready for Rhino import";
                        return;
                    }
                    // Anything else is treated as a package to extract; a null extracted directory
                    // means it could not be unpacked, and the save is aborted.
                    var prepared = PrepareGeneratedModelForImport(temporaryPath);
                    extractedDirectory = prepared.ExtractedDirectory;
                    var modelPath = prepared.ImportPath;
                    if (extractedDirectory is null) throw new InvalidOperationException("The downloaded package did not contain an extractable model.");
                    var extension = Path.GetExtension(modelPath);
                    // A GLB found inside the package is saved under the same extension and
                    // overwrite rule as a directly downloaded GLB.
                    if (extension.Equals(".glb", StringComparison.OrdinalIgnoreCase))
                    {
                        var exactGlb = Path.ChangeExtension(dialog.FileName!, ".glb")!;
                        if (!exactGlb.Equals(dialog.FileName, StringComparison.Ordinal) && File.Exists(exactGlb)) throw new IOException($"{Path.GetFileName(exactGlb)} already exists. Choose another name.");
                        File.Copy(modelPath, exactGlb, overwrite: exactGlb.Equals(dialog.FileName, StringComparison.Ordinal));
                        _assetStatusLabel.Text = $"Saved {Path.GetFileName(exactGlb)} · Ready for Rhino import";
                        return;
                    }
                    // Otherwise the whole extracted folder, with the model and its material and
                    // texture files, is copied into a new folder named after the chosen file and
                    // placed beside it. The model keeps its relative subpath but is renamed. For
                    // example, choosing "out/chair.obj" with "mesh/model.OBJ" in the package gives
                    // "out/chair/mesh/chair.obj"; an existing "out/chair" aborts the save.
                    var selectedName = Path.GetFileNameWithoutExtension(dialog.FileName!);
                    var targetDirectory = Path.Combine(Path.GetDirectoryName(dialog.FileName!) ?? throw new InvalidOperationException("Choose a valid save location."), selectedName);
                    if (Directory.Exists(targetDirectory) || File.Exists(targetDirectory)) throw new IOException($"{selectedName} already exists. Choose another name.");
                    CopyDirectory(extractedDirectory, targetDirectory);
                    var packagedModel = Path.GetRelativePath(extractedDirectory, modelPath);
                    var copiedModel = Path.Combine(targetDirectory, packagedModel);
                    var renamedModel = Path.Combine(Path.GetDirectoryName(copiedModel)!, selectedName + Path.GetExtension(copiedModel).ToLowerInvariant());
                    File.Move(copiedModel, renamedModel);
                    _assetStatusLabel.Text = $"Saved {Path.GetFileName(renamedModel)} with material and textures · Ready for Rhino import";
                }
                finally
                {
                    // Temp cleanup runs on every path, including the early GLB returns.
                    // IOExceptions are swallowed so that a failed cleanup does not replace the
                    // save result.
                    try { File.Delete(temporaryPath); }
                    catch (IOException) { }
                    if (extractedDirectory is not null)
                    {
                        try { Directory.Delete(extractedDirectory, recursive: true); }
                        catch (IOException) { }
                    }
                }
            }
            else
            {
                // Images are written to the path picked in the dialog, with no extension
                // adjustment.
                var bytes = await _rhinoAgentClient.DownloadAsync(authorized.Url);
                await File.WriteAllBytesAsync(dialog.FileName!, bytes);
                _assetStatusLabel.Text = $"Saved {Path.GetFileName(dialog.FileName)}";
            }
        }
        catch (Exception exception)
        {
            _assetStatusLabel.Text = $"Save failed: {exception.Message}";
        }
    }

    /// <summary>
    /// Works only for image assets. The target document is chosen before any network call, and a
    /// null result means the user backed out. The image is fetched fresh from the authorized URL
    /// rather than reusing the preview bytes, so it may be the watermarked or the member copy.
    /// </summary>
    private async Task PlaceSelectedAssetAsync()
    {
        var asset = SelectedGenerationAsset;
        if (asset is null || !asset.Kind.Equals("image", StringComparison.OrdinalIgnoreCase)) return;
        var document = ChooseInsertionTargetDocument(asset.Title);
        if (document is null) return;

        try
        {
            _assetStatusLabel.Text = "Checking DaldaRen download access…";
            var authorized = await _rhinoAgentClient.ResolveAssetDownloadAsync(
                _testSession.Token ?? throw new InvalidOperationException("Sign in first."),
                asset.RecordId);
            var bytes = await _rhinoAgentClient.DownloadAsync(authorized.Url);
            PlaceImageInRhino(document, bytes, asset.Title, "daldaren-asset");
            _assetStatusLabel.Text = authorized.Preview
                ? "Watermarked preview placed in Rhino"
                : "Member asset placed in Rhino";
        }
        catch (Exception exception)
        {
            _assetStatusLabel.Text = $"Place failed: {exception.Message}";
        }
    }
}
