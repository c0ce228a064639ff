/*
 * None is three, not zero, so the default value is Media.
 */
namespace myCollections.Utils.Enums;

public enum GroupBy
{
    Media,
    Album,
    Serie,
    None,
    Type,
    Plateform,
    Artist,
    MetaData
}
