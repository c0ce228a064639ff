/*
 * Collection entity types; Unknown is 0 and so is the default value.
 */
namespace myCollections.Core.Domain;

public enum CollectionEntityKind
{
    Unknown = 0,
    Apps = 1,
    Books = 2,
    Games = 3,
    Movies = 4,
    Music = 5,
    Nds = 6,
    Series = 7,
    Xxx = 8,
    Artists = 9,
}
