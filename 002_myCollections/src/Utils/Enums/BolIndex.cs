/*
 * Has the same seven members in the same order as AmazonIndex, so their numbers match.
 */
namespace myCollections.Utils.Enums;

public enum BolIndex
{
    Books,
    Music,
    DVD,
    Classical,
    MusicTracks,
    Software,
    VideoGames
}
