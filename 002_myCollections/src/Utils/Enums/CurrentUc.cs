/*
 * Names eight values numbered zero to seven; Info comes first, so it is the default.
 */
namespace myCollections.Utils.Enums;

public enum CurrentUc
{
    Info,
    MoreInfo,
    Track,
    Cast,
    Types,
    Technical,
    Episodes,
    MetaData
}
