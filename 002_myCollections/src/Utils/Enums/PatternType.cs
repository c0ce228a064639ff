/*
 * Has two members: Folders, which is zero and the default, and Files, which is one.
 */
namespace myCollections.Utils.Enums;

public enum PatternType
{
    Folders,
    Files
}
