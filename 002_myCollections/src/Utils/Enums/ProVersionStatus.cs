/*
 * Lists four status values; Free is zero, so it is the default.
 */
namespace myCollections.Utils.Enums;

public enum ProVersionStatus
{
    Free,
    Pro,
    Expired,
    SoonExpired
}
