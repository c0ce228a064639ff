/*
 * Has nine members; All is first, so it is the zero default.
 */
namespace myCollections.Utils.Enums;

public enum CleanTitleType
{
    All,
    Apps,
    Books,
    Games,
    Movie,
    Music,
    Nds,
    Series,
    XXX
}
