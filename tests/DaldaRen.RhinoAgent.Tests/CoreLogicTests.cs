using DaldaRen.RhinoAgent.Core;
using Xunit;

namespace DaldaRen.RhinoAgent.Tests;

public class ConversationHistoryNavigationTests
{
    [Fact]
    public void SupersededRestoreIsNoLongerCurrentAndItsTokenIsCancelled()
    {
        using var navigation = new ConversationHistoryNavigation();
        // The first selection returns a restore ticket, and the navigation reports that a restore
        // is in progress.
        var first = navigation.SelectHistory("a")!;
        Assert.True(navigation.IsRestoring && navigation.IsCurrent(first));

        // A newer selection cancels the earlier ticket's token, and IsCurrent lets late results
        // from that restore be discarded.
        var second = navigation.SelectHistory("b")!;
        Assert.False(navigation.IsCurrent(first));
        Assert.True(first.CancellationToken.IsCancellationRequested);
        Assert.True(navigation.IsCurrent(second));

        // Starting a new conversation also cancels the pending restore and ends the restoring
        // state.
        navigation.StartNewConversation();
        Assert.True(second.CancellationToken.IsCancellationRequested);
        Assert.False(navigation.IsRestoring);
    }

    [Fact]
    public void EveryNavigationChangesTheRevisionAndTheShownConversationIsDeclined()
    {
        using var navigation = new ConversationHistoryNavigation();
        var revisions = new List<int> { navigation.Revision };
        navigation.StartNewConversation();
        revisions.Add(navigation.Revision);
        navigation.UseCreatedSession("a");
        revisions.Add(navigation.Revision);
        var restore = navigation.SelectHistory("b")!;
        revisions.Add(navigation.Revision);
        // Every navigation must yield a revision unlike all earlier ones, so a stale revision
        // never matches again.
        Assert.Equal(revisions.Count, revisions.Distinct().Count());

        navigation.Complete(restore);
        Assert.False(navigation.IsRestoring);
        Assert.Equal("b", navigation.SessionId);
        // Selecting the conversation already shown returns null and must leave the revision as it
        // was.
        Assert.Null(navigation.SelectHistory("b"));
        Assert.Equal(revisions[^1], navigation.Revision);
    }
}

public class Agent3DSettingsSelectionTests
{
    [Fact]
    public void CompleteOnlyOnceAllThreeSettingsAreChosenThroughEitherView()
    {
        // Model and texture are set, but fast mode is not, so the selection is incomplete and has
        // no price.
        var selection = new Agent3DSettingsSelection { ModelId = Agent3DSettingsSelection.MasterModelId, TextureType = Agent3DSettingsSelection.ClayType };
        Assert.False(selection.IsComplete);
        Assert.Null(selection.RequestPrice);
        Assert.Equal(("Master", "Clay"), (selection.Quality, selection.ResultType));

        // False still counts as a choice; only an unset value keeps the selection incomplete.
        selection.IsParallel = false;
        Assert.True(selection.IsComplete);
        Assert.Equal(selection.Estimate(true).TotalCoins, selection.RequestPrice);

        // The text-named setters must reach the same model and texture ids as setting the
        // properties directly.
        var other = new Agent3DSettingsSelection();
        other.SelectQuality("Quality");
        other.SelectResultType("Textured");
        other.SelectFastMode(true);
        Assert.True(other.IsComplete && other.IsParallel);
        Assert.Equal((Agent3DSettingsSelection.QualityModelId, Agent3DSettingsSelection.TexturedType), (other.ModelId, other.TextureType));
    }

    [Theory]
    [InlineData("Pick Quality or Master, Textured or Clay, and Fast Mode on or off.", true)]
    [InlineData("QUALITY / master · textured / CLAY · fast mode?", true)]
    [InlineData("Quality or Master, Textured or Clay?", false)]
    [InlineData("Masterful clayey textures in fast modes of quality", false)]
    public void RecognisesAReplyAskingForAllSettings(string text, bool expected)
    {
        Assert.Equal(expected, Agent3DSettingsSelection.IsSettingsQuestion(text));
    }
}

public class Hi3DPricingTests
{
    [Fact]
    public void PriceIsComposedFromQualityTypeFastModeAndReferenceImage()
    {
        var quality = Hi3DPricing.Estimate("Quality", "Textured", false, 0m);
        var master = Hi3DPricing.Estimate("Master", "Textured", false, 0m);
        var clay = Hi3DPricing.Estimate("Quality", "Clay", false, 0m);
        var fast = Hi3DPricing.Estimate("Quality", "Textured", true, 0m);
        var fromText = Hi3DPricing.Estimate("Quality", "Textured", false, 1m);

        Assert.True(quality.TotalCoins < master.TotalCoins);
        Assert.True(clay.TotalCoins < quality.TotalCoins);
        // Fast mode adds its coins on top of the base total.
        Assert.True(fast.FastModeCoins > 0 && fast.TotalCoins == quality.TotalCoins + fast.FastModeCoins);
        // The last argument adds straight to the total: 1m more gives exactly one more coin.
        Assert.Equal(quality.TotalCoins + 1m, fromText.TotalCoins);
    }
}

public class AgentChatTextFormatterTests
{
    private static readonly string[] Models = ["Nano Banana", "Seedream 4.5", "GPT Image 2"];

    [Fact]
    public void MarkdownBecomesPlainTextAndAListedModelChoiceIsLeftToTheCard()
    {
        var reply = "## Which model?\r\nPick **one**:\n- Nano Banana\n- Seedream 4.5\n* GPT Image 2\n\n\n\nThen I start.";
        // Heading and bold markers go and CRLF becomes LF. A list naming three or more known
        // models is removed entirely, and the run of blank lines collapses to one.
        Assert.Equal("Which model?\nPick one:\n\nThen I start.", AgentChatTextFormatter.Format(reply, Models));
    }

    [Fact]
    public void ListsNamingFewerThanThreeModelsStay()
    {
        // With fewer than three model names the list stays: bullets become "•" and backticks are
        // stripped.
        Assert.Equal("• Nano Banana\n• a quick sketch", AgentChatTextFormatter.Format("- Nano Banana\n- a `quick` sketch", Models));
    }
}

public class ImportPolicyAndGuardTests
{
    [Theory]
    [InlineData("model.glb", true)]
    [InlineData("C:/Models/Chair.OBJ", true)]
    [InlineData("scene.gltf", false)]
    [InlineData("archive.glb.zip", false)]
    [InlineData("noextension", false)]
    public void OnlyGlbAndObjAreSupported(string path, bool expected)
    {
        Assert.Equal(expected, ImportFilePolicy.IsSupported(path));
    }

    [Fact]
    public void GuardMatchesOnlyItsOwnDocument()
    {
        var guard = new DocumentOperationGuard(7);
        Assert.True(guard.Matches(7));
        Assert.False(guard.Matches(8));
        // A null document never matches.
        Assert.False(guard.Matches(null));
    }
}
