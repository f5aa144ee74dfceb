/*
 * Builds four tab pages of the agent window: assets, AI render, image-to-3D generation and local
 * import. Each page wires its buttons to handlers elsewhere in the partial class and stacks
 * controls in TableLayouts inside width-constrained scrollable pages. The Hi3D helpers keep a
 * quality dropdown, type dropdown, fast-mode checkbox and price label in step. Configuring them
 * registers change handlers that recompute the cost estimate, and the refresh helpers rebuild
 * localized dropdown text while keeping each selection. While free 3D uses remain, the price label
 * shows only the reference-image coins instead of the full estimate.
 */
using System;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.FileIO;
using DaldaRen.RhinoAgent.Cloud;
using DaldaRen.RhinoAgent.Core;
using DaldaRen.RhinoAgent.Localization;

namespace DaldaRen.RhinoAgent;

internal sealed partial class AgentWindow : Form
{
    /// <summary>
    /// Subscribes handlers with += and builds a new page, so each call adds another set of handlers
    /// to the same shared buttons; build the page once.
    /// </summary>
    private TabPage CreateAssetsPage()
    {
        _assetRefreshButton.Click += async (_, _) => await RefreshAssetsAsync();
        // Scrolling back to the origin after loading the new selection brings the preview and
        // details into view. _assetPageScroll stays null until the callback passed to
        // CreateWidthConstrainedScrollablePage assigns it, so the null check guards selections
        // made before that.
        _assetList.SelectedIndexChanged += async (_, _) =>
        {
            await LoadSelectedAssetAsync();
            if (_assetPageScroll is not null)
                _assetPageScroll.ScrollPosition = new Point(0, 0);
        };
        _assetSaveButton.Click += async (_, _) => await SaveSelectedAssetAsync();
        _assetPlaceButton.Click += async (_, _) => await PlaceSelectedAssetAsync();
        // Only the import handler catches exceptions here. A failure is logged to the Rhino
        // command line, copied into three status labels, and clears the in-progress flag so
        // another import can start.
        _assetImportButton.Click += async (_, _) =>
        {
            try
            {
                await ImportSelectedAssetAsync();
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"DaldaRen asset import failed before starting: {ex}");
                _assetImportStatusLabel.Visible = true;
                _assetImportStatusLabel.Text = "Import failed: " + ex.Message;
                _assetStatusLabel.Text = _assetImportStatusLabel.Text;
                _statusLabel.Text = _assetImportStatusLabel.Text;
                _assetImportInProgress = false;
                // The ?. makes a missing selection yield null, and == true turns that into false,
                // so the button is re-enabled only for a "model3d" asset, compared
                // case-insensitively.
                _assetImportButton.Enabled = SelectedGenerationAsset?.Kind.Equals("model3d", StringComparison.OrdinalIgnoreCase) == true;
            }
        };
        _assetDeleteButton.Click += async (_, _) => await DeleteSelectedAssetAsync();
        StyleSecondary(_assetRefreshButton);
        StyleSecondary(_assetSaveButton);
        StylePrimary(_assetPlaceButton);
        StylePrimary(_assetImportButton);
        // The delete button keeps its click handler and layout row but starts hidden.
        _assetDeleteButton.Visible = false;

        var page = new TabPage { Text = "Assets" };
        var layout = new TableLayout { Spacing = new Size(0, 10) };
        layout.Rows.Add(FullWidth(CreateTitle("Assets", "Generated images and 3D models from every DaldaRen workflow.")));
        layout.Rows.Add(FullWidth(new TableLayout { Spacing = new Size(8, 0), Rows =
        {
            new TableRow(new TableCell(_assetRefreshButton), new TableCell { ScaleWidth = true })
        }}));
        layout.Rows.Add(FullWidth(_assetStatusLabel));
        layout.Rows.Add(FullWidth(_assetList));
        layout.Rows.Add(FullWidth(new FrostedSurface(new Padding(10)) { Content = _assetPreview }));
        layout.Rows.Add(FullWidth(_assetDetailLabel));
        layout.Rows.Add(FullWidth(new TableLayout { Spacing = new Size(8, 6), Rows =
        {
            new TableRow(new TableCell(_assetSaveButton), new TableCell(_assetPlaceButton), new TableCell(_assetImportButton), new TableCell { ScaleWidth = true }),
            new TableRow(new TableCell(_assetDeleteButton), new TableCell { ScaleWidth = true })
        }}));
        layout.Rows.Add(FullWidth(_assetImportStatusLabel));

        // The callback stores the scroll container so the selection handler above can reset its
        // position.
        page.Content = CreateWidthConstrainedScrollablePage(layout, scroll => _assetPageScroll = scroll);
        return page;
    }

    private TabPage CreateRenderPage()
    {
        // Items are appended on every call; index 2 makes "V3" the default.
        foreach (var version in new[] { "V1", "V2", "V3" })
            _renderVersion.Items.Add(version);
        _renderVersion.SelectedIndex = 2;
        var captureButton = CreateButton("Capture Current View", () => CaptureCurrentViewAsync());
        _renderButton.Click += async (_, _) => await RenderCurrentViewAsync();
        _cancelRenderButton.Click += async (_, _) => await CancelRenderAsync();
        // Each lambda reads the byte field when clicked, so it shows whatever capture or result is
        // current at that moment, not at page creation.
        _showCaptureButton.Click += (_, _) => ShowPreview(_capturedViewPng, "Captured Rhino view");
        _showResultButton.Click += (_, _) => ShowPreview(_renderResultBytes, "DaldaRen render result");
        // Save and place are synchronous and run through RunSafely rather than being awaited.
        _saveResultButton.Click += (_, _) => RunSafely(SaveRenderResult);
        _placeResultButton.Click += (_, _) => RunSafely(PlaceRenderResult);

        var page = new TabPage { Text = "Render" };
        var layout = new TableLayout { Spacing = new Size(0, 12) };
        layout.Rows.Add(FullWidth(CreateTitle("AI Render", "Capture the active Rhino viewport and send it to DaldaRen for rendering.")));
        layout.Rows.Add(FullWidth(new TableLayout { Spacing = new Size(8, 8), Rows =
        {
            new TableRow(new TableCell(captureButton), new TableCell(_renderButton), new TableCell { ScaleWidth = true })
        }}));
        layout.Rows.Add(FullWidth(_renderInputLabel));
        layout.Rows.Add(FullWidth(new TableLayout { Spacing = new Size(8, 0), Rows =
        {
            new TableRow(new TableCell(new Label { Text = "Model", VerticalAlignment = VerticalAlignment.Center, TextColor = MutedColor }), new TableCell(_renderVersion, true))
        }}));
        layout.Rows.Add(ExpandBoth(CreateCard(_preview)));
        layout.Rows.Add(FullWidth(new TableLayout { Spacing = new Size(8, 6), Rows =
        {
            new TableRow(new TableCell(_showCaptureButton), new TableCell(_showResultButton), new TableCell(_saveResultButton), new TableCell { ScaleWidth = true }),
            new TableRow(new TableCell(_placeResultButton), new TableCell(_cancelRenderButton), new TableCell { ScaleWidth = true })
        }}));
        layout.Rows.Add(FullWidth(new Label { Text = "Prompt / rendering brief", TextColor = InkColor }));
        layout.Rows.Add(FullWidth(_renderPrompt));
        page.Content = CreateWidthConstrainedScrollablePage(layout);
        return page;
    }

    private TabPage CreateGenerate3DPage()
    {
        // Image-to-3D passes 0 reference-image coins, while UpdateHi3DPrices prices the text-to-3D
        // panel with 1.
        ConfigureHi3DSettings(_image3DQuality, _image3DType, _image3DFastMode, _image3DPrice, 0m);

        var captureViewButton = CreateButton("Capture Rhino View", () => CaptureImageTo3DSourceAsync());
        var useAssetButton = CreateButton("Use Selected Asset", () => ChooseImageTo3DAssetAsync());
        var chooseImageButton = CreateButton("Choose Local Image", ChooseSourceImage);
        _imageTo3DButton.Click += async (_, _) => await Generate3DAsync();
        _cancel3DButton.Click += async (_, _) => await Cancel3DGenerationAsync();
        _import3DButton.Click += async (_, _) => await DownloadAndImport3DAsync();

        var page = new TabPage { Text = "Generate 3D" };
        var layout = new TableLayout { Spacing = new Size(0, 12) };
        layout.Rows.Add(FullWidth(CreateTitle("Image to 3D", "Choose a reference image, generate a model, then import the result into Rhino.")));
        layout.Rows.Add(FullWidth(new TableLayout { Spacing = new Size(8, 8), Rows =
        {
            new TableRow(new TableCell(captureViewButton), new TableCell(useAssetButton), new TableCell { ScaleWidth = true }),
            new TableRow(new TableCell(chooseImageButton), new TableCell(_imageTo3DButton), new TableCell(_cancel3DButton), new TableCell { ScaleWidth = true })
        }}));
        layout.Rows.Add(FullWidth(_imageInputLabel));
        layout.Rows.Add(FullWidth(CreateHi3DSettingsPanel(_image3DQuality, _image3DType, _image3DFastMode, _image3DPrice)));
        layout.Rows.Add(ExpandBoth(CreateCard(_imageTo3DPreview)));
        layout.Rows.Add(FullWidth(new TableLayout { Rows =
        {
            new TableRow(new TableCell(_import3DButton), new TableCell { ScaleWidth = true })
        }}));
        // An empty scaling row takes up leftover height so the rows above keep their natural size.
        layout.Rows.Add(new TableRow { ScaleHeight = true });
        page.Content = CreateWidthConstrainedScrollablePage(layout);
        return page;
    }

    /// <summary>
    /// Dropdowns are filled only when empty, so items already present are left alone, but the three
    /// change handlers are added on every call. Each handler closes over referenceImageCoins, so
    /// the same controls reused with a different value would get duplicate handlers. The final call
    /// fills the price label before the user changes anything.
    /// </summary>
    private void ConfigureHi3DSettings(
        DropDown quality,
        DropDown type,
        CheckBox fastMode,
        Label priceLabel,
        decimal referenceImageCoins)
    {
        if (quality.Items.Count == 0)
        {
            quality.Items.Add(PluginLocalization.Translate("Quality"));
            quality.Items.Add(PluginLocalization.Translate("Master"));
            quality.SelectedIndex = 0;
        }

        if (type.Items.Count == 0)
        {
            type.Items.Add(PluginLocalization.Translate("Textured"));
            type.Items.Add(PluginLocalization.Translate("Clay"));
            type.SelectedIndex = 0;
        }

        // ??= only replaces the indeterminate null state with unchecked and leaves an explicit
        // true or false untouched.
        fastMode.Checked ??= false;

        quality.SelectedIndexChanged += (_, _) => UpdateHi3DPrice(quality, type, fastMode, priceLabel, referenceImageCoins);
        type.SelectedIndexChanged += (_, _) => UpdateHi3DPrice(quality, type, fastMode, priceLabel, referenceImageCoins);
        fastMode.CheckedChanged += (_, _) => UpdateHi3DPrice(quality, type, fastMode, priceLabel, referenceImageCoins);
        UpdateHi3DPrice(quality, type, fastMode, priceLabel, referenceImageCoins);
    }

    /// <summary>
    /// Recomputes both panels with their fixed reference-image costs, 0 for image-to-3D and 1 for
    /// text-to-3D.
    /// </summary>
    private void UpdateHi3DPrices()
    {
        UpdateHi3DPrice(_image3DQuality, _image3DType, _image3DFastMode, _image3DPrice, 0m);
        UpdateHi3DPrice(_text3DQuality, _text3DType, _text3DFastMode, _text3DPrice, 1m);
    }

    /// <summary>
    /// Always computes an estimate, but while _remaining3DFreeUses is positive the free-use branch
    /// returns first and ignores it. For example, with 3 free uses and 1 reference coin the label
    /// reads "Estimated cost · 1 coin (Free 3D use · 3 remaining)". With 0 reference coins it reads
    /// "0 coins".
    /// </summary>
    private void UpdateHi3DPrice(
        DropDown quality,
        DropDown type,
        CheckBox fastMode,
        Label priceLabel,
        decimal referenceImageCoins)
    {
        var qualityValue = Hi3DQualityValue(quality);
        var typeValue = Hi3DTypeValue(type);
        Hi3DPrice price = Hi3DPricing.Estimate(qualityValue, typeValue, fastMode.Checked == true, referenceImageCoins);
        if (_remaining3DFreeUses > 0)
        {
            // The 0.# format drops a zero fraction, so 1 shows as "1" and 1.5 as "1.5".
            priceLabel.Text = referenceImageCoins > 0m
                ? $"{PluginLocalization.Translate("Estimated cost")} · {referenceImageCoins:0.#} {PluginLocalization.Translate("coin")} ({PluginLocalization.Translate("Free 3D use")} · {_remaining3DFreeUses} {PluginLocalization.Translate("remaining")})"
                : $"{PluginLocalization.Translate("Estimated cost")} · 0 {PluginLocalization.Translate("coins")} ({PluginLocalization.Translate("Free 3D use")} · {_remaining3DFreeUses} {PluginLocalization.Translate("remaining")})";
            return;
        }
        // This branch runs only when no free uses remain, so the full estimate from
        // Hi3DPricing.Estimate is shown.
        priceLabel.Text = $"{PluginLocalization.Translate("Estimated cost")} · {price.TotalCoins:0.#} {PluginLocalization.Translate("coins")}";
    }

    /// <summary>
    /// These map the selected index to fixed English values, independent of the translated item
    /// text. Any index other than 1, including -1 for no selection, falls back to the first option.
    /// </summary>
    private static string Hi3DQualityValue(DropDown quality) => quality.SelectedIndex == 1 ? "Master" : "Quality";
    private static string Hi3DTypeValue(DropDown type) => type.SelectedIndex == 1 ? "Clay" : "Textured";

    /// <summary>
    /// Rebuilds all four Hi3D dropdowns so their text follows the current translation, then
    /// recomputes both prices with the restored selections.
    /// </summary>
    private void RefreshHi3DOptionLabels()
    {
        RefreshDropDownLabels(_image3DQuality, "Quality", "Master");
        RefreshDropDownLabels(_text3DQuality, "Quality", "Master");
        RefreshDropDownLabels(_image3DType, "Textured", "Clay");
        RefreshDropDownLabels(_text3DType, "Textured", "Clay");
        UpdateHi3DPrices();
    }

    /// <summary>
    /// The old index is captured before Clear, then clamped to the range of the new items. For
    /// example, index 1 with two values stays 1, -1 becomes 0, and 5 becomes 1.
    /// </summary>
    private static void RefreshDropDownLabels(DropDown dropDown, params string[] values)
    {
        var selected = Math.Max(0, dropDown.SelectedIndex);
        dropDown.Items.Clear();
        foreach (var value in values)
            dropDown.Items.Add(PluginLocalization.Translate(value));
        dropDown.SelectedIndex = Math.Min(selected, values.Length - 1);
    }

    /// <summary>
    /// Index 0 is the "Ask each time" entry, so model i sits at index i + 1.
    /// TextToImageModels.Length is therefore the last valid index and serves as the clamp bound.
    /// </summary>
    private void RefreshAgentImageModelOptions()
    {
        var selected = Math.Max(0, _agentImageModel.SelectedIndex);
        _agentImageModel.Items.Clear();
        _agentImageModel.Items.Add(PluginLocalization.Translate("Ask each time"));
        foreach (var model in TextToImageModels)
            _agentImageModel.Items.Add(PluginLocalization.Translate(model.Label));
        _agentImageModel.SelectedIndex = Math.Min(selected, TextToImageModels.Length);
    }

    /// <summary>
    /// Only arranges the given controls with caption labels inside a card and wires no events.
    /// ConfigureHi3DSettings must be called on the same controls for the price label to update.
    /// </summary>
    private static Control CreateHi3DSettingsPanel(DropDown quality, DropDown type, CheckBox fastMode, Label priceLabel)
    {
        var settings = new TableLayout { Spacing = new Size(8, 8) };
        settings.Rows.Add(FullWidth(new Label
        {
            Text = "Hi3D generation settings",
            Font = new Font(SystemFont.Bold),
            TextColor = InkColor
        }));
        settings.Rows.Add(FullWidth(new Label { Text = "Quality", TextColor = MutedColor }));
        settings.Rows.Add(FullWidth(quality));
        settings.Rows.Add(FullWidth(new Label
        {
            Text = "Quality is faster and costs less; Master targets higher detail.",
            Wrap = WrapMode.Word,
            TextColor = MutedColor
        }));
        settings.Rows.Add(FullWidth(new Label { Text = "Result type", TextColor = MutedColor }));
        settings.Rows.Add(FullWidth(type));
        settings.Rows.Add(FullWidth(new Label
        {
            Text = "Textured includes textures; Clay focuses on geometry.",
            Wrap = WrapMode.Word,
            TextColor = MutedColor
        }));
        settings.Rows.Add(FullWidth(fastMode));
        settings.Rows.Add(FullWidth(priceLabel));
        settings.Rows.Add(FullWidth(new Label
        {
            Text = "Coins are charged according to the selected settings when generation starts.",
            Wrap = WrapMode.Word,
            TextColor = MutedColor
        }));
        return CreateCard(settings);
    }

    private TabPage CreateImportPage()
    {
        // ChooseAndImport is passed as a method group, unlike the async lambdas used for the
        // capture buttons.
        var importButton = CreateButton("Import GLB / OBJ", ChooseAndImport);

        var page = new TabPage { Text = "Import" };
        var layout = new TableLayout { Spacing = new Size(0, 12) };
        layout.Rows.Add(FullWidth(CreateTitle("Import Result", "Import a local DaldaRen result or test model into the active Rhino document.")));
        layout.Rows.Add(FullWidth(new TableLayout { Rows =
        {
            new TableRow(new TableCell(importButton), new TableCell { ScaleWidth = true })
        }}));
        layout.Rows.Add(FullWidth(new Label { Text = "Current selection", Font = new Font(SystemFont.Bold, 12), TextColor = InkColor }));
        // _selectionText is placed in a card that grows with the page, so long selection text gets
        // the remaining space.
        layout.Rows.Add(ExpandBoth(CreateCard(_selectionText)));
        page.Content = CreateWidthConstrainedScrollablePage(layout);
        return page;
    }
}
