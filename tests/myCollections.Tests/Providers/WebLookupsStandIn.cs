using System.Runtime.CompilerServices;

namespace myCollections.Tests.Providers;

/// <summary>
/// The game and people look-up sites stand-in, started once before any test; the providers read
/// their base addresses from these variables on each call.
/// </summary>
internal static class WebLookupsStandIn
{
    private static Microsoft.AspNetCore.Builder.WebApplication? _app;

    [ModuleInitializer]
    internal static void Start()
    {
        _app = WebLookups.WebLookupsHost.Build(["--urls", "http://127.0.0.1:0"]);
        _app.StartAsync().GetAwaiter().GetResult();
        var b = _app.Urls.First().TrimEnd('/');
        foreach (var (name, path) in new[]
                 {
                     ("THEGAMESDB_API_BASE", "/thegamesdb/v1"), ("THEGAMESDB_CDN_BASE", "/thegamesdb/cdn"), ("AMAZON_SITE_BASE", "/amazon/{0}"),
                     ("TMDB_API_BASE", "/tmdb/3"), ("TMDB_IMAGE_BASE", "/tmdb/t/p/original"), ("IAFD_SITE_BASE", "/iafd"), ("ADULTDVDEMPIRE_SITE_BASE", "/ade")
                 })
            Environment.SetEnvironmentVariable("MYCOLLECTIONS_" + name, b + path);
    }
}
