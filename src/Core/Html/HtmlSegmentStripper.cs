/*
 * Lets a provider without an HTML mode translate markup: ExtractAsync lists the text of every
 * non-blank text node in document order, and ReinsertAsync writes translations back into those
 * same nodes by position, leaving tags, attributes and whitespace-only text untouched.
 */
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;

namespace OptiLanguageMaster.Core.Html;

public static class HtmlSegmentStripper
{
    public static async Task<IReadOnlyList<string>> ExtractAsync(string html)
    {
        var nodes = await ParseFragmentAsync(html);
        return [.. TextNodes(nodes).Select(t => t.Data)];
    }

    /// <summary>
    /// translations[i] replaces the i-th text node that ExtractAsync would list for the same html.
    /// </summary>
    public static async Task<string> ReinsertAsync(string html, IReadOnlyList<string> translations)
    {
        var nodes = await ParseFragmentAsync(html);
        var textNodes = TextNodes(nodes).ToList();
        for (var i = 0; i < textNodes.Count; i++)
            textNodes[i].Data = translations[i];
        return string.Concat(nodes.Select(n => n.ToHtml()));
    }

    /// <summary>
    /// Parses the markup as the content of a body element, so a fragment gains no html, head or
    /// body wrapper of its own.
    /// </summary>
    internal static async Task<IReadOnlyList<INode>> ParseFragmentAsync(string html)
    {
        var parser = new HtmlParser();
        var document = await parser.ParseDocumentAsync(string.Empty);
        return [.. parser.ParseFragment(html, document.Body!)];
    }

    private static IEnumerable<IText> TextNodes(IEnumerable<INode> nodes) =>
        nodes.SelectMany(n => n.DescendantsAndSelf<IText>())
            .Where(t => !string.IsNullOrWhiteSpace(t.Data));
}
