// Stand-in for the telemetry/licence API server that AzurDal (proversion, MyCollectionsEvent,
// MyCollectionsStart, MyCollectionsException, news/{id}, DatabaseUpdate/{id}) and AnnouncementClient
// (announcements, announcements/{id}/read) call. As a licence server it refuses every key. It keeps what
// it receives in memory (GET received) and serves news, database versions and announcements from the
// JSON file named by the DataFile setting (--DataFile <path>; default sample-data.json beside it).
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TelemetryApi;

public static class TelemetryApiHost
{
    /// <summary>Builds the server; start it with StartAsync/Run and read the bound address from app.Urls.</summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var dataFile = app.Configuration["DataFile"] ?? Path.Combine(AppContext.BaseDirectory, "sample-data.json");
        var data = JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();
        var received = new Received();

        IEnumerable<JsonObject> Items(string name) => (data[name] as JsonArray ?? []).OfType<JsonObject>();

        async Task<IResult> KeepAsync(HttpRequest request, List<JsonNode> list)
        {
            var payload = await ReadObjectAsync(request);
            if (payload is null) return Results.BadRequest();
            received.Add(list, payload, request.Headers["Idempotency-Key"].ToString());
            return Results.Ok();
        }

        // The program's base ends in /api/; requests without it are served the same.
        app.UsePathBase("/api");

        app.MapPost("proversion", async (HttpRequest request) =>
        {
            var proVersion = await ReadObjectAsync(request);
            if (proVersion is null) return Results.BadRequest();
            received.Add(received.Licences, proVersion.DeepClone(), null);
            // No key is ever valid: the caller's object comes back not found, which the caller reads as Free.
            proVersion["Find"] = false;
            proVersion["Status"] = 0;
            proVersion.Remove("ExpirationDate");
            return Json(proVersion);
        });
        app.MapPost("MyCollectionsEvent", (HttpRequest request) => KeepAsync(request, received.Events));
        app.MapPost("MyCollectionsStart", (HttpRequest request) => KeepAsync(request, received.Starts));
        app.MapPost("MyCollectionsException", (HttpRequest request) => KeepAsync(request, received.Exceptions));

        // The newest news item after the one the caller names; none gives an empty answer (null News).
        app.MapGet("news/{id:int}", (int id) =>
            Items("news").Where(news => Id(news) > id).MaxBy(Id) is { } latest ? Json(latest) : Results.NoContent());

        app.MapGet("DatabaseUpdate/{id}", (string id) =>
            (data["databaseUpdates"] as JsonObject)?[id] is { } version ? Json(version) : Results.NotFound());

        // The channel's announcements as a full snapshot whose cursor is their highest id; when nothing is
        // after the caller's cursor the answer is 204, so the caller keeps what it has.
        app.MapGet("announcements", (string? channel, long? after) =>
        {
            if (string.IsNullOrWhiteSpace(channel) || after is null or < 0) return Results.BadRequest();
            var items = Items("announcements").Where(announcement => ForChannel(announcement, channel.Trim())).ToList();
            var cursor = items.Count == 0 ? 0 : items.Max(Id);
            if (cursor <= after) return Results.NoContent();
            return Json(new JsonObject
            {
                ["mode"] = "snapshot",
                ["cursor"] = cursor,
                ["items"] = new JsonArray(items.Select(item => item.DeepClone()).ToArray())
            });
        });

        app.MapPost("announcements/{id:long}/read", (long id, string? channel) =>
        {
            if (id <= 0 || string.IsNullOrWhiteSpace(channel)) return Results.BadRequest();
            if (!Items("announcements").Any(announcement => Id(announcement) == id)) return Results.NotFound();
            received.Add(received.Receipts,
                new JsonObject { ["announcementId"] = id, ["channel"] = channel.Trim(), ["readAtUtc"] = DateTimeOffset.UtcNow }, null);
            return Results.NoContent();
        });

        // What the stand-in kept, for tests: {licences, events, starts, exceptions, receipts}.
        app.MapGet("received", () => Json(received.ToJson()));

        return app;
    }

    static IResult Json(JsonNode node) => Results.Content(node.ToJsonString(), "application/json");

    static long Id(JsonObject item) => item["id"]?.GetValue<long>() ?? 0;

    // No channels, "*" or "all" reach every channel (as AnnouncementSelector reads them).
    static bool ForChannel(JsonObject announcement, string channel)
        => announcement["channels"] is not JsonArray channels
           || channels.Count == 0
           || channels.Select(value => (string?)value).Any(value =>
               value is "*" || string.Equals(value, "all", StringComparison.OrdinalIgnoreCase)
               || string.Equals(value, channel, StringComparison.OrdinalIgnoreCase));

    static async Task<JsonObject?> ReadObjectAsync(HttpRequest request)
    {
        try { return await JsonNode.ParseAsync(request.Body) as JsonObject; }
        catch (JsonException) { return null; }
    }

    sealed class Received
    {
        readonly HashSet<string> _idempotencyKeys = [];
        public List<JsonNode> Licences { get; } = [];
        public List<JsonNode> Events { get; } = [];
        public List<JsonNode> Starts { get; } = [];
        public List<JsonNode> Exceptions { get; } = [];
        public List<JsonNode> Receipts { get; } = [];

        public void Add(List<JsonNode> list, JsonNode item, string? idempotencyKey)
        {
            lock (_idempotencyKeys)
            {
                // A retried post with the same Idempotency-Key is the same event: it is kept once.
                if (!string.IsNullOrEmpty(idempotencyKey) && !_idempotencyKeys.Add(idempotencyKey)) return;
                list.Add(item);
            }
        }

        public JsonObject ToJson()
        {
            static JsonArray Copy(List<JsonNode> list) => new(list.Select(item => item.DeepClone()).ToArray());
            lock (_idempotencyKeys)
                return new JsonObject
                {
                    ["licences"] = Copy(Licences),
                    ["events"] = Copy(Events),
                    ["starts"] = Copy(Starts),
                    ["exceptions"] = Copy(Exceptions),
                    ["receipts"] = Copy(Receipts)
                };
        }
    }
}
