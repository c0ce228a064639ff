using System.Reflection;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using myCollections.Core.Auth;
using myCollections.Core.Azure;
using myCollections.Core.Catalog;
using SyncApi;

namespace myCollections.Tests.Sync;

/// <summary>The sync API stand-in, in process on a free port.</summary>
internal sealed class SyncApiServer : IAsyncDisposable
{
    public static readonly UserLicense License = new() { Key = "KEY-1", Email = "ann@example.org", DeviceId = "PC", ProductCode = "myCollections" };

    private readonly WebApplication _app;

    private SyncApiServer(WebApplication app) => _app = app;

    public Uri BaseUri => new(_app.Urls.First() + "/api/");

    public static async Task<SyncApiServer> StartAsync()
    {
        var app = SyncApiHost.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await app.StartAsync();
        return new SyncApiServer(app);
    }

    public AzureSyncTransport NewTransport() => new(new HttpClient(), new AzureSyncOptions { BaseEndpoint = BaseUri });

    /// <summary>What the stand-in holds at a GET route; null when it answers 404.</summary>
    public async Task<byte[]?> GetBytesAsync(string path)
    {
        using var client = new HttpClient { BaseAddress = BaseUri };
        using var response = await client.GetAsync(path);
        return response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync() : null;
    }

    public async Task<JsonNode?> GetJsonAsync(string path) =>
        await GetBytesAsync(path) is { } bytes ? JsonNode.Parse(bytes) : null;

    /// <summary>
    /// The test's own setup, past the licence check the stand-in always refuses: the transport is
    /// given a catalogue token for the licence as if the service had granted one.
    /// </summary>
    public static void GrantToken(AzureSyncTransport transport, UserLicense license)
    {
        transport.UseLicense(license);
        typeof(AzureSyncTransport).GetMethod("StoreCatalogToken", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(transport,
        [
            new CatalogTokenResponse
            {
                AccessToken = "test", AccessTokenExpiresAt = DateTimeOffset.UtcNow.AddHours(1),
                RefreshToken = "test", RefreshTokenExpiresAt = DateTimeOffset.UtcNow.AddDays(1)
            },
            license
        ]);
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
