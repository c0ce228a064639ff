/*
 * Holds string constants, each equal to its own field name, so callers can use a compiler-checked
 * identifier instead of repeating a literal. As a static class with only const fields, it has no
 * state and cannot be instantiated.
 */
namespace myCollections.Utils.Enums;

public static class FillObject
{
    /// <summary>
    /// Because these are const, their values are copied into calling code at compile time, so
    /// changing one requires every caller to be rebuilt.
    /// </summary>
    public const string Album = "Album";
    public const string Artist = "Artist";
    public const string Background = "Background";
    public const string BarCode = "BarCode";
    public const string Bio = "Bio";
    public const string Birthday = "Birthday";
    public const string Birthplace = "Birthplace";
    public const string Cdart = "Cdart";
    public const string Comments = "Comments";
    public const string Country = "Country";
    public const string Credits = "Credits";
    public const string Description = "Description";
    public const string Director = "Director";
    public const string Editor = "Editor";
    public const string Episodes = "Episodes";
    public const string Format = "Format";
    public const string FullName = "FullName";
    public const string Genres = "Genres";
    public const string Image = "Image";
    public const string Language = "Language";
    public const string Links = "Links";
    public const string OriginalTitle = "OriginalTitle";
    public const string Released = "Released";
    public const string Runtime = "Runtime";
    public const string Rated = "Rated";
    public const string Rating = "Rating";
    public const string Title = "Title";
    public const string TotalEpisodes = "TotalEpisodes";
    public const string Tracks = "Tracks";
    public const string TrailerKey = "TrailerKey";
    public const string TrailerSite = "TrailerSite";
    public const string Version = "Version";
}
