/*
 * Names browser choices; None comes first, so it is the zero default.
 */
namespace myCollections.Utils.Enums;

public enum BrowserType
{
    None,
    Firefox4,
    Firefox10
}
