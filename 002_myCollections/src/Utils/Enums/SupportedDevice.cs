/*
 * Lists seven device targets, with Dune first at zero and XBMC last at six.
 */
namespace myCollections.Utils.Enums;

public enum SupportedDevice
{
    Dune,
    Mede8er,
    MyMovies,
    Tvix,
    WDHDTV,
    WindowsMediaCenter,
    XBMC
}
