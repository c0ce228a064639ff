/*
 * Gives each member an explicit number; None is zero, the default value.
 */
namespace myCollections.Utils.Enums;

public enum AmazonBrowserNode
{
    DSUs = 11075831,
    DSFr = 13913851,
    DSDe = 13840371,
    DSIt = 435493031,
    DSEs = 911247031,
    None = 0
}
