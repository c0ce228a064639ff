/*
 * Lists eight service names, numbered zero to seven in declaration order.
 */
namespace myCollections.Utils.Enums;

public enum EntityService
{
    AppServices,
    BookServices,
    GameServices,
    MovieServices,
    MusicServices,
    NdsServices,
    SerieServices,
    XxxServices
}
