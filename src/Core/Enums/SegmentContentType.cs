/*
 * How a segment's content is to be read: as plain text, or as HTML markup whose tags must survive
 * translation.
 */
namespace OptiLanguageMaster.Core.Enums;

public enum SegmentContentType
{
    PlainText,
    Html
}
