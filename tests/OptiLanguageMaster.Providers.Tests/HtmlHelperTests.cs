/*
 * The HTML helpers that let providers translate markup text by text and check that the markup
 * came back whole.
 */
using OptiLanguageMaster.Core.Html;

namespace OptiLanguageMaster.Providers.Tests;

public sealed class HtmlHelperTests
{
    /// <summary>
    /// The "\n " between &lt;/p&gt; and &lt;ul&gt; is whitespace-only, so the stripper skips it and
    /// lists four texts rather than five. The class attribute gives the validator an attribute to
    /// compare.
    /// </summary>
    private const string Nested = "<div class=\"x\"><p>Hello <b>bold</b> world</p>\n <ul><li>One</li></ul></div>";

    [Fact]
    public async Task StripperExtractsTextNodesInOrderAndReinsertsByPosition()
    {
        var texts = await HtmlSegmentStripper.ExtractAsync(Nested);
        // The four translations line up with the four extracted texts by position.
        var rebuilt = await HtmlSegmentStripper.ReinsertAsync(Nested, ["Bonjour ", "gras", " monde", "Un"]);

        Assert.Equal(["Hello ", "bold", " world", "One"], texts);
        // The skipped "\n " node and the class attribute come back unchanged.
        Assert.Equal("<div class=\"x\"><p>Bonjour <b>gras</b> monde</p>\n <ul><li>Un</li></ul></div>", rebuilt);
    }

    [Fact]
    public async Task StripperLeavesMarkupWithoutTextAsItIs()
    {
        const string html = "<p><img src=\"a.png\"><br></p>";

        Assert.Empty(await HtmlSegmentStripper.ExtractAsync(html));
        // An empty list is enough, because no text node is there to replace.
        Assert.Equal(html, await HtmlSegmentStripper.ReinsertAsync(html, []));
    }

    /// <summary>
    /// The first case changes only the text, so it passes. The second drops &lt;b&gt;, so the
    /// children of &lt;p&gt; differ in count. The third changes only the class value.
    /// </summary>
    [Theory]
    [InlineData("<div class=\"x\"><p>Salut <b>gras</b> monde</p>\n <ul><li>Un</li></ul></div>", true)]
    [InlineData("<div class=\"x\"><p>Salut gras monde</p>\n <ul><li>Un</li></ul></div>", false)]
    [InlineData("<div class=\"y\"><p>Hello <b>bold</b> world</p>\n <ul><li>One</li></ul></div>", false)]
    public async Task ValidatorComparesElementsAndAttributesButNotText(string translated, bool expected) =>
        Assert.Equal(expected, await HtmlStructureValidator.IsStructurallyEquivalentAsync(Nested, translated));
}
