using DaldaRen.RhinoAgent.Core;
using Xunit;

namespace DaldaRen.RhinoAgent.Tests;

public class LocalizationCatalogTests
{
    /// <summary>
    /// One entry for each fallback: a direct hit, a whitespace value, a bare "{0}" template that
    /// wraps any text, an empty template value, and a template that swaps its placeholders.
    /// </summary>
    private static readonly LocalizationCatalog Catalog = new(new Dictionary<string, string>
    {
        ["Ready"] = "Bereit",
        ["Saved"] = " ",
        ["{0}"] = "«{0}»",
        ["Page {0}"] = "",
        ["Step {0} of {1}"] = "{1} Schritte, Schritt {0}"
    });

    [Fact]
    public void DirectEntriesWinBlankOnesFallThroughAndUnknownTextStays()
    {
        Assert.Equal("Bereit", Catalog.Translate("Ready"));
        // A whitespace-only value counts as missing, so "Saved" falls through to the "{0}"
        // template instead of showing blank.
        Assert.Equal("«Saved»", Catalog.Translate("Saved"));
        Assert.Equal("«Elsewhere»", Catalog.Translate("Elsewhere"));
        // "Page {0}" matches, but its empty value is skipped in favour of the catch-all template.
        Assert.Equal("«Page 3»", Catalog.Translate("Page 3"));
        // Without a catch-all entry, unknown text comes back unchanged.
        Assert.Equal("plain", new LocalizationCatalog(new Dictionary<string, string>()).Translate("plain"));
    }

    [Fact]
    public void TemplateValuesMayReorderTheirPlaceholders()
    {
        Assert.Equal("4 Schritte, Schritt 2", Catalog.Translate("Step 2 of 4"));
    }
}

public class TestApiRequestSignerTests
{
    // Expected values were computed outside .NET (Python hashlib) from the documented recipe.
    private static readonly Dictionary<string, string> Parameters = new() { ["b"] = "2", ["B"] = "1", ["a"] = "3" };

    [Fact]
    public void SignatureHeaderNameTakesTwoHashCharactersFromOffsetFive()
    {
        Assert.Equal("pn05", TestApiRequestSigner.CreateSignatureHeaderName("/api/rhino/login"));
    }

    [Fact]
    public void TokenSeedsTheSignatureAndParametersAreInOrdinalKeyOrder()
    {
        Assert.Equal("e4b987aaec92b24d2cb5dc557532fe59e31772959a391416215e3d70a9620dc9",
            TestApiRequestSigner.Sign("tok", "ignored", Parameters));
    }

    [Fact]
    public void VisitorCodeSeedsWithoutTokenAndLosesItsOuterCharacters()
    {
        Assert.Equal("bc76b4b1e2cb5c77ad8b852bb6e68acf76ba8e9fbafc20aa52c23f8f8cc7047d",
            TestApiRequestSigner.Sign("", "abcde", Parameters));
        Assert.Equal("3a8f5e2eb4c891186873f50947de9acf5b926407fff1d6427e4c433a9255357c",
            TestApiRequestSigner.Sign("", "ab", new Dictionary<string, string>()));
    }

    [Fact]
    public void JsonBodyHashIsPartOfTheSignature()
    {
        Assert.Equal("0cc4fa6fff7f1a424bef1f148700984a6a3139857c0a72762e456e29bd9d04c6",
            TestApiRequestSigner.Sign("tok", "", new Dictionary<string, string> { ["a"] = "1" }, "{\"x\":1}"));
    }
}

public class RhinoAgentToolCatalogTests
{
    [Fact]
    public void OnlyPluginToolsWriteAndWritersAndServerToolsNeedApproval()
    {
        var tools = RhinoAgentToolCatalog.All;
        // Every writer must be a plugin tool and need approval. Server tools need approval even
        // though they do not write.
        Assert.All(tools.Where(tool => tool.WritesDocument), tool =>
        {
            Assert.Equal(RhinoAgentToolLocation.Plugin, tool.Location);
            Assert.True(tool.RequiresApproval);
        });
        Assert.All(tools.Where(tool => tool.Location == RhinoAgentToolLocation.Server), tool => Assert.True(tool.RequiresApproval));
        // Sorted with the ordinal comparer so the expected list does not depend on the catalog's
        // declared order.
        Assert.Equal(
            ["rhino-apply-material", "rhino-import-model", "rhino-insert-image"],
            tools.Where(tool => tool.WritesDocument).Select(tool => tool.Id).Order(StringComparer.Ordinal));
    }
}
