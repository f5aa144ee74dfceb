/*
 * Runs the window's cloud jobs, an AI render of the captured Rhino view and Hi3D image-to-3D or
 * text-to-3D generation, and brings their results into Rhino. Each job takes the same path: it
 * returns early on missing input, missing sign-in or a job already running, claims its in-progress
 * flag and a cancellation source, asks the user to confirm, uploads its source, starts a service
 * task, polls until it finishes, registers the result as an asset and refreshes the lists, and its
 * finally block releases the slot. The cancel methods reach a running job through the stored
 * source and task id. A finished render stays in _renderResultBytes for preview, saving and
 * placing; a finished model's URL stays in _generatedModelUrl until it is downloaded, identified
 * by its content, unpacked if zipped and imported.
 */
using System.IO.Compression;
using Eto.Drawing;
using Eto.Forms;
using DaldaRen.RhinoAgent.Core;
using DaldaRen.RhinoAgent.Import;
using DaldaRen.RhinoAgent.Localization;
using Rhino;

namespace DaldaRen.RhinoAgent;

internal sealed partial class AgentWindow
{
    /// <summary>
    /// Renders the captured view's uploaded asset with the chosen model version and prompt. The
    /// capture is uploaded again only when its first upload failed.
    /// </summary>
    private async Task RenderCurrentViewAsync()
    {
        // _renderInProgress is the only re-entry guard, so a second click while a render runs does
        // nothing.
        if (_capturedViewPng is null || !_testSession.IsAuthenticated || string.IsNullOrWhiteSpace(_testSession.Token) || _renderInProgress) return;
        // The index is clamped like the upscale options, so -1 (nothing selected) renders with V1.
        var version = new[] { "V1", "V2", "V3" }[Math.Clamp(_renderVersion.SelectedIndex, 0, 2)];
        var prompt = _renderPrompt.Text.Trim();
        // The field lets CancelRenderAsync reach this source, and the local copy lets the finally
        // block dispose this run's source even if the field has changed by then.
        var cancellation = new CancellationTokenSource();
        _renderCancellation = cancellation;
        _renderInProgress = true;
        var token = cancellation.Token;
        // The buttons are updated before the first await, so they already show the render as
        // running.
        UpdateCloudActionState();
        try
        {
            // Declining returns before anything is uploaded or submitted; the finally block still
            // resets the flag and the buttons.
            if (!await ConfirmGenerationAsync("AI Render", "DaldaRen " + version, $"Captured Rhino view\n{SummarizePrompt(prompt)}"))
            {
                _statusLabel.Text = "Generation cancelled before submission";
                return;
            }
            // Clearing the previous result first leaves Save and Place with nothing to act on if
            // this run fails.
            _renderResultBytes = null;
            _statusLabel.Text = "Preparing saved Rhino asset…";
            // The URL is stored as soon as the upload returns, so a later render of the same
            // capture skips the upload even if this run fails further on.
            var sourceUrl = _capturedViewAssetUrl ?? await _testSession.UploadPngAsync(_capturedViewPng, token);
            _capturedViewAssetUrl = sourceUrl;
            _statusLabel.Text = "Submitting render…";
            // Storing the task id lets CancelRenderAsync also cancel the task on the service while
            // the poll below runs.
            _renderTaskId = await _testSession.StartGenerationAsync(GenerationWorkflow.RenderCurrentView, sourceUrl, prompt,
                new Dictionary<string, string> { ["model"] = version }, token);
            _statusLabel.Text = "DaldaRen is rendering…";
            var result = await _testSession.WaitForGenerationAsync(_renderTaskId, token);
            _statusLabel.Text = "Downloading render…";
            _renderResultBytes = await _rhinoAgentClient.DownloadAsync(result.Url, token);
            ShowPreview(_renderResultBytes, "DaldaRen render result");
            // Missing result fields fall back to defaults, e.g. task "abc" with no file name
            // registers as "daldaren-render-abc.png"; an empty prompt titles the asset "Rhino view
            // render".
            await TryRegisterAssetAsync(result.TaskId, "image", result.Url, result.MimeType ?? "image/png",
                result.FileName ?? $"daldaren-render-{result.TaskId}.png", result.Format ?? "png", "AI Render",
                string.IsNullOrWhiteSpace(prompt) ? "Rhino view render" : SummarizePrompt(prompt), token, result.PreviewUrl);
            _statusLabel.Text = "Render ready · Saved to Assets";
            await RefreshAssetsAsync();
        }
        catch (OperationCanceledException)
        {
            // A local cancel and a cancel reported by the service both end here.
            _statusLabel.Text = "Render cancelled";
        }
        catch (Exception ex)
        {
            // The full exception goes to the Rhino command line, while the status shows only its
            // message.
            RhinoApp.WriteLine($"DaldaRen render failed: {ex}");
            _statusLabel.Text = "Render failed: " + ex.Message;
        }
        finally
        {
            cancellation.Dispose();
            // The field is cleared only while it still holds this run's source, so a newer run's
            // source is not dropped.
            if (ReferenceEquals(_renderCancellation, cancellation)) _renderCancellation = null;
            _renderInProgress = false;
            // Clearing the id keeps a later cancel from targeting a finished task.
            _renderTaskId = null;
            UpdateCloudActionState();
        }
    }

    private Task CancelRenderAsync() => CancelGenerationTaskAsync(_renderCancellation, _renderTaskId);

    private Task Cancel3DGenerationAsync() => CancelGenerationTaskAsync(_generation3DCancellation, _generation3DTaskId);

    /// <summary>
    /// Stops waiting locally and cancels the task on the service; a task not submitted yet has no
    /// id, and then the local cancellation alone stops it.
    /// </summary>
    private async Task CancelGenerationTaskAsync(CancellationTokenSource? cancellation, string? taskId)
    {
        // The local cancel comes first, so the wait stops even if the service call below fails.
        cancellation?.Cancel();
        if (taskId is null) return;
        // A failed service cancel is only logged; the local cancellation has already taken effect.
        try { await _testSession.CancelGenerationAsync(taskId); }
        catch (Exception ex) { RhinoApp.WriteLine("DaldaRen could not cancel the task on the service: " + ex.Message); }
    }

    private void ShowPreview(byte[]? bytes, string title)
    {
        if (bytes is null) return;
        _preview.Image = new Bitmap(new MemoryStream(bytes));
        _statusLabel.Text = title;
    }

    private void SaveRenderResult()
    {
        if (_renderResultBytes is null) return;
        // The default name carries the local date and time to the second, so saves made in
        // different seconds get distinct defaults.
        var save = new SaveFileDialog { Title = "Save DaldaRen render", FileName = $"daldaren-render-{DateTime.Now:yyyyMMdd-HHmmss}.png" };
        save.Filters.Add(new FileFilter(PluginLocalization.Translate("PNG image"), ".png"));
        save.Title = PluginLocalization.Translate(save.Title);
        if (save.ShowDialog(this) != DialogResult.Ok) return;
        // The chosen path is written whole, replacing an existing file; I/O errors are not caught
        // here.
        File.WriteAllBytes(save.FileName, _renderResultBytes);
        _statusLabel.Text = "Saved " + Path.GetFileName(save.FileName);
    }

    private void PlaceRenderResult()
    {
        if (_renderResultBytes is not { } bytes) return;
        // A null target means no document was chosen, and nothing is placed.
        var target = ChooseInsertionTargetDocument("DaldaRen render");
        if (target is not null) PlaceImageInRhino(target, bytes, "DaldaRen render", "daldaren-render");
    }

    /// <summary>
    /// A null prompt is what selects the image-to-3D branches inside Generate3DAsync.
    /// </summary>
    private Task Generate3DAsync() =>
        Generate3DAsync(GenerationWorkflow.ImageTo3D, "Image to 3D", null, _image3DQuality, _image3DType, _image3DFastMode, _image3DPrice,
            status => _statusLabel.Text = status);

    /// <summary>
    /// Text-to-3D status goes to both its own tab label and the main status label.
    /// </summary>
    private Task GenerateTextTo3DAsync() =>
        Generate3DAsync(GenerationWorkflow.TextTo3D, "Text to 3D", _textTo3DPrompt.Text.Trim(), _text3DQuality, _text3DType, _text3DFastMode, _text3DPrice,
            status => _textTo3DStatus.Text = _statusLabel.Text = status);

    /// <summary>
    /// Generates a Hi3D model from the chosen source image (image to 3D) or from a prompt (text to
    /// 3D); both share the 3D task slot, so only one runs at a time.
    /// </summary>
    private async Task Generate3DAsync(GenerationWorkflow workflow, string feature, string? prompt, DropDown quality, DropDown type,
        CheckBox fastMode, Label priceLabel, Action<string> setStatus)
    {
        // The shared flag makes image to 3D and text to 3D block each other.
        if (_generation3DInProgress || !_testSession.IsAuthenticated || string.IsNullOrWhiteSpace(_testSession.Token)) return;
        // The path is copied now, so a new source chosen during the awaits does not change what is
        // uploaded.
        var sourcePath = _sourceImagePath;
        // Text to 3D has no source image; the image-to-3D source must not travel with its prompt.
        var sourceUrl = prompt is null ? _sourceImageAssetUrl : null;
        // Image to 3D needs a local path or an uploaded URL; text to 3D needs 1 to 1024 characters
        // of trimmed prompt, so an empty or 1025-character prompt returns without doing anything.
        if (prompt is null ? sourcePath is null && string.IsNullOrWhiteSpace(sourceUrl) : prompt.Length is 0 or > 1024) return;
        // The settings are read before confirmation; an indeterminate (null) Fast Mode check sends
        // "false".
        var settings = new Dictionary<string, string>
        {
            ["quality"] = Hi3DQualityValue(quality),
            ["resultType"] = Hi3DTypeValue(type),
            ["fastMode"] = fastMode.Checked == true ? "true" : "false"
        };
        var cancellation = new CancellationTokenSource();
        _generation3DCancellation = cancellation;
        _generation3DInProgress = true;
        // Clearing the URL means a failed run leaves DownloadAndImport3DAsync nothing to import.
        _generatedModelUrl = null;
        var token = cancellation.Token;
        UpdateCloudActionState();
        try
        {
            // The confirmation names the prompt summary, else the local file name, else "DaldaRen
            // asset" when only an uploaded URL exists.
            var input = prompt is not null ? SummarizePrompt(prompt) : sourcePath is not null ? Path.GetFileName(sourcePath) : "DaldaRen asset";
            if (!await ConfirmGenerationAsync(feature, $"Hi3D · {settings["quality"]} · {settings["resultType"]}", input, priceLabel.Text))
            {
                setStatus("Generation cancelled before submission");
                return;
            }
            // A local file is uploaded on every run, like the upscaler's chosen file.
            if (prompt is null && sourcePath is not null)
            {
                setStatus("Uploading source image…");
                // The fresh URL is used for this run only; _sourceImageAssetUrl keeps its value.
                sourceUrl = await _testSession.Upload3DSourceAsync(sourcePath, token);
            }
            setStatus("Submitting 3D generation…");
            _generation3DTaskId = await _testSession.StartGenerationAsync(workflow, sourceUrl, prompt, settings, token);
            setStatus("Hi3D is generating the model…");
            var result = await _testSession.WaitForGenerationAsync(_generation3DTaskId, token);
            // The URL is stored before registration, so the model stays importable even if
            // registration or the refreshes throw.
            _generatedModelUrl = result.Url;
            // Fallbacks are model/gltf-binary, "daldaren-3d-{task id}.glb" and "glb"; the asset is
            // described by the file name for an image source and by the prompt summary for text.
            await TryRegisterAssetAsync(result.TaskId, "model3d", result.Url, result.MimeType ?? "model/gltf-binary",
                result.FileName ?? $"daldaren-3d-{result.TaskId}.glb", result.Format ?? "glb", feature, prompt is null ? input : SummarizePrompt(prompt), token, result.PreviewUrl);
            setStatus("3D model ready · Import into Rhino");
            await RefreshAssetsAsync();
            await RefreshMePageAsync();
        }
        catch (OperationCanceledException)
        {
            setStatus("3D generation cancelled");
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"DaldaRen 3D generation failed: {ex}");
            setStatus("3D generation failed: " + ex.Message);
        }
        finally
        {
            cancellation.Dispose();
            if (ReferenceEquals(_generation3DCancellation, cancellation)) _generation3DCancellation = null;
            _generation3DInProgress = false;
            _generation3DTaskId = null;
            UpdateCloudActionState();
        }
    }

    /// <summary>
    /// Downloads the generated model, unpacks it when it is a package, and imports it into the
    /// chosen document in one undo step, then frames it.
    /// </summary>
    private async Task DownloadAndImport3DAsync()
    {
        if (_generation3DInProgress || _generatedModelUrl is not { Length: > 0 } url) return;
        // The download gets a unique temporary name with a neutral extension, since its type is
        // known only from its content afterwards.
        var downloadPath = Path.Combine(Path.GetTempPath(), $"daldaren-3d-download-{Guid.NewGuid():N}.bin");
        // These record what the finally block must remove: both paths are set only once
        // preparation succeeds, and imported decides whether an extracted package is kept.
        string? modelPath = null;
        string? extractedDirectory = null;
        var imported = false;
        try
        {
            var document = ChooseInsertionTargetDocument("DaldaRen 3D model");
            // Choosing no document returns before the download; the finally block still runs and
            // finds nothing to delete.
            if (document is null) return;
            _statusLabel.Text = "Downloading 3D model…";
            await _rhinoAgentClient.DownloadModelAsync(url, downloadPath);
            (modelPath, extractedDirectory) = PrepareGeneratedModelForImport(downloadPath);
            _statusLabel.Text = "Rhino is importing the 3D model…";
            imported = LocalModelImporter.Import(document, modelPath, out var message, out var bounds);
            _statusLabel.Text = _textTo3DStatus.Text = message;
            // Framing and selection follow only a successful import; the importer's message is
            // shown either way.
            if (imported) { FocusImportedModel(document, bounds); UpdateSelection(document, true); }
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"DaldaRen 3D import failed: {ex}");
            _statusLabel.Text = "Import failed: " + ex.Message;
        }
        finally
        {
            // As for asset imports, an extracted package stays after a successful import, since the
            // imported materials may refer to its texture files.
            try { File.Delete(downloadPath); } catch (IOException) { }
            // A plain GLB or OBJ was renamed away from downloadPath, so its renamed file is
            // deleted here; a model inside a package is left with its folder.
            if (extractedDirectory is null && modelPath is not null) try { File.Delete(modelPath); } catch (IOException) { }
            // A failed import removes the whole extracted folder.
            if (!imported && extractedDirectory is not null) try { Directory.Delete(extractedDirectory, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Tells a downloaded model's type from its content: the GLB magic, a zip package, or OBJ text.
    /// </summary>
    private static string DetectDownloadedModelExtension(string path)
    {
        using var stream = File.OpenRead(path);
        // Only the first 512 bytes are read, so an OBJ whose first "v " vertex line lies beyond
        // them is not recognised and this method throws.
        var head = new byte[512];
        var read = stream.Read(head);
        // A binary glTF file begins with the ASCII bytes "glTF".
        if (read >= 4 && head.AsSpan(0, 4).SequenceEqual("glTF"u8)) return ".glb";
        // A zip archive's local file header begins with "PK" followed by bytes 3 and 4.
        if (read >= 4 && head.AsSpan(0, 4).SequenceEqual("PK\u0003\u0004"u8)) return ".zip";
        var text = System.Text.Encoding.UTF8.GetString(head, 0, read);
        if (text.Split('\n').Any(line => line.TrimStart().StartsWith("v ", StringComparison.Ordinal))) return ".obj";
        throw new InvalidOperationException("The downloaded file is not a GLB, OBJ or zipped model package.");
    }

    /// <summary>
    /// A GLB or OBJ is used as it is, renamed to its extension so the importer accepts it; a zip
    /// package is extracted into a temporary folder (returned so the caller removes it) and its
    /// GLB, else its OBJ, is imported.
    /// </summary>
    private static (string ImportPath, string? ExtractedDirectory) PrepareGeneratedModelForImport(string downloadedPath)
    {
        // Unknown content throws here, before anything is moved, and reaches the caller's catch.
        var extension = DetectDownloadedModelExtension(downloadedPath);
        if (extension != ".zip")
        {
            var modelPath = Path.ChangeExtension(downloadedPath, extension);
            // For example "daldaren-3d-download-x.bin" becomes "daldaren-3d-download-x.glb", since
            // the importer goes by extension.
            if (modelPath != downloadedPath) File.Move(downloadedPath, modelPath, overwrite: true);
            return (modelPath, null);
        }
        var directory = Path.Combine(Path.GetTempPath(), $"daldaren-model-{Guid.NewGuid():N}");
        ZipFile.ExtractToDirectory(downloadedPath, directory);
        var files = Directory.GetFiles(directory, "*", SearchOption.AllDirectories);
        // All subfolders are searched, and any GLB wins over any OBJ.
        var model = files.FirstOrDefault(file => Path.GetExtension(file).Equals(".glb", StringComparison.OrdinalIgnoreCase))
            ?? files.FirstOrDefault(file => Path.GetExtension(file).Equals(".obj", StringComparison.OrdinalIgnoreCase));
        if (model is null)
        {
            // The folder is removed here because the caller receives no directory when this
            // throws.
            Directory.Delete(directory, true);
            throw new InvalidOperationException("The downloaded package does not contain a GLB or OBJ model.");
        }
        return (model, directory);
    }

    private static void CopyDirectory(string sourceDirectory, string targetDirectory)
    {
        Directory.CreateDirectory(targetDirectory);
        // File.Copy without overwrite throws when the target file already exists.
        foreach (var file in Directory.GetFiles(sourceDirectory))
            File.Copy(file, Path.Combine(targetDirectory, Path.GetFileName(file)));
        foreach (var directory in Directory.GetDirectories(sourceDirectory))
            CopyDirectory(directory, Path.Combine(targetDirectory, Path.GetFileName(directory)));
    }
}
