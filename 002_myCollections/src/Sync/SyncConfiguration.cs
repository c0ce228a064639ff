/*
 * Builds sync settings by taking each value from an environment variable, then app settings, then
 * a built-in default. The API base must be an absolute http or https address with no query or
 * fragment, and it is made to end in a slash. A blank or whitespace key becomes null, and a blank
 * client name takes its default.
 */
using System;
using System.Configuration;
using static System.Environment;

namespace myCollections.Sync;

public sealed class SyncConfiguration
{
    const string DefaultApiBase = "https://sync-api.example/api/";
    const string DefaultClientName = "myCollections-desktop";

    public Uri ApiBaseUri { get; init; } = null!;

    /// <summary>Null when unset.</summary>
    public string? ApiKey { get; init; } = null!;

    public string ClientName { get; init; } = DefaultClientName;

    public string? BlobConnectionString { get; init; }

    public static SyncConfiguration Load()
    {
        var settings = ConfigurationManager.AppSettings;

        // Environment first, then app.config, then the built-in default.
        var apiBase = GetEnvironmentVariable("MYCOLLECTIONS_SYNC_API_BASE") ?? settings["Sync:ApiBase"];
        // A missing candidate also fails TryCreate, so it falls back to the default base too.
        if (!Uri.TryCreate(apiBase, UriKind.Absolute, out var apiBaseUri)
            || (apiBaseUri.Scheme != Uri.UriSchemeHttp && apiBaseUri.Scheme != Uri.UriSchemeHttps)
            || !string.IsNullOrEmpty(apiBaseUri.Query)
            || !string.IsNullOrEmpty(apiBaseUri.Fragment))
        {
            Uri.TryCreate(DefaultApiBase, UriKind.Absolute, out apiBaseUri); // the constant is well-formed by construction
        }
        // Example: a base path of /api becomes /api/, so relative paths resolve beneath it instead
        // of replacing its last segment.
        if (apiBaseUri is not null && !apiBaseUri.AbsolutePath.EndsWith('/'))
        {
            apiBaseUri = new Uri(apiBaseUri.AbsoluteUri.TrimEnd('/') + "/", UriKind.Absolute);
        }

        // The placeholder check trims and ignores case, so a padded or differently cased
        // placeholder also yields null.
        var apiKey = GetEnvironmentVariable("MYCOLLECTIONS_SYNC_API_KEY") ?? settings["Sync:ApiKey"];
        //"CHANGER-MOI" is a placeholder: sync stays off until someone sets a real key (env var or app.config).
        if (string.Equals(apiKey?.Trim(), "CHANGER-MOI", StringComparison.OrdinalIgnoreCase))
        {
            apiKey = null;
        }

        var clientName = GetEnvironmentVariable("MYCOLLECTIONS_SYNC_CLIENT_NAME") ?? settings["Sync:ClientName"];

        return new SyncConfiguration
        {
            ApiBaseUri = apiBaseUri!,
            ApiKey = string.IsNullOrWhiteSpace(apiKey) ? null : apiKey.Trim(),
            BlobConnectionString = GetEnvironmentVariable("MYCOLLECTIONS_BLOB_CONNECTION_STRING")
                ?? settings["Sync:BlobConnectionString"],
            ClientName = string.IsNullOrWhiteSpace(clientName) ? DefaultClientName : clientName.Trim(),
        };
    }
}
