/*
 * Has one member, eng, which is zero and so the default value.
 */
namespace myCollections.Utils.Enums;

public enum GraceNoteLanguage
{
    eng
}
