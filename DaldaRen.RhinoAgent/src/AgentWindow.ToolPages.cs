/*
 * Builds the five tool tabs of the agent window: Text to Image, Region Rendering, Image Upscaler,
 * PBR Material and Text to 3D. Each Create method fills its choice lists, hooks button and input
 * events to handlers elsewhere in the partial class, styles the buttons, then returns a TabPage
 * that wraps a TableLayout in CreateWidthConstrainedScrollablePage. The controls are fields shared
 * across the window, and every creator appends list items and subscribes with +=. Each creator
 * should therefore run once per window, or lists gain duplicate entries and clicks fire their
 * handler more than once.
 */
using System;
using System.Text.Json;
using Eto.Forms;
using Eto.Drawing;
using DaldaRen.RhinoAgent.Localization;

namespace DaldaRen.RhinoAgent
{
    internal sealed partial class AgentWindow : Form
    {
        /// <summary>
        /// Lists the text-to-image models and ratios, wires generate, cancel, save and place, and
        /// shows the starting price before returning the page.
        /// </summary>
        private TabPage CreateTextToImagePage()
        {
            // Items are added in TextToImageModels order, so a list index maps straight back to an
            // array entry; UpdateTextImagePrice relies on that mapping.
            foreach (var model in TextToImageModels)
                _textImageModel.Items.Add(PluginLocalization.Translate(model.Label));
            // Selects the fifth model entry as the default. This runs before the
            // SelectedIndexChanged handler is attached, so it does not refresh the price by
            // itself.
            _textImageModel.SelectedIndex = 4;
            // Ratio strings are added as-is, without translation, because they are numeric labels.
            foreach (var ratio in new[] { "1:1", "4:3", "3:4", "16:9", "9:16" }) _textImageRatio.Items.Add(ratio);
            _textImageRatio.SelectedIndex = 0;

            // Generation is awaited inside the handler. Cancel only signals
            // _textImageCancellation, and the null-conditional makes Cancel do nothing when no
            // generation has set that source.
            _textImageGenerateButton.Click += async (_, _) => await GenerateTextImagesAsync();
            _textImageCancelButton.Click += (_, _) => _textImageCancellation?.Cancel();
            // The synchronous Save and Place actions go through RunSafely, while Generate is
            // called directly as an async method.
            _textImageSaveButton.Click += (_, _) => RunSafely(SaveSelectedTextImage);
            _textImagePlaceButton.Click += (_, _) => RunSafely(PlaceSelectedTextImage);
            // Any edit to the prompt recomputes which text-image actions are enabled.
            _textImagePrompt.TextChanged += (_, _) => UpdateTextImageActionState();
            // Both the model and the result count feed the price, so a change to either one
            // recalculates the estimate.
            _textImageModel.SelectedIndexChanged += (_, _) => UpdateTextImagePrice();
            _textImageCount.ValueChanged += (_, _) => UpdateTextImagePrice();
            StylePrimary(_textImageGenerateButton); StylePrimary(_textImagePlaceButton);
            StyleSecondary(_textImageCancelButton); StyleSecondary(_textImageSaveButton);
            // An explicit first call is needed because the default selection at the top was set
            // before the price handlers were attached.
            UpdateTextImagePrice();

            // The preview row uses ExpandBoth, so it takes the leftover height. The candidate
            // gallery sits in a fixed 78-pixel scroll strip below it.
            return new TabPage(CreateWidthConstrainedScrollablePage(new TableLayout
            {
                Spacing = new Size(0, 10),
                Rows =
                {
                    FullWidth(CreateTitle("Text to Image", "Create image concepts, compare candidates, then save one or place it in Rhino.")),
                    FullWidth(new Label { Text = "Prompt", TextColor = InkColor }),
                    FullWidth(_textImagePrompt),
                    FullWidth(_textImageNegativePrompt),
                    FullWidth(new TableLayout { Spacing = new Size(8, 0), Rows = { new TableRow(new TableCell(new Label { Text = "Model", VerticalAlignment = VerticalAlignment.Center, TextColor = MutedColor }), new TableCell(_textImageModel, true)) } }),
                    FullWidth(new TableLayout { Spacing = new Size(8, 0), Rows = { new TableRow(new TableCell(new Label { Text = "Ratio", VerticalAlignment = VerticalAlignment.Center, TextColor = MutedColor }), _textImageRatio, new TableCell(new Label { Text = "Results", VerticalAlignment = VerticalAlignment.Center, TextColor = MutedColor }), _textImageCount, _textImageGenerateButton, _textImageCancelButton, new TableCell { ScaleWidth = true }) } }),
                    FullWidth(_textImagePrice),
                    FullWidth(_textImageStatus),
                    ExpandBoth(new FrostedSurface(new Padding(12)) { Content = _textImagePreview }),
                    FullWidth(new Scrollable { Border = BorderType.None, Height = 78, Content = _textImageGallery }),
                    FullWidth(new TableLayout { Spacing = new Size(8, 0), Rows = { new TableRow(_textImageSaveButton, _textImagePlaceButton, new TableCell { ScaleWidth = true }) } })
                }
            }, null))
            { Text = "Text to Image" };
        }

        /// <summary>
        /// Maps the selected model to a per-image coin cost, multiplies it by the result count, and
        /// writes a translated estimate into _textImagePrice.
        /// </summary>
        private void UpdateTextImagePrice()
        {
            // The index is clamped so that -1 (nothing selected) or an out-of-range index still
            // maps to a real entry instead of throwing. Matching uses the lower-cased Id, so
            // the case labels below must stay lower-case to match.
            var model = TextToImageModels[Math.Clamp(_textImageModel.SelectedIndex, 0, TextToImageModels.Length - 1)].Id.ToLowerInvariant();
            // Constant patterns match whole strings only, so "nano banana pro" never falls into
            // "nano banana". Any Id not listed costs 0.1. Example: "nano banana pro" with 3
            // results gives 10 × 3 = 30.
            decimal cost = model switch
            {
                "gpt image 2.5 sunburst" or "gpt image 2.5 flare" => 1.2m,
                "qwen image 3.0" => 7m,
                "qwen image 3.0 pro" => 10m,
                "gpt image 2" => 1m,
                "nano banana 2" => 6m,
                "nano banana pro" => 10m,
                "nano banana" => 6m,
                "seedream 5.0 pro" => 6m,
                "seedream 4.5" => 6m,
                "seedream 4.0" => 5m,
                "v3" => 0.6m,
                _ => 0.1m
            };
            // The cast drops any fraction, and the clamp keeps the count between 1 and 4. A value
            // of 0 counts as 1, and 7 counts as 4.
            int count = Math.Clamp((int)_textImageCount.Value, 1, 4);
            // The "0.#" format shows at most one decimal. For "gpt image 2.5 flare" with 3 results
            // the total is 3.6 and the breakdown reads (1.2 × 3), while a whole total such as 30
            // prints without a decimal point.
            _textImagePrice.Text = $"{PluginLocalization.Translate("Estimated cost")} · {(cost * count):0.#} {PluginLocalization.Translate("coins")} ({cost:0.#} × {count})";
        }

        /// <summary>
        /// Wires capture, generate, cancel, save and place for region rendering around the
        /// rectangle editor, then lays out the page.
        /// </summary>
        private TabPage CreateRegionRenderPage()
        {
            // Capture and generate are awaited async calls. Cancel only signals
            // _regionCancellation, if one exists.
            _regionCaptureButton.Click += async (_, _) => await CaptureRegionSourceAsync();
            _regionGenerateButton.Click += async (_, _) => await GenerateRegionRenderAsync();
            _regionCancelButton.Click += (_, _) => _regionCancellation?.Cancel();
            _regionSaveButton.Click += (_, _) => RunSafely(SaveRegionResult);
            _regionPlaceButton.Click += (_, _) => RunSafely(PlaceRegionResult);
            _regionPrompt.TextChanged += (_, _) => UpdateRegionActionState();
            // A new selection in the region editor rechecks the action state, just as prompt edits
            // do, so availability follows both inputs.
            _regionEditor.SelectionChanged += (_, _) => UpdateRegionActionState();
            StyleSecondary(_regionCaptureButton);
            StylePrimary(_regionGenerateButton);
            StyleSecondary(_regionCancelButton);
            StyleSecondary(_regionSaveButton);
            StylePrimary(_regionPlaceButton);
            // The editor row expands to fill the space. Actions are split into two rows: capture,
            // generate and cancel first, then save and place.
            return new TabPage(CreateWidthConstrainedScrollablePage(new TableLayout
            {
                Spacing = new Size(0, 10),
                Rows =
                {
                    FullWidth(CreateTitle("Region Rendering", "Drag a rectangle over the part of the Rhino view you want DaldaRen to replace.")),
                    ExpandBoth(new FrostedSurface(new Padding(10)) { Content = _regionEditor }),
                    FullWidth(_regionStatus),
                    FullWidth(new Label { Text = "Describe the replacement", TextColor = InkColor }),
                    FullWidth(_regionPrompt),
                    FullWidth(new TableLayout
                    {
                        Spacing = new Size(8, 6),
                        Rows =
                        {
                            new TableRow(_regionCaptureButton, _regionGenerateButton, _regionCancelButton, new TableCell { ScaleWidth = true }),
                            new TableRow(_regionSaveButton, _regionPlaceButton, new TableCell { ScaleWidth = true })
                        }
                    })
                }
            }, null))
            { Text = "Region Rendering" };
        }

        /// <summary>
        /// Fills the creativity and resolution lists, wires the upscale actions, and builds the
        /// upscaler page.
        /// </summary>
        private TabPage CreateUpscalePage()
        {
            // Creativity labels go through translation, while resolution labels like "2K" are
            // added unchanged.
            foreach (var creativity in new[] { "Minimum", "Low", "Slight", "Medium", "High" })
                _upscaleCreativity.Items.Add(PluginLocalization.Translate(creativity));
            foreach (var resolution in new[] { "2K", "4K", "8K" }) _upscaleResolution.Items.Add(resolution);
            // The defaults are the second creativity level, "Low", and the first resolution, "2K".
            _upscaleCreativity.SelectedIndex = 1;
            _upscaleResolution.SelectedIndex = 0;

            // A source image comes either from a capture (awaited) or from ChooseUpscaleSource,
            // which runs through RunSafely.
            _upscaleCaptureButton.Click += async (_, _) => await CaptureUpscaleSourceAsync();
            _upscaleChooseButton.Click += (_, _) => RunSafely(ChooseUpscaleSource);
            _upscaleGenerateButton.Click += async (_, _) => await GenerateUpscaleAsync();
            _upscaleCancelButton.Click += (_, _) => _upscaleCancellation?.Cancel();
            _upscaleSaveButton.Click += (_, _) => RunSafely(SaveUpscaleResult);
            _upscalePlaceButton.Click += (_, _) => RunSafely(PlaceUpscaleResult);
            // Only a creativity change rechecks the upscale action state. A resolution change has
            // no handler here.
            _upscaleCreativity.SelectedIndexChanged += (_, _) => UpdateUpscaleActionState();
            StyleSecondary(_upscaleCaptureButton);
            StyleSecondary(_upscaleChooseButton);
            StylePrimary(_upscaleGenerateButton);
            StyleSecondary(_upscaleCancelButton);
            StyleSecondary(_upscaleSaveButton);
            StylePrimary(_upscalePlaceButton);

            return new TabPage(CreateWidthConstrainedScrollablePage(new TableLayout
            {
                Spacing = new Size(0, 10),
                Rows =
                {
                    FullWidth(CreateTitle("Image Upscaler", "Increase resolution while preserving or creatively enhancing image details.")),
                    ExpandBoth(new FrostedSurface(new Padding(10)) { Content = _upscalePreview }),
                    FullWidth(_upscaleStatus),
                    FullWidth(new TableLayout
                    {
                        Spacing = new Size(8, 0),
                        Rows = { new TableRow(_upscaleCaptureButton, _upscaleChooseButton, new TableCell { ScaleWidth = true }) }
                    }),
                    FullWidth(new Label { Text = "Optional enhancement guidance", TextColor = InkColor }),
                    FullWidth(_upscalePrompt),
                    FullWidth(new TableLayout
                    {
                        Spacing = new Size(8, 0),
                        Rows = { new TableRow(new TableCell(new Label { Text = "Creativity", VerticalAlignment = VerticalAlignment.Center, TextColor = MutedColor }), _upscaleCreativity, new TableCell(new Label { Text = "Resolution", VerticalAlignment = VerticalAlignment.Center, TextColor = MutedColor }), _upscaleResolution, _upscaleGenerateButton, _upscaleCancelButton, new TableCell { ScaleWidth = true }) }
                    }),
                    FullWidth(new TableLayout
                    {
                        Spacing = new Size(8, 0),
                        Rows = { new TableRow(_upscaleSaveButton, _upscalePlaceButton, new TableCell { ScaleWidth = true }) }
                    })
                }
            }, null))
            { Text = "Image Upscaler" };
        }

        /// <summary>
        /// Builds the PBR material page: one row per texture map, a name field, and an Apply button
        /// that calls ApplyPbrMaterial.
        /// </summary>
        private TabPage CreateMaterialPage()
        {
            // Local helper that creates a secondary-styled button whose click runs the given
            // chooser through RunSafely. The page uses it for each of its five map rows.
            Button MapButton(string title, Action choose)
            {
                var button = new Button { Text = title };
                button.Click += (_, _) => RunSafely(choose);
                StyleSecondary(button);
                return button;
            }
            // Editing the material name rechecks whether Apply is available.
            _materialApplyButton.Click += (_, _) => RunSafely(ApplyPbrMaterial);
            _materialName.TextChanged += (_, _) => UpdateMaterialActionState();
            StylePrimary(_materialApplyButton);
            return new TabPage(CreateWidthConstrainedScrollablePage(new TableLayout
            {
                Spacing = new Size(0, 10),
                Rows =
                {
                    FullWidth(CreateTitle("PBR Material", "Build a Rhino 8 material from texture maps and apply it to the current selection.")),
                    ExpandBoth(new FrostedSurface(new Padding(10)) { Content = _materialPreview }),
                    FullWidth(_materialName),
                    FullWidth(CreateMaterialMapRow(MapButton("Base Color", () => ChooseMaterialMap(MaterialMap.BaseColor)), _materialBaseColorLabel)),
                    FullWidth(CreateMaterialMapRow(MapButton("Normal", () => ChooseMaterialMap(MaterialMap.Normal)), _materialNormalLabel)),
                    FullWidth(CreateMaterialMapRow(MapButton("Roughness", () => ChooseMaterialMap(MaterialMap.Roughness)), _materialRoughnessLabel)),
                    FullWidth(CreateMaterialMapRow(MapButton("Metallic", () => ChooseMaterialMap(MaterialMap.Metallic)), _materialMetallicLabel)),
                    FullWidth(CreateMaterialMapRow(MapButton("Ambient Occlusion", () => ChooseMaterialMap(MaterialMap.AmbientOcclusion)), _materialAoLabel)),
                    FullWidth(new TableLayout
                    {
                        Spacing = new Size(8, 0),
                        Rows = { new TableRow(_materialApplyButton, new TableCell { ScaleWidth = true }) }
                    }),
                    FullWidth(_materialStatus)
                }
            }, null))
            { Text = "PBR Material" };
        }

        /// <summary>
        /// Places a map button beside its value label. Passing true gives the label cell the
        /// scaling width, so the label takes the remaining width and the button keeps its natural
        /// size.
        /// </summary>
        private static Control CreateMaterialMapRow(Control button, Label valueLabel)
        {
            return new TableLayout
            {
                Spacing = new Size(9, 0),
                Rows =
                {
                    new TableRow(
                        new TableCell(button),
                        new TableCell(valueLabel, true))
                }
            };
        }

        /// <summary>
        /// Sets up the Hi3D settings controls and their price label, wires the text-to-3D actions,
        /// and adds a centered preview card below the inputs.
        /// </summary>
        private TabPage CreateTextTo3DPage()
        {
            // The quality, type, fast-mode and price controls are handed to ConfigureHi3DSettings
            // together with the constant 1m. CreateHi3DSettingsPanel later lays out the same four
            // controls.
            ConfigureHi3DSettings(_text3DQuality, _text3DType, _text3DFastMode, _text3DPrice, 1m);
            _textTo3DButton.Click += async (_, _) => await GenerateTextTo3DAsync();
            // Unlike the other tabs, Cancel here awaits Cancel3DGenerationAsync instead of only
            // signalling a cancellation source.
            _textTo3DCancelButton.Click += async (_, _) => await Cancel3DGenerationAsync();
            _textTo3DImportButton.Click += async (_, _) => await DownloadAndImport3DAsync();
            // Prompt edits refresh the shared UpdateCloudActionState, not a state method specific
            // to this tab.
            _textTo3DPrompt.TextChanged += (_, _) => UpdateCloudActionState();
            StylePrimary(_textTo3DButton);
            StyleSecondary(_textTo3DCancelButton);
            StylePrimary(_textTo3DImportButton);

            var layout = new TableLayout
            {
                Spacing = new Size(0, 12),
                Rows =
                {
                    FullWidth(CreateTitle("Text to 3D", "Describe one standalone object. DaldaRen creates a reference image, then Hi3D generates a textured GLB.")),
                    FullWidth(new Label { Text = "Object description", TextColor = InkColor }),
                    FullWidth(_textTo3DPrompt),
                    FullWidth(new Label{Text="Up to 1024 characters · Reference image → Hi3D v3.0",TextColor=MutedColor}),
                    FullWidth(CreateHi3DSettingsPanel(_text3DQuality,_text3DType,_text3DFastMode,_text3DPrice)),
                    FullWidth(new TableLayout
                    {
                        Spacing = new Size(8, 0),
                        Rows = { new TableRow(_textTo3DButton, _textTo3DCancelButton, new TableCell { ScaleWidth = true }) }
                    })
                }
            };

            // Fixed at 240 pixels high. The empty scaling rows at the top and bottom center the
            // label, status and import button vertically.
            var preview = new FrostedSurface(new Padding(18)) { Height = 240 };
            // The Import button sits between two scaling cells, which centers it horizontally in
            // the card rather than placing it in the action row.
            preview.Content = new TableLayout
            {
                Spacing = new Size(0, 9),
                Rows =
                {
                    new TableRow { ScaleHeight = true },
                    FullWidth(new Label
                    {
                        Text = "3D",
                        TextAlignment = TextAlignment.Center,
                        Font = new Font(SystemFont.Bold, 34f),
                        TextColor = AccentColor
                    }),
                    FullWidth(_textTo3DStatus),
                    FullWidth(new TableLayout
                    {
                        Rows = { new TableRow(
                            new TableCell { ScaleWidth = true },
                            _textTo3DImportButton,
                            new TableCell { ScaleWidth = true }
                        ) }
                    }),
                    new TableRow { ScaleHeight = true }
                }
            };
            // The preview is added after the initializer, so it becomes the last row, below the
            // generate and cancel buttons.
            layout.Rows.Add(FullWidth(preview));

            // As on the other tabs, the layout is passed to CreateWidthConstrainedScrollablePage
            // with null as the second argument.
            return new TabPage(CreateWidthConstrainedScrollablePage(layout, null))
            { Text = "Text to 3D" };
        }
    }
}
