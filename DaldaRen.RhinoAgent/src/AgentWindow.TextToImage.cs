/*
 * Runs a text-to-image request from the Text to Image panel. It checks sign-in, the prompt and
 * whether a generation is already running, then asks for cost confirmation before anything is
 * sent. Accepted requests clear the old results, submit the request, download at most four images
 * into the gallery, and refresh assets and the Me page. The _textImageCancellation slot is claimed
 * before the first await and released in finally only by the run that owns it.
 */
using Eto.Forms;
using Eto.Drawing;
using DaldaRen.RhinoAgent.Cloud;
using DaldaRen.RhinoAgent.Localization;
using Rhino;
using Rhino.FileIO;
using Rhino.Geometry;

namespace DaldaRen.RhinoAgent;

internal sealed partial class AgentWindow
{
    private async Task GenerateTextImagesAsync()
    {
        var prompt = _textImagePrompt.Text.Trim();
        if (!_testSession.IsAuthenticated || string.IsNullOrWhiteSpace(_testSession.Token))
        {
            _textImageStatus.Text = "Sign in on Me before generating images.";
            return;
        }
        if (string.IsNullOrWhiteSpace(prompt) || _textImageCancellation != null)
        {
            _textImageStatus.Text = string.IsNullOrWhiteSpace(prompt)
                ? "Enter a prompt first."
                : "Image generation is already in progress.";
            return;
        }
        // Claiming the slot before the confirmation dialog blocks a second click from starting
        // another generation while the dialog is open.
        var generationCancellation = new CancellationTokenSource();
        _textImageCancellation = generationCancellation;
        UpdateTextImageActionState();
        var ratio = _textImageRatio.SelectedValue?.ToString() ?? "1:1";
        // Clamping turns "no selection" (-1) into the first model and keeps any index inside the
        // list.
        var selectedModelIndex = Math.Clamp(
            _textImageModel.SelectedIndex,
            0,
            TextToImageModels.Length - 1);
        var model = TextToImageModels[selectedModelIndex];
        // The cast truncates any fraction, then the count is limited to 1–4, so 6 becomes 4 and 0
        // becomes 1.
        var count = Math.Clamp((int)_textImageCount.Value, 1, 4);
        var negativePrompt = _textImageNegativePrompt.Text.Trim();
        try
        {
            if (!await ConfirmGenerationAsync(
                    "Text to Image", model.Label,
                    $"{count} result(s) · {ratio}\n{SummarizePrompt(prompt)}",
                    _textImagePrice.Text))
            {
                _textImageStatus.Text = "Generation cancelled before submission";
                return;
            }
            var cancellationToken = generationCancellation.Token;
            // Earlier results are cleared only after the user confirms, so declining keeps the
            // current gallery.
            ClearTextImageResults();
            _textImageStatus.Text = "DaldaRen is generating candidates…";
            _statusLabel.Text = "Generating text-to-image candidates…";
            var generation = await _rhinoAgentClient.GenerateTextImagesAsync(
                _testSession.Token!, prompt, negativePrompt, ratio, model.Id, count,
                cancellationToken);
            var artifacts = generation.Artifacts;
            if (artifacts.Count == 0)
            {
                throw new InvalidOperationException("DaldaRen completed without returning an image.");
            }
            foreach (var artifact in artifacts.Take(4))
            {
                _textImageStatus.Text = $"Downloading candidate {_textImageResults.Count + 1} of {artifacts.Count}…";
                var bytes = await _rhinoAgentClient.DownloadAsync(artifact.Url, cancellationToken);
                _textImageResults.Add(bytes);
                _textImageNames.Add(artifact.FileName);
                var thumbnail = new Bitmap(new MemoryStream(bytes));
                _textImageThumbnails.Add(thumbnail);
                // The index is copied per iteration, so each gallery button selects its own image.
                var index = _textImageResults.Count - 1;
                var item = new Button
                {
                    Text = $"{index + 1}",
                    Image = thumbnail,
                    Width = 92,
                    Height = 68,
                    ToolTip = artifact.FileName
                };
                item.Click += (_, _) => SelectTextImage(index);
                _textImageGallery.Items.Add(item);
            }
            // At least one artifact was downloaded, so index 0 exists.
            SelectTextImage(0);
            // AssetSaveFailures counts results that were not saved to Assets, and the status shows
            // that count when it is above zero.
            _textImageStatus.Text = generation.AssetSaveFailures == 0
                ? $"Results ready: {_textImageResults.Count} · Saved to Assets"
                : $"Results ready: {_textImageResults.Count} · Not saved to Assets: {generation.AssetSaveFailures}";
            _statusLabel.Text = _textImageStatus.Text;
            await RefreshAssetsAsync();
            await RefreshMePageAsync();
        }
        catch (OperationCanceledException)
        {
            _textImageStatus.Text = "Image generation cancelled";
            _statusLabel.Text = _textImageStatus.Text;
        }
        catch (Exception exception)
        {
            RhinoApp.WriteLine($"DaldaRen text-to-image failed: {exception}");
            _textImageStatus.Text = "Generation failed: " + exception.Message;
            _statusLabel.Text = _textImageStatus.Text;
        }
        finally
        {
            generationCancellation.Dispose();
            if (ReferenceEquals(_textImageCancellation, generationCancellation))
            {
                _textImageCancellation = null;
            }
            UpdateTextImageActionState();
        }
    }
}
