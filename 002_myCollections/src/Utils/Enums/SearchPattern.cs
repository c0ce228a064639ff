/*
 * Lists three text match modes; StartWith is zero, so it is the default.
 */
namespace myCollections.Utils.Enums;

public enum SearchPattern
{
    StartWith,
    EndWith,
    Contains
}
