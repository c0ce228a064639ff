/*
 * Checks catalogue data against the rules the rest of the sync relies on. ValidateChange runs
 * ValidateItem on an upsert's item, and both share the kind check. ValidateDatabaseIdentity leans
 * on TryNormalizeTelemetryIp, which also serves callers that want the cleaned address. Each check
 * throws the first ArgumentException it meets, so a caller learns of one broken rule at a time.
 */
using System.Net;
using myCollections.Core.Domain;

namespace myCollections.Core.Catalog;

/// <summary>
/// The rules an item, a change and a database identity must meet before they are sent; a broken
/// rule throws, so a whole call or batch is refused with nothing sent.
/// </summary>
public static class CatalogContract
{
    /// <summary>The key of the client's IP row in the collection's Configuration table.</summary>
    public const string TelemetryIpConfigurationKey = "IP";

    /// <summary>
    /// Title must be non-blank even though CatalogItemLite defaults it to empty. An item with no
    /// cover passes, but a cover that is present needs a media id, a content type, a non-null hash
    /// and a length of zero or more.
    /// </summary>
    public static void ValidateItem(CatalogItemLite item)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentException.ThrowIfNullOrWhiteSpace(item.SourceItemId, nameof(item.SourceItemId));
        ArgumentException.ThrowIfNullOrWhiteSpace(item.Title, nameof(item.Title));
        ValidateKind(item.Kind);
        if (item.Cover is { } cover
            && (string.IsNullOrWhiteSpace(cover.MediaId) || string.IsNullOrWhiteSpace(cover.ContentType)
                || cover.Hash is null || cover.Length < 0))
        {
            throw new ArgumentException("The cover of item " + item.SourceItemId + " is incomplete.", nameof(item));
        }
    }

    public static void ValidateChange(CatalogChange change)
    {
        ArgumentNullException.ThrowIfNull(change);
        ArgumentException.ThrowIfNullOrWhiteSpace(change.ChangeId, nameof(change.ChangeId));
        ArgumentException.ThrowIfNullOrWhiteSpace(change.SourceItemId, nameof(change.SourceItemId));
        ValidateKind(change.Kind);
        // An upsert must carry an item naming the same kind and source id as the change, so an
        // upsert of "42" carrying item "43" is refused. A delete carries no item. Any other
        // Operation value, such as a number cast into the enum, throws
        // ArgumentOutOfRangeException.
        switch (change.Operation)
        {
            case CatalogChangeOperation.Upsert:
                if (change.Item is null)
                    throw new ArgumentException("An upsert carries its item.", nameof(change));
                ValidateItem(change.Item);
                if (change.Item.Kind != change.Kind || change.Item.SourceItemId != change.SourceItemId)
                    throw new ArgumentException("An upsert's item is the item it names.", nameof(change));
                break;
            case CatalogChangeOperation.Delete:
                if (change.Item is not null)
                    throw new ArgumentException("A delete carries no item.", nameof(change));
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(change), change.Operation, "Unknown catalogue operation.");
        }
    }

    public static void ValidateDatabaseIdentity(DatabaseIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentException.ThrowIfNullOrWhiteSpace(identity.DatabaseId, nameof(identity.DatabaseId));
        ArgumentException.ThrowIfNullOrWhiteSpace(identity.DisplayName, nameof(identity.DisplayName));
        // A missing IP passes; only a given IP that cannot be normalized fails.
        if (identity.TelemetryIp is not null && !TryNormalizeTelemetryIp(identity.TelemetryIp, out _))
            throw new ArgumentException("The telemetry IP is not an address.", nameof(identity));
    }

    /// <summary>
    /// A blank value, an unparsable one or an unspecified address (0.0.0.0, ::) gives false; an
    /// IPv4 address mapped to IPv6 comes back as IPv4.
    /// </summary>
    public static bool TryNormalizeTelemetryIp(string? value, out string? normalized)
    {
        normalized = null;
        if (string.IsNullOrWhiteSpace(value) || !IPAddress.TryParse(value.Trim(), out var address)
            || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any))
        {
            return false;
        }

        normalized = (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString();
        return true;
    }

    private static void ValidateKind(CollectionEntityKind kind)
    {
        // Enum.IsDefined also catches numbers cast into the enum that name no member.
        if (kind == CollectionEntityKind.Unknown || !Enum.IsDefined(kind))
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "The item's kind is not a catalogue kind.");
    }
}
