using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using myCollections.Data.Dals;

namespace myCollections.Tests.Services;

/// <summary>
/// The telemetry/licence API stand-in, started once before any test so that AzurDal's clients
/// (made on first use) point at it.
/// </summary>
internal static class TelemetryStandIn
{
    private static Microsoft.AspNetCore.Builder.WebApplication? _app;
    private static readonly HttpClient Client = new();

    public static string BaseAddress { get; private set; } = "";

    [ModuleInitializer]
    internal static void Start()
    {
        _app = TelemetryApi.TelemetryApiHost.Build(["--urls", "http://127.0.0.1:0"]);
        _app.StartAsync().GetAwaiter().GetResult();
        BaseAddress = _app.Urls.First().TrimEnd('/') + "/api/";
        Environment.SetEnvironmentVariable("MYCOLLECTIONS_TELEMETRY_API_BASE", BaseAddress);
    }

    /// <summary>What the stand-in kept under name (licences, events, ...).</summary>
    public static async Task<JsonArray> Received(string name) =>
        (await Client.GetFromJsonAsync<JsonObject>(BaseAddress + "received"))![name]!.AsArray();

    /// <summary>Stores the client IP, without which AzurDal sends no usage event.</summary>
    public static void SetIp() => Dal.GetInstance.AddConfiguration("IP", "127.0.0.1");
}
