/*
 * One piece of content to translate, with how its content is to be read.
 */
using OptiLanguageMaster.Core.Enums;

namespace OptiLanguageMaster.Core.Models;

public sealed class TranslationSegment
{
    public required string Content { get; init; }
    public SegmentContentType ContentType { get; init; }
}
