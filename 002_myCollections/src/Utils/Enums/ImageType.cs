/*
 * All comes last at two, so the default value is Cover.
 */
namespace myCollections.Utils.Enums;

public enum ImageType
{
    Cover,
    Background,
    All
}
