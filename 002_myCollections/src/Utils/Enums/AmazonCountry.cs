/*
 * Lists six Amazon countries as lowercase codes, with com first at zero.
 */
namespace myCollections.Utils.Enums;

public enum AmazonCountry
{
    com,
    de,
    fr,
    it,
    cn,
    es
}
