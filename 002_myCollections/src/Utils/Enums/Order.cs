/*
 * Lists nine sort keys, with Name first at zero and NumId last at eight.
 */
namespace myCollections.Utils.Enums;

public enum Order
{
    Name,
    Added,
    Runtime,
    Media,
    MyRating,
    Artist,
    Type,
    PublicRating,
    NumId
}
