// Stand-in for the sync API server that AzureSyncTransport (001_myCollectionsCore) calls under <base>/api/:
// the licence routes (auth/*, always refused), catalogue publishing (databases, snapshots, changes, covers),
// item sync (sync/push, sync/pull, sync/purge) and the media links it hands out and serves itself.
// Everything it receives is kept in memory; bodies are read as plain JSON nodes (camelCase, enums as names).
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace SyncApi;

public static class SyncApiHost
{
    const int MaxBatch = 500;

    /// <summary>Builds the stand-in; start it with --urls (e.g. http://127.0.0.1:0) and read app.Urls after StartAsync.</summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var s = new State();
        var api = app.MapGroup("/api");

        // Licence check: the stand-in holds no licences, so every key, login and refresh is refused.
        api.MapPost("auth/key", Refuse);
        api.MapPost("auth/token", Refuse);
        api.MapPost("auth/refresh", Refuse);

        api.MapPut("databases/{id}", (string id, JsonObject body) =>
        {
            if (Str(body, "databaseId") != id || string.IsNullOrWhiteSpace(Str(body, "displayName")))
                return Bad("databaseId doit être celui de l'URL et displayName est requis.");
            lock (s)
            {
                if (s.Databases.TryGetValue(id, out var db)) db.Identity = body;
                else s.Databases[id] = new Database { Identity = body };
            }
            return Results.Json(body);
        });

        api.MapGet("databases/{id}", (string id) =>
        {
            lock (s) return s.Databases.TryGetValue(id, out var db) ? Results.Json(db.Identity.DeepClone()) : Results.NotFound();
        });

        // The database's catalogue as it stands (snapshot plus changes), for tests to read.
        api.MapGet("databases/{id}/items", (string id) =>
        {
            lock (s)
                return s.Databases.TryGetValue(id, out var db)
                    ? Results.Json(new JsonArray(db.Items.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Value.DeepClone()).ToArray()))
                    : Results.NotFound();
        });

        api.MapPost("databases/{id}/sync/snapshots", (string id, JsonObject body) =>
        {
            var key = Str(body, "idempotencyKey");
            var expected = (int?)body["expectedChunkCount"] ?? -1;
            if (string.IsNullOrWhiteSpace(key) || expected < 0) return Bad("idempotencyKey et expectedChunkCount sont requis.");
            lock (s)
            {
                if (!s.Databases.ContainsKey(id)) return Results.NotFound();
                // A start retried with the same key gets the same open snapshot back.
                var snapshot = s.Snapshots.Values.FirstOrDefault(x => x.DatabaseId == id && x.IdempotencyKey == key && !x.Completed);
                if (snapshot is null)
                {
                    snapshot = new Snapshot { Id = Guid.NewGuid().ToString("N"), DatabaseId = id, IdempotencyKey = key, ExpectedChunkCount = expected };
                    s.Snapshots[snapshot.Id] = snapshot;
                }
                return Results.Json(new { snapshotId = snapshot.Id });
            }
        });

        api.MapPut("databases/{id}/sync/snapshots/{snapshotId}/chunks/{index:int}", (string id, string snapshotId, int index, JsonObject body) =>
        {
            if (body["items"] is not JsonArray items || items.Count > MaxBatch || items.Any(i => ItemKey(i) is null))
                return Bad($"items est requis (au plus {MaxBatch}, chacun avec sourceItemId et kind).");
            lock (s)
            {
                if (!s.Snapshots.TryGetValue(snapshotId, out var snapshot) || snapshot.DatabaseId != id) return Results.NotFound();
                if (snapshot.Completed) return Results.Conflict(new { error = "Snapshot déjà terminé." });
                if (index < 0 || index >= snapshot.ExpectedChunkCount) return Bad("Index de lot hors limites.");
                snapshot.Chunks[index] = items.Select(i => i!.AsObject()).ToList();
            }
            return Results.NoContent();
        });

        api.MapPost("databases/{id}/sync/snapshots/{snapshotId}/complete", (string id, string snapshotId, JsonObject body) =>
        {
            var itemCount = (int?)body["itemCount"] ?? -1;
            lock (s)
            {
                if (!s.Snapshots.TryGetValue(snapshotId, out var snapshot) || snapshot.DatabaseId != id
                    || !s.Databases.TryGetValue(id, out var db)) return Results.NotFound();
                if (snapshot.Completed) return Results.NoContent();
                var items = snapshot.Chunks.OrderBy(c => c.Key).SelectMany(c => c.Value).ToList();
                if (snapshot.Chunks.Count != snapshot.ExpectedChunkCount || items.Count != itemCount)
                    return Results.Conflict(new { error = $"Reçu {snapshot.Chunks.Count}/{snapshot.ExpectedChunkCount} lots et {items.Count}/{itemCount} éléments." });
                // The snapshot replaces the catalogue; covers stay linked to the items still there.
                db.Items = items.ToDictionary(i => ItemKey(i)!, i => i, StringComparer.OrdinalIgnoreCase);
                foreach (var gone in db.CoverHashes.Keys.Where(k => !db.Items.ContainsKey(k)).ToList()) db.CoverHashes.Remove(gone);
                snapshot.Completed = true;
            }
            return Results.NoContent();
        });

        api.MapPost("databases/{id}/sync/changes", (string id, JsonObject body) =>
        {
            if (body["changes"] is not JsonArray changes || changes.Count > MaxBatch) return Bad($"changes est requis (au plus {MaxBatch}).");
            var accepted = new List<string>();
            var rejected = new List<string>();
            string? reason = null;
            lock (s)
            {
                if (!s.Databases.TryGetValue(id, out var db)) return Results.NotFound();
                foreach (var change in changes.OfType<JsonObject>())
                {
                    var changeId = Str(change, "changeId");
                    var key = ItemKey(change);
                    var operation = Str(change, "operation");
                    var item = change["item"] as JsonObject;
                    var error = string.IsNullOrWhiteSpace(changeId) || key is null ? "changeId, sourceItemId et kind sont requis."
                        : Is(operation, "Upsert") ? (item is null || ItemKey(item) != key ? "Un Upsert porte l'élément de même sourceItemId et kind." : null)
                        : Is(operation, "Delete") ? null
                        : "operation doit être Upsert ou Delete.";
                    if (error is not null)
                    {
                        if (!string.IsNullOrWhiteSpace(changeId)) rejected.Add(changeId);
                        reason ??= error;
                        continue;
                    }

                    // A change already applied (a retried batch) is acknowledged again without being reapplied.
                    if (db.AppliedChangeIds.Add(changeId!))
                    {
                        if (item is not null) db.Items[key!] = (JsonObject)item.DeepClone();
                        else { db.Items.Remove(key!); db.CoverHashes.Remove(key!); }
                    }
                    accepted.Add(changeId!);
                }
            }
            return Results.Json(new { acceptedChangeIds = accepted, rejectedChangeIds = rejected, rejectionReason = reason });
        });

        api.MapPut("databases/{id}/items/{kind}/{sourceItemId}/cover", async (string id, string kind, string sourceItemId, HttpRequest request) =>
        {
            var declared = request.Headers["X-Content-SHA256"].ToString();
            using var memory = new MemoryStream();
            await request.Body.CopyToAsync(memory);
            var bytes = memory.ToArray();
            var hash = Convert.ToHexString(SHA256.HashData(bytes));
            if (!string.Equals(declared, hash, StringComparison.OrdinalIgnoreCase))
                return Bad("X-Content-SHA256 ne correspond pas au contenu reçu.");
            lock (s)
            {
                if (!s.Databases.TryGetValue(id, out var db)) return Results.NotFound();
                s.Covers[hash] = new Blob(request.ContentType ?? "application/octet-stream", bytes, hash);
                db.CoverHashes[$"{kind}/{sourceItemId}"] = hash;
            }
            return Results.NoContent();
        });

        api.MapGet("databases/{id}/items/{kind}/{sourceItemId}/cover", (string id, string kind, string sourceItemId) =>
        {
            lock (s)
                return s.Databases.TryGetValue(id, out var db) && db.CoverHashes.TryGetValue($"{kind}/{sourceItemId}", out var hash)
                    ? BlobResult(s.Covers[hash]) : Results.NotFound();
        });

        api.MapPost("sync/push", (JsonObject body) =>
        {
            if (body["items"] is not JsonArray items) return Bad("items est requis.");
            var user = Str(body["license"], "key") ?? "";
            var accepted = 0;
            var rejected = new List<string>();
            string? reason = null;
            lock (s)
            {
                foreach (var change in items.OfType<JsonObject>())
                {
                    var changeId = Str(change, "changeId");
                    var valid = !string.IsNullOrWhiteSpace(changeId) && !string.IsNullOrWhiteSpace(Str(change, "entityId"))
                        && !string.IsNullOrWhiteSpace(Str(change, "entityKind")) && change["timestamp"] is not null
                        && new[] { "Upsert", "Delete", "Metadata" }.Any(t => Is(Str(change, "changeType"), t));
                    if (!valid)
                    {
                        if (!string.IsNullOrWhiteSpace(changeId)) rejected.Add(changeId);
                        reason ??= "changeId, entityId, entityKind, timestamp et un changeType connu sont requis.";
                        continue;
                    }

                    // A change pushed again (a retried batch) is acknowledged without a second log entry.
                    if (!s.Log.Any(e => e.User == user && Str(e.Change, "changeId") == changeId))
                        s.Log.Add(new LogEntry(++s.LastSequence, DateTimeOffset.UtcNow, user, (JsonObject)change.DeepClone()));
                    accepted++;
                }
            }
            return Results.Json(new { acceptedChanges = accepted, rejectedChangeIds = rejected, rejectionReason = reason });
        });

        // Changes come back in the order they were received, after the watermark, at most `take` at a time.
        api.MapGet("sync/pull", (int? take, string? watermarkToken, string? key) =>
        {
            if (take is not > 0) return Bad("take doit être positif.");
            long since = 0;
            if (watermarkToken is not null && !long.TryParse(watermarkToken, out since)) return Bad("watermarkToken inconnu.");
            lock (s)
            {
                var pending = s.Log.Where(e => e.User == (key ?? "") && e.Sequence > since).ToList();
                var batch = pending.Take(take.Value).ToList();
                var last = batch.LastOrDefault();
                return Results.Json(new
                {
                    items = new JsonArray(batch.Select(e => e.Change.DeepClone()).ToArray()),
                    watermarkToken = last?.Sequence.ToString() ?? watermarkToken,
                    watermarkUpdatedAt = last?.ReceivedAt,
                    hasMore = pending.Count > batch.Count,
                });
            }
        });

        // Drops the caller's change log; sequence numbers go on, so watermarks already handed out stay valid.
        api.MapPost("sync/purge", (JsonObject body) =>
        {
            var user = Str(body, "key") ?? "";
            lock (s) return Results.Json(new { purged = s.Log.RemoveAll(e => e.User == user) });
        });

        api.MapPost("media/upload-url", (JsonObject asset, HttpRequest request) =>
        {
            var mediaId = Str(asset, "mediaId");
            if (string.IsNullOrWhiteSpace(mediaId)) return Bad("mediaId est requis.");
            return Results.Json(new { uploadUri = BlobUri(request, mediaId), contentType = Str(asset, "contentType") });
        });

        api.MapPost("media/download-url", (JsonObject asset, HttpRequest request) =>
        {
            var mediaId = Str(asset, "mediaId");
            if (string.IsNullOrWhiteSpace(mediaId)) return Bad("mediaId est requis.");
            lock (s)
            {
                if (!s.Media.TryGetValue(mediaId, out var blob)) return Results.NotFound();
                return Results.Json(new
                {
                    downloadUri = BlobUri(request, mediaId),
                    contentType = blob.ContentType,
                    eTag = blob.Hash,
                    expiresOn = DateTimeOffset.UtcNow.AddMinutes(30),
                });
            }
        });

        // The links handed out above: the stand-in keeps the media itself.
        api.MapPut("media/blobs/{mediaId}", async (string mediaId, HttpRequest request) =>
        {
            using var memory = new MemoryStream();
            await request.Body.CopyToAsync(memory);
            var bytes = memory.ToArray();
            lock (s) s.Media[mediaId] = new Blob(request.ContentType ?? "application/octet-stream", bytes, Convert.ToHexString(SHA256.HashData(bytes)));
            return Results.Created();
        });

        api.MapGet("media/blobs/{mediaId}", (string mediaId) =>
        {
            lock (s) return s.Media.TryGetValue(mediaId, out var blob) ? BlobResult(blob) : Results.NotFound();
        });

        return app;
    }

    static IResult Refuse() => Results.Json(new { error = "Licence refusée." }, statusCode: StatusCodes.Status403Forbidden);

    static IResult Bad(string error) => Results.BadRequest(new { error });

    static IResult BlobResult(Blob blob) => Results.Bytes(blob.Bytes, blob.ContentType, entityTag: new($"\"{blob.Hash}\""));

    static string BlobUri(HttpRequest request, string mediaId)
        => $"{request.Scheme}://{request.Host}{request.PathBase}/api/media/blobs/{Uri.EscapeDataString(mediaId)}";

    static string? Str(JsonNode? node, string name) => node is JsonObject o && o[name] is JsonValue v ? v.ToString() : null;

    static bool Is(string? value, string name) => string.Equals(value, name, StringComparison.OrdinalIgnoreCase);

    /// <summary>"kind/sourceItemId", the way the cover route addresses an item; null when either is missing.</summary>
    static string? ItemKey(JsonNode? node)
    {
        var kind = Str(node, "kind");
        var id = Str(node, "sourceItemId");
        return string.IsNullOrWhiteSpace(kind) || string.IsNullOrWhiteSpace(id) ? null : $"{kind}/{id}";
    }

    sealed class State
    {
        public Dictionary<string, Database> Databases { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, Snapshot> Snapshots { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, Blob> Covers { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, Blob> Media { get; } = new(StringComparer.Ordinal);
        public List<LogEntry> Log { get; } = new();
        public long LastSequence { get; set; }
    }

    sealed class Database
    {
        public required JsonObject Identity { get; set; }
        public Dictionary<string, JsonObject> Items { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> CoverHashes { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> AppliedChangeIds { get; } = new(StringComparer.Ordinal);
    }

    sealed class Snapshot
    {
        public required string Id { get; init; }
        public required string DatabaseId { get; init; }
        public required string IdempotencyKey { get; init; }
        public int ExpectedChunkCount { get; init; }
        public SortedDictionary<int, List<JsonObject>> Chunks { get; } = new();
        public bool Completed { get; set; }
    }

    sealed record Blob(string ContentType, byte[] Bytes, string Hash);

    sealed record LogEntry(long Sequence, DateTimeOffset ReceivedAt, string User, JsonObject Change);
}
