/*
 * Lists six view modes; Cover is zero, so it is the default.
 */
namespace myCollections.Utils.Enums;

public enum View
{
    Cover,
    Card,
    CoverFlow,
    Cube,
    Grid,
    Artist
}
