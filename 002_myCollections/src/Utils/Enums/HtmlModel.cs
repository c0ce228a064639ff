/*
 * Has two members: myCollections is zero and Multiverse is one.
 */
namespace myCollections.Utils.Enums;

public enum HtmlModel
{
    myCollections,
    Multiverse
}
