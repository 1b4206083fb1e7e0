/*
 * Names the two kinds of content item: text or image.
 */
namespace SmartLabelManager
{
    public enum ContentItemType
    {
        Text,
        Image
    }
}
