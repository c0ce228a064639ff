/*
 * Builds the current user license from stored settings and returns null unless both the key and
 * the email are non-blank. The device comes from the machine name and the version from the
 * executing assembly.
 */
using myCollections.Core.Auth;
using myCollections.Data.SqlLite;
using System.Reflection;

namespace myCollections.BL.Sync;

public sealed class SettingsLicenseProvider : IUserLicenseProvider
{
    public UserLicense? GetCurrent()
    {
        if (string.IsNullOrWhiteSpace(MySettings.RegKey) || string.IsNullOrWhiteSpace(MySettings.Email))
            return null;

        // ProductVersion is null when the assembly name carries no version.
        return new UserLicense
        {
            Key = MySettings.RegKey,
            Email = MySettings.Email,
            DeviceId = Environment.MachineName,
            ProductVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
            ProductCode = "myCollections"
        };
    }
}
