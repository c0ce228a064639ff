/*
 * Lists five searchable fields; Title is zero, so it is the default.
 */
namespace myCollections.Utils.Enums;

public enum SearchField
{
    Title,
    Gender,
    Metadata,
    Path,
    Author
}
