/*
 * Has one member, OutOfMemory, which is zero and so the default.
 */
namespace myCollections.Utils.Enums;

public enum ErrorMessage
{
    OutOfMemory
}
