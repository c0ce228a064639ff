/*
 * None is four, not zero, so the default value is Show.
 */
namespace myCollections.Utils.Enums;

public enum EntityAction
{
    Show,
    Dupe,
    Updated,
    Search,
    None,
    Added,
    Deleted
}
