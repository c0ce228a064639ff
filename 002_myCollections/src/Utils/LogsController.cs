/*
 * Declares two enums: one with a single value, one with Folders and Files.
 */
namespace myCollections.Utils
{
    public enum ErrorMessage
    {
        OutOfMemory
    }

    public enum PatternType
    {
        Folders,
        Files,
    }
}
