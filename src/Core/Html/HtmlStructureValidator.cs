/*
 * Checks that a translation kept the source's markup: the same elements, nested and ordered the
 * same way, with the same attributes and values. Text and comments may differ freely.
 */
using AngleSharp.Dom;

namespace OptiLanguageMaster.Core.Html;

public static class HtmlStructureValidator
{
    public static async Task<bool> IsStructurallyEquivalentAsync(string source, string translated)
    {
        var sourceNodes = await HtmlSegmentStripper.ParseFragmentAsync(source);
        var translatedNodes = await HtmlSegmentStripper.ParseFragmentAsync(translated);
        return SameElements(sourceNodes.OfType<IElement>(), translatedNodes.OfType<IElement>());
    }

    private static bool SameElements(IEnumerable<IElement> left, IEnumerable<IElement> right)
    {
        var a = left.ToList();
        var b = right.ToList();
        return a.Count == b.Count && a.Zip(b).All(pair => SameElement(pair.First, pair.Second));
    }

    private static bool SameElement(IElement a, IElement b) =>
        a.LocalName == b.LocalName
        && a.Attributes.Length == b.Attributes.Length
        && a.Attributes.All(attr => b.GetAttribute(attr.NamespaceUri, attr.LocalName) == attr.Value)
        && SameElements(a.Children, b.Children);
}
