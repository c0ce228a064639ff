/*
 * Lists twelve filter choices; All is zero, so it is the default.
 */
namespace myCollections.Utils.Enums;

public enum Filter
{
    All,
    ToBeDeleted,
    Wish,
    Complete,
    NotComplete,
    NoCovers,
    Covers,
    NotSeen,
    Seen,
    Find,
    ToWatch,
    ReaderContent
}
