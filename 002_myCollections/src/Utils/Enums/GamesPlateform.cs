/*
 * Has two members: All, which is zero and the default, and Nds, which is one.
 */
namespace myCollections.Utils.Enums;

public enum GamesPlateform
{
    All,
    Nds
}
