/*
 * Unlike EntityType, All is zero here and Apps is one, so the two enums' numbers differ.
 */
namespace myCollections.Utils.Enums;

public enum SearchType
{
    All,
    Apps,
    Artist,
    Books,
    Games,
    Movie,
    Music,
    Nds,
    Series,
    XXX
}
