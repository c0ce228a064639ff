// Stands in for the choice of the media player the layouts are drawn for: ThemeServices makes
// the TViX's layouts only, so the device is always the TViX.
using myCollections.Utils.Enums;

namespace myCollections.BL.Services;

internal static class DevicesServices
{
    public static SupportedDevice GetDevice() => SupportedDevice.Tvix;
}
