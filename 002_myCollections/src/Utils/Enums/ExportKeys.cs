namespace myCollections.Utils.Enums;

/// <summary>
/// Element names of the XML export that ImportGames reads by name.
/// </summary>
public enum ExportKeys
{
    Title,
    BarCode,
    Comments,
    Description,
    Rating,
    Editor
}
