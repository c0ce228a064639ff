/*
 * Holds init-only settings for reaching Azure Blob Storage and a remote sync endpoint. Nothing
 * here checks which of connection string, service URI or credential is set, so the code that
 * consumes these options chooses among them.
 */
using Azure;
using Azure.Core;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Sas;
using Microsoft.Extensions.Logging;
using myCollections.Core.Domain;
using myCollections.Core.Storage;

namespace myCollections.Core.Azure;

public sealed class AzureBlobStorageOptions
{
    public string? ConnectionString { get; init; }

    public Uri? ServiceUri { get; init; }

    public TokenCredential? Credential { get; init; }

    public string OriginalsContainer { get; init; } = "media-originals";

    public string ThumbnailsContainer { get; init; } = "media-thumbs";

    public TimeSpan SasLifetime { get; init; } = TimeSpan.FromMinutes(30);
}

public sealed class AzureSyncOptions
{
    /// <summary>
    /// Required, so any object initializer that leaves it out fails to compile.
    /// </summary>
    public required Uri BaseEndpoint { get; init; }

    public string? ApiKey { get; init; }

    public string ClientName { get; init; } = "myCollections";
}
