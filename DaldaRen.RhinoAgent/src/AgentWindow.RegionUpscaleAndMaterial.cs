/*
 * Drives four image tools in the agent window (region rendering, upscaling, PBR material
 * assignment and the text-to-image gallery), plus the shared generation confirmation, asset
 * registration and prompt summary helpers. Each generation tool stores its source, uploaded asset
 * URL and result bytes in window fields and keeps a CancellationTokenSource field that is non-null
 * only while a run is active. Every state change is followed by the matching Update…ActionState
 * call, which rebuilds button enablement from those fields. Results are downloaded into byte
 * arrays that the Save and Place handlers then write to disk or insert into a Rhino document.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;
using DaldaRen.RhinoAgent.Localization;
using Rhino;
using Rhino.DocObjects;

namespace DaldaRen.RhinoAgent
{
    internal sealed partial class AgentWindow
    {
        private async Task CaptureRegionSourceAsync()
        {
            try
            {
                // Declining the upload prompt leaves every existing source, URL and result
                // untouched.
                if (!ConfirmCaptureAssetUpload()) return;
                // Any failure here or in the capture, including a missing target document, lands
                // in the catch below and only updates the status text.
                var document = RequireTargetDocument();
                var captured = Capture.ViewCaptureService.Capture(document);
                // The region editor works from PNG bytes, so the preview bitmap is not kept.
                captured.Preview.Dispose();
                _regionSourcePng = captured.PngBytes;
                // Clearing the old URL and result means a later Generate uploads this new capture
                // rather than reusing a stale asset.
                _regionSourceAssetUrl = null;
                _regionResultPng = null;
                _regionEditor.SetImage(_regionSourcePng);
                _regionStatus.Text = "Saving capture to DaldaRen assets…";
                // This capture upload takes no cancel token, so the Cancel button cannot stop it.
                // After a document switch meanwhile, the capture is the previous document's and is dropped.
                var assetUrl = await _testSession.UploadPngAsync(captured.PngBytes);
                // Returning here also skips UpdateRegionActionState, so the buttons keep the state
                // they had before the upload.
                if (_documentSerialNumber != document.RuntimeSerialNumber) return;
                _regionSourceAssetUrl = assetUrl;
                _regionStatus.Text = "Private asset saved · Drag over the area to replace.";
                await RefreshAssetsAsync();
                UpdateRegionActionState();
            }
            catch (Exception ex)
            {
                _regionStatus.Text = "Capture failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Runs one region render at a time: confirm, upload the source if it has no asset URL yet,
        /// send the source URL, the base64 mask and the base64 source PNG with the prompt, then
        /// download the result into the editor.
        /// </summary>
        private async Task GenerateRegionRenderAsync()
        {
            var prompt = _regionPrompt.Text.Trim();
            // Unmet preconditions return silently; a non-null _regionCancellation means another
            // run is still active.
            if (_regionSourcePng is null || !_regionEditor.HasSelection || string.IsNullOrWhiteSpace(prompt) ||
                !_testSession.IsAuthenticated || string.IsNullOrWhiteSpace(_testSession.Token) || _regionCancellation is not null) return;
            var cancellation = new CancellationTokenSource();
            // The source is published before the confirmation dialog opens, so the buttons are
            // already disabled while the user decides.
            _regionCancellation = cancellation;
            var token = cancellation.Token;
            UpdateRegionActionState();
            try
            {
                if (!await ConfirmGenerationAsync("Region Rendering", "Partial Sketch Rendering", $"Selected viewport region\n{SummarizePrompt(prompt)}"))
                {
                    _regionStatus.Text = "Generation cancelled before submission";
                    return;
                }
                _regionResultPng = null;
                _regionStatus.Text = "Preparing saved Rhino asset…";
                // A URL left by the capture upload is reused; otherwise the PNG is uploaded here
                // with the cancel token and cached for the next run.
                var sourceUrl = _regionSourceAssetUrl ?? await _testSession.UploadPngAsync(_regionSourcePng, token);
                _regionSourceAssetUrl = sourceUrl;
                // The mask is taken from the editor's current selection at submission time.
                var maskPng = _regionEditor.CreateMaskPng();
                _regionStatus.Text = "Rendering selected region…";
                var result = await _rhinoAgentClient.RegionRenderAsync(_testSession.Token, sourceUrl, Convert.ToBase64String(maskPng),
                    Convert.ToBase64String(_regionSourcePng), prompt, token);
                _regionStatus.Text = "Downloading result…";
                _regionResultPng = await _rhinoAgentClient.DownloadAsync(result.Url, token);
                // The result replaces the source image in the editor, while _regionSourcePng still
                // holds the original capture for later runs.
                _regionEditor.SetImage(_regionResultPng);
                // Only an explicit false reports a failed asset save; any other value reports it
                // as saved.
                _regionStatus.Text = result.AssetSaved == false ? "Region render ready · Could not save to Assets" : "Region render ready · Saved to Assets";
                await RefreshAssetsAsync();
            }
            catch (OperationCanceledException)
            {
                _regionStatus.Text = "Region rendering cancelled";
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"DaldaRen region rendering failed: {ex}");
                _regionStatus.Text = "Region rendering failed: " + ex.Message;
            }
            finally
            {
                cancellation.Dispose();
                // The field is cleared only when it still refers to this run's source, so a newer
                // run's source is never cleared.
                if (ReferenceEquals(_regionCancellation, cancellation)) _regionCancellation = null;
                UpdateRegionActionState();
            }
        }

        private void SaveRegionResult()
        {
            if (_regionResultPng is null) return;
            // The default name carries the local time to the second in yyyyMMdd-HHmmss form; the
            // title is translated after construction.
            var save = new SaveFileDialog { Title = "Save DaldaRen region render", FileName = $"daldaren-region-{DateTime.Now:yyyyMMdd-HHmmss}.png" };
            save.Filters.Add(new FileFilter(PluginLocalization.Translate("PNG image"), ".png"));
            save.Title = PluginLocalization.Translate(save.Title);
            if (save.ShowDialog(this) != DialogResult.Ok) return;
            File.WriteAllBytes(save.FileName, _regionResultPng);
            _statusLabel.Text = "Saved " + Path.GetFileName(save.FileName);
        }

        private void PlaceRegionResult()
        {
            if (_regionResultPng is not { } bytes) return;
            var target = ChooseInsertionTargetDocument("DaldaRen region render");
            // A null target means no document was chosen and nothing is placed.
            if (target is not null) PlaceImageInRhino(target, bytes, "DaldaRen region render", "daldaren-region");
        }

        private void UpdateRegionActionState()
        {
            var isRunning = _regionCancellation is not null;
            // Generate needs an idle tool, a signed-in session, a source, a selection and a
            // non-blank prompt; the session token itself is checked only in
            // GenerateRegionRenderAsync.
            _regionGenerateButton.Enabled = !isRunning && _testSession.IsAuthenticated && _regionSourcePng is not null && _regionEditor.HasSelection && !string.IsNullOrWhiteSpace(_regionPrompt.Text);
            _regionCancelButton.Enabled = isRunning;
            _regionCaptureButton.Enabled = !isRunning;
            _regionSaveButton.Enabled = !isRunning && _regionResultPng is not null;
            _regionPlaceButton.Enabled = !isRunning && _regionResultPng is not null;
        }

        /// <summary>
        /// Same flow as the region capture, but the preview bitmap is kept for display and the file
        /// path is cleared, so Generate treats the source as a captured PNG.
        /// </summary>
        private async Task CaptureUpscaleSourceAsync()
        {
            try
            {
                if (!ConfirmCaptureAssetUpload()) return;
                var document = RequireTargetDocument();
                var captured = Capture.ViewCaptureService.Capture(document);
                _upscaleSourceBytes = captured.PngBytes;
                // A null path marks the source as a capture, which selects the PNG upload branch
                // in GenerateUpscaleAsync.
                _upscaleSourcePath = null;
                _upscaleSourceAssetUrl = null;
                _upscaleResultBytes = null;
                _upscalePreview.Image = captured.Preview;
                _upscaleStatus.Text = "Saving capture to DaldaRen assets…";
                var assetUrl = await _testSession.UploadPngAsync(captured.PngBytes);
                // After a document switch meanwhile, the capture is the previous document's and is dropped.
                if (_documentSerialNumber != document.RuntimeSerialNumber) return;
                _upscaleSourceAssetUrl = assetUrl;
                _upscaleStatus.Text = "Private asset · Current view from " + DisplayName(document);
                await RefreshAssetsAsync();
                UpdateUpscaleActionState();
            }
            catch (Exception ex)
            {
                _upscaleStatus.Text = "Capture failed: " + ex.Message;
            }
        }

        /// <summary>
        /// A chosen file keeps its path so that generation uploads the file itself; the bytes read
        /// here feed the preview and act as the "has source" flag for the Generate button.
        /// </summary>
        private void ChooseUpscaleSource()
        {
            var chooser = new OpenFileDialog { Title = "Choose an image to upscale", MultiSelect = false };
            chooser.Filters.Add(new FileFilter(PluginLocalization.Translate("Images"), ".png", ".jpg", ".jpeg", ".webp"));
            chooser.Title = PluginLocalization.Translate(chooser.Title);
            if (chooser.ShowDialog(this) != DialogResult.Ok) return;
            var sourceBytes = File.ReadAllBytes(chooser.FileName);
            _upscalePreview.Image = new Bitmap(new MemoryStream(sourceBytes));
            _upscaleSourceBytes = sourceBytes;
            _upscaleSourcePath = chooser.FileName;
            _upscaleSourceAssetUrl = null;
            _upscaleResultBytes = null;
            _upscaleStatus.Text = "Source · " + Path.GetFileName(chooser.FileName);
            UpdateUpscaleActionState();
        }

        private async Task GenerateUpscaleAsync()
        {
            if (_upscaleSourceBytes is null || !_testSession.IsAuthenticated || string.IsNullOrWhiteSpace(_testSession.Token) || _upscaleCancellation is not null) return;
            // Combo indexes are clamped into the array ranges: no selection (-1) maps to "min" and
            // "2k", and an index past the end maps to "high" or "8k".
            var creativity = new[] { "min", "low", "slight", "middle", "high" }[Math.Clamp(_upscaleCreativity.SelectedIndex, 0, 4)];
            var resolution = new[] { "2k", "4k", "8k" }[Math.Clamp(_upscaleResolution.SelectedIndex, 0, 2)];
            var costDetail = PluginLocalization.Translate(_upscaleCreativity.Items[Math.Clamp(_upscaleCreativity.SelectedIndex, 0, 4)].Text + " creativity");
            // Only "low" creativity adds the resolution to the cost line, matching
            // UpdateUpscaleActionState, which enables the resolution combo only for index 1; the
            // resolution is still sent on every request.
            if (creativity == "low") costDetail = resolution.ToUpperInvariant() + " · " + costDetail;
            var cancellation = new CancellationTokenSource();
            _upscaleCancellation = cancellation;
            var token = cancellation.Token;
            UpdateUpscaleActionState();
            try
            {
                if (!await ConfirmGenerationAsync("Image Upscaler", "DaldaRen Tile Upscale", costDetail))
                {
                    _upscaleStatus.Text = "Generation cancelled before submission";
                    return;
                }
                _upscaleResultBytes = null;
                _upscaleStatus.Text = "Uploading source image…";
                // A file source goes through Upload3DSourceAsync by path; a capture reuses its
                // cached asset URL or uploads its PNG bytes.
                var sourceUrl = _upscaleSourcePath is null
                    ? _upscaleSourceAssetUrl ?? await _testSession.UploadPngAsync(_upscaleSourceBytes, token)
                    : await _testSession.Upload3DSourceAsync(_upscaleSourcePath, token);
                // Only capture sources cache their URL, since file sources are uploaded again by
                // path on each run.
                if (_upscaleSourcePath is null) _upscaleSourceAssetUrl = sourceUrl;
                _upscaleStatus.Text = "Upscaling image…";
                var result = await _rhinoAgentClient.UpscaleAsync(_testSession.Token, sourceUrl, _upscalePrompt.Text.Trim(), creativity, resolution, token);
                _upscaleStatus.Text = "Downloading enhanced image…";
                _upscaleResultBytes = await _rhinoAgentClient.DownloadAsync(result.Url, token);
                _upscalePreview.Image = new Bitmap(new MemoryStream(_upscaleResultBytes));
                // As in region rendering, only an explicit false reports that the asset could not
                // be saved.
                _upscaleStatus.Text = result.AssetSaved == false
                    ? $"Upscale complete · {resolution.ToUpperInvariant()} · Could not save to Assets"
                    : $"Upscale complete · {resolution.ToUpperInvariant()} · Saved to Assets";
                await RefreshAssetsAsync();
            }
            catch (OperationCanceledException)
            {
                _upscaleStatus.Text = "Upscaling cancelled";
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"DaldaRen image upscaling failed: {ex}");
                _upscaleStatus.Text = "Upscaling failed: " + ex.Message;
            }
            finally
            {
                cancellation.Dispose();
                // Cleared only if this run still owns the field, so a newer run's source is never
                // cleared.
                if (ReferenceEquals(_upscaleCancellation, cancellation)) _upscaleCancellation = null;
                UpdateUpscaleActionState();
            }
        }

        private void SaveUpscaleResult()
        {
            if (_upscaleResultBytes is null) return;
            var save = new SaveFileDialog { Title = "Save upscaled image", FileName = $"daldaren-upscaled-{DateTime.Now:yyyyMMdd-HHmmss}.png" };
            save.Filters.Add(new FileFilter(PluginLocalization.Translate("PNG image"), ".png"));
            save.Title = PluginLocalization.Translate(save.Title);
            if (save.ShowDialog(this) != DialogResult.Ok) return;
            File.WriteAllBytes(save.FileName, _upscaleResultBytes);
            _statusLabel.Text = "Saved " + Path.GetFileName(save.FileName);
        }

        private void PlaceUpscaleResult()
        {
            if (_upscaleResultBytes is not { } bytes) return;
            var target = ChooseInsertionTargetDocument("DaldaRen upscaled image");
            if (target is not null) PlaceImageInRhino(target, bytes, "DaldaRen upscaled image", "daldaren-upscaled");
        }

        private void UpdateUpscaleActionState()
        {
            var isRunning = _upscaleCancellation is not null;
            // Index 1 is the "low" entry in the creativity array above, the only level whose
            // resolution the user may pick.
            var useCustomResolution = _upscaleCreativity.SelectedIndex == 1;
            _upscaleResolution.Enabled = !isRunning && useCustomResolution;
            _upscaleGenerateButton.Enabled = !isRunning && _testSession.IsAuthenticated && _upscaleSourceBytes is not null;
            _upscaleCancelButton.Enabled = isRunning;
            _upscaleCaptureButton.Enabled = !isRunning;
            _upscaleChooseButton.Enabled = !isRunning;
            _upscaleSaveButton.Enabled = !isRunning && _upscaleResultBytes is not null;
            _upscalePlaceButton.Enabled = !isRunning && _upscaleResultBytes is not null;
        }

        /// <summary>
        /// Stores the chosen file path for one map slot; only the Base Color choice replaces the
        /// material preview.
        /// </summary>
        private void ChooseMaterialMap(MaterialMap map)
        {
            var chooser = new OpenFileDialog { Title = "Choose " + MaterialMapDisplayName(map) + " map", MultiSelect = false };
            chooser.Filters.Add(new FileFilter(PluginLocalization.Translate("Texture images"), ".png", ".jpg", ".jpeg", ".tif", ".tiff", ".bmp"));
            chooser.Title = PluginLocalization.Translate(chooser.Title);
            if (chooser.ShowDialog(this) != DialogResult.Ok) return;
            SetMaterialMapPath(map, chooser.FileName);
            if (map == MaterialMap.BaseColor) _materialPreview.Image = new Bitmap(chooser.FileName);
            _materialStatus.Text = MaterialMapDisplayName(map) + " · " + Path.GetFileName(chooser.FileName);
            UpdateMaterialActionState();
        }

        private void SetMaterialMapPath(MaterialMap map, string path)
        {
            // Any value other than the four named maps falls through to the ambient occlusion
            // label, while the field switch below writes only the five listed cases.
            var label = map switch
            {
                MaterialMap.BaseColor => _materialBaseColorLabel,
                MaterialMap.Normal => _materialNormalLabel,
                MaterialMap.Roughness => _materialRoughnessLabel,
                MaterialMap.Metallic => _materialMetallicLabel,
                _ => _materialAoLabel
            };
            switch (map)
            {
                case MaterialMap.BaseColor: _materialBaseColorPath = path; break;
                case MaterialMap.Normal: _materialNormalPath = path; break;
                case MaterialMap.Roughness: _materialRoughnessPath = path; break;
                case MaterialMap.Metallic: _materialMetallicPath = path; break;
                case MaterialMap.AmbientOcclusion: _materialAoPath = path; break;
            }
            // The label gets the "no-localize" tag, then shows only the file name; the full path
            // lives in the matching field.
            label.Tag = "no-localize"; label.Text = Path.GetFileName(path);
        }

        /// <summary>
        /// Base Color and Ambient Occlusion get spaced names; other maps use the enum name, e.g.
        /// Normal becomes "Normal", before translation.
        /// </summary>
        private static string MaterialMapDisplayName(MaterialMap map) => PluginLocalization.Translate(map switch
        {
            MaterialMap.BaseColor => "Base Color",
            MaterialMap.AmbientOcclusion => "Ambient Occlusion",
            _ => map.ToString()
        });

        /// <summary>
        /// Throws InvalidOperationException when there is no Base Color map or no selected object,
        /// so callers must handle it; nothing is copied until both checks pass.
        /// </summary>
        private void ApplyPbrMaterial()
        {
            if (string.IsNullOrWhiteSpace(_materialBaseColorPath)) throw new InvalidOperationException("Choose a Base Color map first.");
            var document = RequireTargetDocument();
            var selectedObjects = document.Objects.GetSelectedObjects(false, false).ToArray();
            if (selectedObjects.Length == 0) throw new InvalidOperationException("Select at least one Rhino object first.");
            // Each application copies its maps into a fresh folder under local application data
            // named by a 32-character hex GUID, so textures from earlier applications are never
            // overwritten.
            var materialDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DaldaRen", "RhinoAgent", "materials", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(materialDirectory);
            // The null check repeats the Base Color precondition because CopyMaterialMap returns
            // null for blank paths.
            var baseColor = CopyMaterialMap(_materialBaseColorPath, materialDirectory, "base-color") ?? throw new InvalidOperationException("Choose a Base Color map first.");
            var normal = CopyMaterialMap(_materialNormalPath, materialDirectory, "normal");
            var roughness = CopyMaterialMap(_materialRoughnessPath, materialDirectory, "roughness");
            var metallic = CopyMaterialMap(_materialMetallicPath, materialDirectory, "metallic");
            var ao = CopyMaterialMap(_materialAoPath, materialDirectory, "ambient-occlusion");
            ApplyPbrMaterialToObjects(document, _materialName.Text.Trim(), selectedObjects, baseColor, normal, roughness, metallic, ao, out var message);
            _materialStatus.Text = message;
            _statusLabel.Text = "PBR material applied";
        }

        /// <summary>
        /// Builds one physically based material from the copied maps, adds it to the document and
        /// assigns it by index to each selected object inside a single undo record.
        /// </summary>
        private static void ApplyPbrMaterialToObjects(
            RhinoDoc document,
            string materialName,
            RhinoObject[] selectedObjects,
            string baseColor,
            string? normal,
            string? roughness,
            string? metallic,
            string? ambientOcclusion,
            out string message)
        {
            if (selectedObjects.Length == 0) throw new InvalidOperationException("Select at least one Rhino object first.");
            var undoRecord = document.BeginUndoRecord("Apply DaldaRen PBR material");
            try
            {
                var material = new Material { Name = materialName };
                // The material is converted before PhysicallyBased is read, so the texture slots
                // below are set on the PBR view.
                material.ToPhysicallyBased();
                var physical = material.PhysicallyBased;
                SetPbrTexture(physical, baseColor, TextureType.PBR_BaseColor);
                // The normal map is assigned to the Bump texture slot.
                SetPbrTexture(physical, normal, TextureType.Bump);
                SetPbrTexture(physical, roughness, TextureType.PBR_Roughness);
                SetPbrTexture(physical, metallic, TextureType.PBR_Metallic);
                SetPbrTexture(physical, ambientOcclusion, TextureType.PBR_AmbientOcclusion);
                // The PBR texture settings are synced into the legacy material fields before the
                // material is added.
                physical.SynchronizeLegacyMaterial();
                var materialIndex = document.Materials.Add(material);
                // A negative index means the material table rejected the material; no object has
                // been changed yet.
                if (materialIndex < 0) throw new InvalidOperationException("Rhino could not add the PBR material.");
                foreach (var selected in selectedObjects)
                {
                    var attributes = selected.Attributes.Duplicate();
                    // MaterialFromObject makes each object use its own material index rather than
                    // its layer's material.
                    attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                    attributes.MaterialIndex = materialIndex;
                    // If one object fails, objects before it keep the new material, the exception
                    // propagates and the finally block still closes the undo record.
                    if (!document.Objects.ModifyAttributes(selected.Id, attributes, quiet: true))
                        throw new InvalidOperationException($"Rhino could not apply the material to {selected.Id}.");
                }
                document.Views.Redraw();
                message = $"Applied “{material.Name}” to {selectedObjects.Length} object(s). Undo restores the previous assignment.";
            }
            finally
            {
                // The record is ended only when BeginUndoRecord returned a positive serial.
                if (undoRecord > 0) document.EndUndoRecord(undoRecord);
            }
        }

        /// <summary>
        /// Returns null for blank paths and otherwise the copied file's path; e.g. "Oak.PNG" with
        /// fileName "normal" becomes "normal.png" in the destination folder.
        /// </summary>
        private static string? CopyMaterialMap(string? sourcePath, string destinationFolder, string fileName)
        {
            if (string.IsNullOrWhiteSpace(sourcePath)) return null;
            var destination = Path.Combine(destinationFolder, fileName + Path.GetExtension(sourcePath).ToLowerInvariant());
            File.Copy(sourcePath, destination, overwrite: true);
            return destination;
        }

        private static void SetPbrTexture(PhysicallyBasedMaterial material, string? path, TextureType type)
        {
            // Blank paths leave that texture slot empty, which is how optional maps are skipped.
            if (string.IsNullOrWhiteSpace(path)) return;
            material.SetTexture(new Texture { FileName = path }, type);
        }

        private void UpdateMaterialActionState()
        {
            var target = TargetDocument;
            // Queries the live selection of the target document on every call, so Apply also needs
            // a non-blank Base Color path and a non-blank material name.
            var hasSelection = target is not null && target.Objects.GetSelectedObjects(false, false).Any();
            _materialApplyButton.Enabled = hasSelection &&
                !string.IsNullOrWhiteSpace(_materialBaseColorPath) && !string.IsNullOrWhiteSpace(_materialName.Text);
        }

        private void SelectTextImage(int index)
        {
            // Out-of-range indexes are ignored without changing the current selection.
            if (index < 0 || index >= _textImageResults.Count) return;
            _selectedTextImageIndex = index;
            _textImagePreview.Image = new Bitmap(new MemoryStream(_textImageResults[index]));
            // The position is shown 1-based: index 0 of three results reads "Selected 1 of 3".
            _textImageStatus.Text = $"Selected {index + 1} of {_textImageResults.Count} · {_textImageNames[index]}";
            UpdateTextImageActionState();
        }

        private void SaveSelectedTextImage()
        {
            if (_selectedTextImageIndex < 0 || _selectedTextImageIndex >= _textImageResults.Count) return;
            // The suggested file name comes from the stored name at the selected index.
            var save = new SaveFileDialog { Title = "Save DaldaRen image", FileName = Path.GetFileName(_textImageNames[_selectedTextImageIndex]) };
            save.Filters.Add(new FileFilter(PluginLocalization.Translate("Image"), ".png", ".jpg", ".jpeg", ".webp"));
            save.Title = PluginLocalization.Translate(save.Title);
            if (save.ShowDialog(this) != DialogResult.Ok) return;
            File.WriteAllBytes(save.FileName, _textImageResults[_selectedTextImageIndex]);
            _statusLabel.Text = "Saved " + Path.GetFileName(save.FileName);
        }

        private void PlaceSelectedTextImage()
        {
            if (_selectedTextImageIndex >= 0 && _selectedTextImageIndex < _textImageResults.Count)
            {
                // If the names list is shorter than the results, a fixed label is used for the
                // target-document prompt; the placed object always gets the generic label.
                var sourceName = _selectedTextImageIndex < _textImageNames.Count ? _textImageNames[_selectedTextImageIndex] : "DaldaRen generated image";
                var bytes = _textImageResults[_selectedTextImageIndex];
                var target = ChooseInsertionTargetDocument(sourceName);
                if (target is not null) PlaceImageInRhino(target, bytes, "DaldaRen generated image", "daldaren-text-image");
            }
        }

        private void ClearTextImageResults()
        {
            _textImagePreview.Image = null;
            _textImageGallery.Items.Clear();
            // Thumbnails are disposed before the list is cleared; resetting the index to -1
            // disables Save and Place.
            foreach (var thumbnail in _textImageThumbnails) thumbnail.Dispose();
            _textImageThumbnails.Clear(); _textImageResults.Clear(); _textImageNames.Clear(); _selectedTextImageIndex = -1;
            UpdateTextImageActionState();
        }

        private void UpdateTextImageActionState()
        {
            var isRunning = _textImageCancellation is not null;
            _textImageGenerateButton.Enabled = !isRunning && _testSession.IsAuthenticated && !string.IsNullOrWhiteSpace(_textImagePrompt.Text);
            _textImageCancelButton.Enabled = isRunning;
            _textImageSaveButton.Enabled = !isRunning && _selectedTextImageIndex >= 0;
            _textImagePlaceButton.Enabled = !isRunning && _selectedTextImageIndex >= 0;
        }

        /// <summary>
        /// Reaches the native control through the Eto handler's "Control" property by reflection
        /// and switches off its bezel, border, background and focus ring.
        /// </summary>
        private static void MakeNativeTextBoxBorderless(TextBox textBox)
        {
            try
            {
                var handler = textBox.Handler;
                var controlProperty = handler.GetType().GetProperty("Control");
                var nativeTextBox = controlProperty?.GetValue(handler);
                if (nativeTextBox is null) return;
                // Each property is set only if it exists, is writable and is a bool, so on
                // controls without these properties the loop changes nothing.
                foreach (var propertyName in new[] { "Bezeled", "Bordered", "DrawsBackground" })
                {
                    var property = nativeTextBox.GetType().GetProperty(propertyName);
                    if (property is { CanWrite: true } && property.PropertyType == typeof(bool)) property.SetValue(nativeTextBox, false);
                }
                var focusRingTypeProperty = nativeTextBox.GetType().GetProperty("FocusRingType");
                if (focusRingTypeProperty is { CanWrite: true } && focusRingTypeProperty.PropertyType.IsEnum)
                {
                    // The enum member named "None" is matched case-insensitively; if none exists,
                    // the focus ring is left alone.
                    var noneName = Enum.GetNames(focusRingTypeProperty.PropertyType).FirstOrDefault(name => name.Equals("None", StringComparison.OrdinalIgnoreCase));
                    if (noneName is not null) focusRingTypeProperty.SetValue(nativeTextBox, Enum.Parse(focusRingTypeProperty.PropertyType, noneName));
                }
            }
            catch (Exception ex) { RhinoApp.WriteLine("DaldaRen input styling fallback: " + ex.Message); }
        }

        /// <summary>
        /// Shows a confirmation listing feature, model, input, account plan and credits, and the
        /// cost line, then returns the user's choice.
        /// </summary>
        private async Task<bool> ConfirmGenerationAsync(string feature, string model, string inputSummary, string? estimatedCost = null)
        {
            var accountSummary = "Credits · Unavailable";
            try
            {
                // The profile lookup gets four seconds; on timeout or any error the summary stays
                // "Credits · Unavailable" and the dialog still opens.
                using var profileTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                var profile = await _testSession.GetProfileAsync(profileTimeout.Token);
                // Credits are formatted with N1, e.g. 1234 shows as "1,234.0" in an English
                // culture.
                accountSummary = $"Plan · {profile.Plan}\nCredits · {profile.Credits:N1}";
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("DaldaRen generation confirmation could not load credits: " + ex.Message);
            }
            var localizedFeature = PluginLocalization.Translate(feature);
            var localizedModel = PluginLocalization.Translate(model);
            var localizedAccountSummary = PluginLocalization.Translate(accountSummary);
            var featureLabel = PluginLocalization.Translate("Feature");
            var modelLabel = PluginLocalization.Translate("Model");
            var inputLabel = PluginLocalization.Translate("Input");
            var costPromise = PluginLocalization.Translate("Estimated cost · Calculated by DaldaRen when submitted");
            var question = PluginLocalization.Translate("Submit this generation task?");
            // The input summary is inserted untranslated; a null estimatedCost falls back to the
            // generic message that the cost is calculated on submission.
            var message = $"{featureLabel} · {localizedFeature}\n{modelLabel} · {localizedModel}\n{inputLabel} · {inputSummary}\n\n{localizedAccountSummary}\n{estimatedCost ?? costPromise}\n\n{question}";
            return ShowLocalizedConfirmation(message, PluginLocalization.Translate("Confirm DaldaRen generation"));
        }

        /// <summary>
        /// Registers a generated file in the asset history; with no session token it does nothing.
        /// </summary>
        private async Task TryRegisterAssetAsync(string taskId, string kind, string url, string mimeType, string fileName, string format,
            string feature, string title, CancellationToken cancellationToken, string? previewUrl = null)
        {
            if (string.IsNullOrWhiteSpace(_testSession.Token)) return;
            try
            {
                // The asset id is the feature lowercased with spaces turned to hyphens plus the
                // task id, e.g. "Image Upscaler" and "t1" give "image-upscaler-t1".
                await _rhinoAgentClient.RegisterAssetAsync(_testSession.Token, feature.ToLowerInvariant().Replace(' ', '-') + "-" + taskId,
                    kind, url, mimeType, fileName, format, feature, title, taskId, previewUrl, cancellationToken);
            }
            catch (Exception ex) { RhinoApp.WriteLine("DaldaRen generated asset could not be added to history: " + ex.Message); }
        }

        private static string SummarizePrompt(string prompt)
        {
            // A null separator splits on whitespace, so runs of spaces, tabs and newlines collapse
            // to single spaces.
            var compact = string.Join(" ", prompt.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            // Prompts up to 120 characters stay whole; longer ones keep 117 characters plus an
            // ellipsis, 118 in all.
            return compact.Length <= 120 ? compact : compact[..117] + "…";
        }
    }
}
