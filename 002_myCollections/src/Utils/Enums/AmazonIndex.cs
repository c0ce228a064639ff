/*
 * Names seven Amazon index values, numbered zero to six in declaration order.
 */
namespace myCollections.Utils.Enums;

public enum AmazonIndex
{
    Books,
    Music,
    DVD,
    Classical,
    MusicTracks,
    Software,
    VideoGames
}
