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
