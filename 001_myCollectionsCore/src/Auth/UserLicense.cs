namespace myCollections.Core.Auth;

/// <summary>
/// Explicit values keep stored or transmitted statuses stable if members are reordered.
/// </summary>
public enum LicenseStatus
{
    Unknown = 0,
    Free = 1,
    Pro = 2,
    Expired = 3,
    SoonExpired = 4,
    Invalid = 5,
}

public static class LicenseProductIdentifiers
{
    public const string MyCollections = "myCollections";
    public const string MultiRoomAudio = "MultiRoomAudio";
}

/// <summary>
/// The licence a client presents to the sync services; it travels as JSON in request bodies.
/// </summary>
public sealed class UserLicense
{
    public string? Key { get; init; }

    public string? Email { get; init; }

    public string? DeviceId { get; init; }

    public string? ProductVersion { get; init; }

    public string? ProductCode { get; init; }
}

/// <summary>
/// The service's answer to a licence validation.
/// </summary>
public sealed class LicenseValidationResult
{
    public LicenseStatus Status { get; init; }

    public static LicenseValidationResult Invalid() => new() { Status = LicenseStatus.Invalid };
}

/// <summary>
/// Gives the licence of the current user, or null when none is stored.
/// </summary>
public interface IUserLicenseProvider
{
    UserLicense? GetCurrent();
}
