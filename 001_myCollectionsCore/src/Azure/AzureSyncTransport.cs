/*
 * Client for a remote HTTP API that covers three areas: license validation, item synchronization
 * (push, pull, purge, media URLs) and catalog publishing (database upsert, snapshots, change
 * batches, covers). License identity is sent in two ways. `UseLicense` writes it into the shared
 * `HttpClient` default headers, and `AuthenticatePublisherAsync` obtains a catalog token that is
 * cached together with the license it was issued for. Every catalog call needs that token to match
 * the current active license, so `AuthenticatePublisherAsync` must run first. Non-success
 * responses go through `EnsureSuccessAsync`, which logs and throws an `HttpRequestException`
 * carrying a truncated body, the correlation id and query flags that hide secret values.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http.Json;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using System.Threading;
using myCollections.Core.Abstractions;
using myCollections.Core.Auth;
using myCollections.Core.Catalog;
using myCollections.Core.Domain;
using myCollections.Core.Storage;
using myCollections.Core.Synchronization;

namespace myCollections.Core.Azure;

/// <summary>
/// Implémentation HTTP de <see cref="IRemoteSyncTransport"/> pour interroger l'API Functions.
/// </summary>
public sealed class AzureSyncTransport : IRemoteSyncTransport, ICatalogSyncTransport
{
    /// <summary>
    /// Maximum number of characters of an error body kept in logs and exceptions.
    /// `ReadErrorDetailsAsync` reads one character more than this so it can tell whether the body
    /// was cut.
    /// </summary>
    private const int MaxErrorDetailsLength = 4_000;
    /// <summary>
    /// Used for every request and response body, so wire property names are camelCase, null
    /// properties are omitted and enums travel as their names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };
    private readonly HttpClient _httpClient;
    private readonly AzureSyncOptions _options;
    private readonly ILogger<AzureSyncTransport>? _logger;
    /// <summary>
    /// Lets only one `AuthenticatePublisherAsync` run at a time, so concurrent callers do not each
    /// refresh or request a token. Other methods read the token fields without taking it.
    /// </summary>
    private readonly SemaphoreSlim _catalogAuthGate = new(1, 1);
    /// <summary>
    /// Normalized license last passed to `UseLicense`. `PushAsync`, `PullAsync` and
    /// `PurgeChangeLogAsync` depend on it, and the catalog token is only usable while it matches
    /// this value.
    /// </summary>
    private UserLicense? _activeLicense;
    /// <summary>
    /// Cached catalog token. It is always written and cleared together with `_catalogTokenLicense`
    /// by `StoreCatalogToken` and `ClearCatalogToken`.
    /// </summary>
    private CatalogTokenResponse? _catalogToken;
    private UserLicense? _catalogTokenLicense;

    /// <summary>
    /// Construit un <see cref="AzureSyncTransport"/> avec le <see cref="HttpClient"/> et les options fournis.
    /// </summary>
    public AzureSyncTransport(
        HttpClient httpClient,
        AzureSyncOptions options,
        ILogger<AzureSyncTransport>? logger = null)
    {
        _httpClient = httpClient;
        _options = options;
        _logger = logger;
        // A base address already set by the caller wins. Relative paths such as "auth/key" are
        // resolved against it by standard URI rules, so a base path without a trailing slash loses
        // its last segment.
        if (_httpClient.BaseAddress is null)
        {
            _httpClient.BaseAddress = options.BaseEndpoint;
        }

        // Default headers go out on every request sent through this `HttpClient`. The `Contains`
        // check avoids adding a second value when the same client is reused.
        if (!string.IsNullOrWhiteSpace(options.ApiKey) && !_httpClient.DefaultRequestHeaders.Contains("x-api-key"))
        {
            _httpClient.DefaultRequestHeaders.Add("x-api-key", options.ApiKey);
        }

        // Adds a User-Agent of the configured client name with a fixed version "1.0", but only
        // when the client has none yet.
        if (!_httpClient.DefaultRequestHeaders.UserAgent.Any())
        {
            _httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(options.ClientName, "1.0"));
        }
    }

    /// <summary>
    /// Définit la licence active pour les headers injectés par le transport.
    /// </summary>
    /// <param name="license">Licence de l'utilisateur qui sera envoyée au service.</param>
    public void UseLicense(UserLicense license)
    {
        ArgumentNullException.ThrowIfNull(license);

        // The incoming license is normalized so its product code matches what `StoreCatalogToken`
        // saved; otherwise `IsSameLicense` would never match.
        var scopedLicense = ForMyCollections(license);
        // Switching to a different key, email, device or product drops the cached catalog token.
        // The first call, when no license is active yet, leaves the token alone.
        if (_activeLicense is not null && !IsSameLicense(_activeLicense, scopedLicense))
        {
            ClearCatalogToken();
        }

        _activeLicense = scopedLicense;
        // `SetDefaultRequestHeader` replaces each header, and a blank value removes it entirely.
        // This affects every later request sent through the client.
        SetDefaultRequestHeader("X-Pro-Key", scopedLicense.Key);
        SetDefaultRequestHeader("X-User-Email", scopedLicense.Email);
        SetDefaultRequestHeader("X-Device-Id", scopedLicense.DeviceId);
        SetDefaultRequestHeader("X-Product-Code", "myCollections");
    }

    /// <inheritdoc />
    public async Task<LicenseValidationResult> ValidateLicenseAsync(UserLicense license, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(license);

        var scopedLicense = ForMyCollections(license);
        // Sends the normalized license to "auth/key" without making it the active license; only
        // `UseLicense` does that.
        var response = await _httpClient.PostAsJsonAsync("auth/key", scopedLicense, SerializerOptions, cancellationToken).ConfigureAwait(false);
        // Any non-success status is reported as an invalid license rather than as an exception.
        if (!response.IsSuccessStatusCode)
        {
            _logger?.LogWarning("Validation licence échouée : {Status}", response.StatusCode);
            return LicenseValidationResult.Invalid();
        }

        var payload = await response.Content.ReadFromJsonAsync<LicenseValidationResult>(SerializerOptions, cancellationToken).ConfigureAwait(false);
        // A body that deserializes to null is also treated as an invalid license.
        return payload ?? LicenseValidationResult.Invalid();
    }

    /// <inheritdoc />
    public async Task<CatalogTokenResponse> AuthenticatePublisherAsync(UserLicense license, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(license);

        var myCollectionsLicense = ForMyCollections(license);
        // The wait sits outside the try block, so a cancelled wait never reaches the `Release` in
        // the finally block.
        await _catalogAuthGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // May clear the cached token when the license differs, so the checks below then see
            // null and fall through to a credential login.
            UseLicense(myCollectionsLicense);

            // Token resolution order: reuse the access token while it has more than one minute
            // left, else use the refresh token if it has more than one minute left, else log in
            // with email and key. For example, an access token expiring in 30 seconds is skipped
            // and a refresh is attempted.
            var currentToken = _catalogToken;
            if (currentToken is not null
                && IsSameLicense(_catalogTokenLicense, myCollectionsLicense)
                && currentToken.AccessTokenExpiresAt > DateTimeOffset.UtcNow.AddMinutes(1))
            {
                return currentToken;
            }

            if (currentToken is not null
                && IsSameLicense(_catalogTokenLicense, myCollectionsLicense)
                && currentToken.RefreshTokenExpiresAt > DateTimeOffset.UtcNow.AddMinutes(1))
            {
                using var refreshResponse = await _httpClient.PostAsJsonAsync(
                        "auth/refresh",
                        new CatalogRefreshTokenRequest { RefreshToken = currentToken.RefreshToken },
                        SerializerOptions,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (refreshResponse.IsSuccessStatusCode)
                {
                    var refreshed = await ReadCatalogTokenAsync(refreshResponse, cancellationToken).ConfigureAwait(false);
                    // The refreshed token replaces the cached one and is bound to this license.
                    StoreCatalogToken(refreshed, myCollectionsLicense);
                    return refreshed;
                }

                // Statuses 400, 401, 403, 404 and 405 fall through to a fresh credential login.
                // Any other failure, such as 500, is thrown here by `EnsureSuccessAsync`, which
                // always throws for a non-success response.
                if (!CanAuthenticateWithCredentials(refreshResponse.StatusCode))
                {
                    await EnsureSuccessAsync(refreshResponse, cancellationToken).ConfigureAwait(false);
                }

                // Drops the rejected token before trying credentials, so a failed login below
                // leaves no stale token behind.
                ClearCatalogToken();
            }

            // Reached only when no cached or refreshed token was usable; a credential login cannot
            // proceed without both email and key.
            if (string.IsNullOrWhiteSpace(myCollectionsLicense.Email) || string.IsNullOrWhiteSpace(myCollectionsLicense.Key))
            {
                throw new InvalidOperationException("L'email et la clé Pro sont requis pour synchroniser le catalogue.");
            }

            // Requests a token as a "publisher" client for the "myCollections" product.
            using var response = await _httpClient.PostAsJsonAsync(
                    "auth/token",
                    new CatalogTokenRequest
                    {
                        Email = myCollectionsLicense.Email!,
                        Key = myCollectionsLicense.Key!,
                        DeviceId = myCollectionsLicense.DeviceId,
                        ClientType = "publisher",
                        ProductCode = "myCollections",
                    },
                    SerializerOptions,
                    cancellationToken)
                .ConfigureAwait(false);
            // On failure this throws and nothing is stored, so the cache stays empty.
            await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
            var token = await ReadCatalogTokenAsync(response, cancellationToken).ConfigureAwait(false);
            StoreCatalogToken(token, myCollectionsLicense);
            return token;
        }
        finally
        {
            // Released in finally so an exception or cancellation after entering the gate does not
            // block later callers.
            _catalogAuthGate.Release();
        }
    }

    /// <inheritdoc />
    public async Task<DatabaseIdentity> UpsertDatabaseAsync(DatabaseIdentity identity, CancellationToken cancellationToken)
    {
        // Validation runs before any network call.
        CatalogContract.ValidateDatabaseIdentity(identity);
        // The id is escaped so characters like '/' or '?' stay inside one path segment.
        var databaseId = Uri.EscapeDataString(identity.DatabaseId);
        // `CreateCatalogJsonRequest` throws `InvalidOperationException` if no catalog token
        // matches the active license.
        using var request = CreateCatalogJsonRequest(HttpMethod.Put, $"databases/{databaseId}", identity);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // If the response deserializes to null, the identity that was sent is returned instead.
        return await response.Content.ReadFromJsonAsync<DatabaseIdentity>(SerializerOptions, cancellationToken).ConfigureAwait(false) ?? identity;
    }

    /// <inheritdoc />
    public async Task<string> StartSnapshotAsync(string databaseId, CatalogSnapshotStartRequest request, CancellationToken cancellationToken)
    {
        var escapedDatabaseId = Uri.EscapeDataString(databaseId);
        using var message = CreateCatalogJsonRequest(HttpMethod.Post, $"databases/{escapedDatabaseId}/sync/snapshots", request);
        using var response = await _httpClient.SendAsync(message, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        var payload = await response.Content.ReadFromJsonAsync<CatalogSnapshotStartResponse>(SerializerOptions, cancellationToken).ConfigureAwait(false);
        // A null payload or a null snapshot id both raise `InvalidOperationException`.
        return payload?.SnapshotId ?? throw new InvalidOperationException("L'API n'a pas renvoyé d'identifiant de snapshot.");
    }

    /// <inheritdoc />
    public async Task UploadSnapshotChunkAsync(
        string databaseId,
        string snapshotId,
        int chunkIndex,
        CatalogSnapshotChunkRequest request,
        CancellationToken cancellationToken)
    {
        // Batches are capped at 500 items: 500 passes and 501 throws, before the token check or
        // any request.
        if (request.Items.Count > 500)
        {
            throw new ArgumentOutOfRangeException(nameof(request), "Un lot de snapshot ne peut pas dépasser 500 éléments.");
        }

        var escapedDatabaseId = Uri.EscapeDataString(databaseId);
        var escapedSnapshotId = Uri.EscapeDataString(snapshotId);
        // The chunk index goes into the path unescaped, since an integer needs no escaping.
        using var message = CreateCatalogJsonRequest(
            HttpMethod.Put,
            $"databases/{escapedDatabaseId}/sync/snapshots/{escapedSnapshotId}/chunks/{chunkIndex}",
            request);
        using var response = await _httpClient.SendAsync(message, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task CompleteSnapshotAsync(
        string databaseId,
        string snapshotId,
        CatalogSnapshotCompleteRequest request,
        CancellationToken cancellationToken)
    {
        // Finalizes a snapshot started by `StartSnapshotAsync`; the ids are escaped like in the
        // other snapshot calls.
        var escapedDatabaseId = Uri.EscapeDataString(databaseId);
        var escapedSnapshotId = Uri.EscapeDataString(snapshotId);
        using var message = CreateCatalogJsonRequest(
            HttpMethod.Post,
            $"databases/{escapedDatabaseId}/sync/snapshots/{escapedSnapshotId}/complete",
            request);
        using var response = await _httpClient.SendAsync(message, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<CatalogChangesResponse> PushCatalogChangesAsync(
        string databaseId,
        CatalogChangesRequest request,
        CancellationToken cancellationToken)
    {
        // Same 500-entry cap as snapshot chunks. Every change is then validated before sending,
        // and the first invalid one throws.
        if (request.Changes.Count > 500)
        {
            throw new ArgumentOutOfRangeException(nameof(request), "Un lot de changements ne peut pas dépasser 500 éléments.");
        }

        foreach (var change in request.Changes)
        {
            CatalogContract.ValidateChange(change);
        }

        var escapedDatabaseId = Uri.EscapeDataString(databaseId);
        using var message = CreateCatalogJsonRequest(HttpMethod.Post, $"databases/{escapedDatabaseId}/sync/changes", request);
        using var response = await _httpClient.SendAsync(message, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // A null body gives a default `CatalogChangesResponse` rather than null.
        return await response.Content.ReadFromJsonAsync<CatalogChangesResponse>(SerializerOptions, cancellationToken).ConfigureAwait(false) ?? new();
    }

    /// <inheritdoc />
    public async Task UploadCatalogCoverAsync(
        string databaseId,
        CatalogCoverUpload cover,
        Stream content,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(cover);
        ArgumentNullException.ThrowIfNull(content);

        var escapedDatabaseId = Uri.EscapeDataString(databaseId);
        // The kind is sent as its enum name, for example "Games", matching how
        // `JsonStringEnumConverter` writes it.
        var escapedKind = Uri.EscapeDataString(cover.Kind.ToString());
        var escapedSourceItemId = Uri.EscapeDataString(cover.SourceItemId);
        using var request = new HttpRequestMessage(
            HttpMethod.Put,
            $"databases/{escapedDatabaseId}/items/{escapedKind}/{escapedSourceItemId}/cover");
        // The hash is added without header validation, exactly as stored in the cover metadata.
        request.Headers.TryAddWithoutValidation("X-Content-SHA256", cover.Cover.Hash);
        // The request is disposed by its using declaration, which disposes this `StreamContent`
        // and with it the caller's stream.
        request.Content = new StreamContent(content);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue(cover.Cover.ContentType);
        // The declared length comes from the cover metadata, not from the stream itself.
        request.Content.Headers.ContentLength = cover.Cover.Length;
        // Throws before any network call when no catalog token matches the active license.
        ApplyCatalogAuthorization(request);

        // Returns as soon as headers arrive; the body is read only by `EnsureSuccessAsync` when
        // the status is a failure.
        using var response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<SyncPushResult> PushAsync(IReadOnlyList<SyncChange> changes, CancellationToken cancellationToken)
    {
        // An empty list returns at once without needing a license or making a call.
        if (changes.Count == 0)
        {
            return new SyncPushResult { AcceptedChanges = 0 };
        }

        if (_activeLicense is null)
        {
            throw new InvalidOperationException("Aucune licence active n'est définie pour la synchro.");
        }

        // The active license travels in the body as well as in the default headers.
        var body = new SyncPushRequest
        {
            License = _activeLicense,
            Items = changes.Select(SyncChangeDto.FromDomain).ToArray(),
        };

        var response = await _httpClient.PostAsJsonAsync("sync/push", body, SerializerOptions, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        var payload = await response.Content.ReadFromJsonAsync<SyncPushResponse>(SerializerOptions, cancellationToken)
            .ConfigureAwait(false);

        // A null body is read as zero accepted changes and an empty rejection list.
        payload ??= new SyncPushResponse();

        return new SyncPushResult
        {
            AcceptedChanges = payload.AcceptedChanges,
            RejectedChangeIds = payload.RejectedChangeIds,
            RejectionReason = payload.RejectionReason,
        };
    }

    /// <inheritdoc />
    public async Task<SyncBatch> PullAsync(
        SyncWatermark? since,
        int maxItems,
        CancellationToken cancellationToken)
    {
        // For example, maxItems 100 with watermark token "abc" gives
        // "sync/pull?take=100&watermarkToken=abc". `maxItems` is passed through unchecked.
        var uri = since is null
            ? $"sync/pull?take={maxItems}"
            : $"sync/pull?take={maxItems}&watermarkToken={Uri.EscapeDataString(since.Token)}";

        // Ajout d'une clé (licence) si nécessaire afin d'identifier l'utilisateur du catalogue
        if (this._activeLicense?.Key is not null)
        {
            // The key goes into the query string; `BuildQueryFlags` logs only that it is present,
            // never its value.
            uri += $"&key={Uri.EscapeDataString(this._activeLicense.Key)}";
        }

        using var response = await _httpClient
            .GetAsync(uri, cancellationToken)
            .ConfigureAwait(false);

        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);

        var payload = await response.Content
            .ReadFromJsonAsync<SyncPullResponse>(SerializerOptions, cancellationToken)
            .ConfigureAwait(false) ?? new SyncPullResponse();

        // When the server returns no watermark token, the incoming `since` value (possibly null)
        // is kept. A missing update time defaults to the current UTC time.
        return new SyncBatch
        {
            Changes = payload.Items?.Select(dto => dto.ToDomain()).ToArray() ?? Array.Empty<SyncChange>(),
            Watermark = payload.WatermarkToken is not null
                ? SyncWatermark.FromServer(payload.WatermarkToken, payload.WatermarkUpdatedAt ?? DateTimeOffset.UtcNow)
                : since,
            HasMoreResults = payload.HasMore,
        };
    }

    /// <inheritdoc />
    public async Task<ImageUploadContext> RequestImageUploadAsync(MediaAsset mediaAsset, CancellationToken cancellationToken)
    {
        // Media calls use no catalog token and rely only on the client's default headers.
        var response = await _httpClient.PostAsJsonAsync("media/upload-url", mediaAsset, SerializerOptions, cancellationToken)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        var payload = await response.Content.ReadFromJsonAsync<ImageUploadContext>(SerializerOptions, cancellationToken).ConfigureAwait(false);
        return payload ?? throw new InvalidOperationException("Le service n'a pas renvoyé d'URL d'upload");
    }

    /// <inheritdoc />
    public async Task<ImageDownloadContext> RequestImageDownloadAsync(MediaAsset mediaAsset, CancellationToken cancellationToken)
    {
        // Mirrors `RequestImageUploadAsync`: a non-success status throws, and a null payload
        // raises `InvalidOperationException`.
        var response = await _httpClient.PostAsJsonAsync("media/download-url", mediaAsset, SerializerOptions, cancellationToken)
            .ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        var payload = await response.Content.ReadFromJsonAsync<ImageDownloadContext>(SerializerOptions, cancellationToken).ConfigureAwait(false);
        return payload ?? throw new InvalidOperationException("Le service n'a pas renvoyé d'URL de téléchargement");
    }

    /// <summary>
    /// Returns for 2xx statuses. Otherwise it always throws an `HttpRequestException` carrying the
    /// status code, after logging the method, path, query flags, correlation id and up to 4000
    /// characters of body.
    /// </summary>
    private async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        string details;
        try
        {
            details = await ReadErrorDetailsAsync(response.Content, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown as is instead of being hidden behind the placeholder text.
            throw;
        }
        catch (Exception readException)
        {
            // Any other failure while reading the body is replaced by a placeholder so the
            // original HTTP error still surfaces.
            _logger?.LogWarning(readException, "Impossible de lire le corps de la réponse HTTP.");
            details = "<corps de réponse illisible>";
        }

        // Only the first correlation id value is kept; it is null when the header is absent.
        var correlationId = response.Headers.TryGetValues("X-Correlation-ID", out var correlationValues)
            ? correlationValues.FirstOrDefault()
            : null;
        var requestUri = response.RequestMessage?.RequestUri;
        // The path never includes the query. An absolute URI uses `AbsolutePath`, and a relative
        // one is cut at the first '?', so "sync/pull?take=100" becomes "sync/pull".
        var path = requestUri is null
            ? "n/a"
            : requestUri.IsAbsoluteUri
                ? requestUri.AbsolutePath
                : requestUri.OriginalString.Split('?', 2)[0];
        var method = response.RequestMessage?.Method.Method ?? "HTTP";
        // Query flags are built only for absolute URIs that have a non-blank query; everything
        // else gets an empty suffix.
        var queryFlags = requestUri is not null && requestUri.IsAbsoluteUri && !string.IsNullOrWhiteSpace(requestUri.Query)
            ? " " + BuildQueryFlags(requestUri)
            : string.Empty;

        _logger?.LogError(
            "Requête HTTP échouée {Status} {Reason} method={Method} path={Path}{QueryFlags} correlationId={CorrelationId}: {Content}",
            response.StatusCode,
            response.ReasonPhrase ?? "n/a",
            method,
            path,
            queryFlags,
            correlationId ?? "n/a",
            details);

        var exception = new HttpRequestException(
            $"{method} {path} a échoué avec {(int)response.StatusCode} " +
            $"({response.ReasonPhrase ?? "n/a"}){queryFlags} " +
            $"correlationId={correlationId ?? "n/a"} : {details}",
            null,
            response.StatusCode);
        // The body and correlation id are also stored in `Data` so callers can read them without
        // parsing the message.
        exception.Data["ResponseBody"] = details;
        if (!string.IsNullOrWhiteSpace(correlationId))
        {
            exception.Data["CorrelationId"] = correlationId;
        }

        throw exception;
    }

    /// <summary>
    /// Reads at most 4001 characters. A 6000-character body keeps its first 4000 characters,
    /// trimmed, plus "...", while a body of exactly 4000 characters gets no ellipsis.
    /// </summary>
    private static async Task<string> ReadErrorDetailsAsync(HttpContent content, CancellationToken cancellationToken)
    {
        await using var stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 1_024, leaveOpen: false);

        var buffer = new char[MaxErrorDetailsLength + 1];
        var totalRead = 0;
        // Loops because `ReadAsync` may return fewer characters than requested; a return of 0
        // marks the end of the stream.
        while (totalRead < buffer.Length)
        {
            var read = await reader.ReadAsync(buffer.AsMemory(totalRead, buffer.Length - totalRead), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            totalRead += read;
        }

        if (totalRead == 0)
        {
            return "<réponse vide>";
        }

        // Trimming happens after truncation, so a body of only whitespace is reported as empty as
        // well.
        var message = new string(buffer, 0, Math.Min(totalRead, MaxErrorDetailsLength)).Trim();
        if (string.IsNullOrWhiteSpace(message))
        {
            return "<réponse vide>";
        }

        return totalRead > MaxErrorDetailsLength ? message + "..." : message;
    }

    /// <summary>
    /// Keeps only take, key and watermarkToken, and replaces the key and watermark values with
    /// "present". For example, "?take=50&amp;key=X&amp;foo=1" gives "take=50 key=present", while
    /// unknown parameters are dropped.
    /// </summary>
    private static string BuildQueryFlags(Uri uri)
    {
        if (uri is null || string.IsNullOrWhiteSpace(uri.Query))
        {
            return "query=none";
        }

        var queryParts = uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries);
        var flags = new List<string>(queryParts.Length);
        foreach (var part in queryParts)
        {
            // With `RemoveEmptyEntries`, "take=" yields only the key, so its value becomes empty
            // and the flag reads "take=".
            var tokens = part.Split('=', 2, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0)
            {
                continue;
            }

            var key = tokens[0];
            var value = tokens.Length == 2 ? tokens[1] : string.Empty;
            switch (key)
            {
                case "key":
                    flags.Add("key=present");
                    break;
                case "watermarkToken":
                    flags.Add("watermark=present");
                    break;
                case "take":
                    flags.Add("take=" + value);
                    break;
            }
        }

        return flags.Count == 0 ? "query=none" : string.Join(" ", flags);
    }

    /// <summary>
    /// Refresh failures with these statuses still allow a fresh login with email and key; any other
    /// status is rethrown.
    /// </summary>
    private static bool CanAuthenticateWithCredentials(HttpStatusCode statusCode)
        => statusCode is HttpStatusCode.BadRequest
        or HttpStatusCode.Unauthorized
        or HttpStatusCode.Forbidden
        or HttpStatusCode.NotFound
        or HttpStatusCode.MethodNotAllowed;

    /// <summary>
    /// The caller owns and disposes the returned request. It throws before returning if no usable
    /// catalog token exists.
    /// </summary>
    private HttpRequestMessage CreateCatalogJsonRequest<T>(HttpMethod method, string requestUri, T payload)
    {
        var request = new HttpRequestMessage(method, requestUri)
        {
            Content = JsonContent.Create(payload, options: SerializerOptions),
        };
        ApplyCatalogAuthorization(request);
        return request;
    }

    private void ApplyCatalogAuthorization(HttpRequestMessage request)
    {
        var token = _catalogToken;
        var license = _catalogTokenLicense;
        // The token must exist and belong to the active license. After `UseLicense` switches to
        // another email, for example, the token is cleared and every catalog call throws until
        // `AuthenticatePublisherAsync` runs again.
        if (token is null || license is null || !IsSameLicense(license, _activeLicense))
        {
            throw new InvalidOperationException("Aucun jeton catalogue n'est disponible pour cette requête.");
        }

        // The token's own type is used as the scheme, for example "Bearer".
        request.Headers.Authorization = new AuthenticationHeaderValue(token.TokenType, token.AccessToken);
        // License headers come from the license the token was issued for, not from the client
        // defaults.
        ApplyLicenseHeaders(request, license);
    }

    private static void ApplyLicenseHeaders(HttpRequestMessage request, UserLicense license)
    {
        request.Headers.TryAddWithoutValidation("X-Pro-Key", license.Key);
        request.Headers.TryAddWithoutValidation("X-User-Email", license.Email);
        request.Headers.TryAddWithoutValidation("X-Device-Id", license.DeviceId);
        request.Headers.TryAddWithoutValidation("X-Product-Code", "myCollections");
    }

    /// <summary>
    /// A normalized copy is stored so later `IsSameLicense` checks compare like with like.
    /// </summary>
    private void StoreCatalogToken(CatalogTokenResponse token, UserLicense license)
    {
        _catalogToken = token;
        _catalogTokenLicense = ForMyCollections(license);
    }

    private void ClearCatalogToken()
    {
        _catalogToken = null;
        _catalogTokenLicense = null;
    }

    /// <summary>
    /// Key, device id and product code compare ordinally, while email ignores case;
    /// `ProductVersion` is not compared. A null on either side means different, so two null
    /// licenses never match.
    /// </summary>
    private static bool IsSameLicense(UserLicense? left, UserLicense? right)
    {
        return left is not null
               && right is not null
               && string.Equals(left.Key, right.Key, StringComparison.Ordinal)
               && string.Equals(left.Email, right.Email, StringComparison.OrdinalIgnoreCase)
               && string.Equals(left.DeviceId, right.DeviceId, StringComparison.Ordinal)
               && string.Equals(left.ProductCode, right.ProductCode, StringComparison.Ordinal);
    }

    private static async Task<CatalogTokenResponse> ReadCatalogTokenAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // Throws `InvalidOperationException` when the token body deserializes to null.
        var token = await response.Content.ReadFromJsonAsync<CatalogTokenResponse>(SerializerOptions, cancellationToken)
            .ConfigureAwait(false);
        return token ?? throw new InvalidOperationException("L'API n'a pas renvoyé de jeton d'accès.");
    }

    /// <summary>
    /// Returns a new instance and leaves the argument untouched. Only the listed properties are
    /// copied, with the product code forced to "myCollections".
    /// </summary>
    private static UserLicense ForMyCollections(UserLicense license)
    {
        return new UserLicense
        {
            Key = license.Key,
            Email = license.Email,
            DeviceId = license.DeviceId,
            ProductVersion = license.ProductVersion,
            ProductCode = "myCollections",
        };
    }

    /// <summary>
    /// Removes the header first because `Add` would otherwise append a second value.
    /// </summary>
    private void SetDefaultRequestHeader(string name, string? value)
    {
        _httpClient.DefaultRequestHeaders.Remove(name);
        if (!string.IsNullOrWhiteSpace(value))
        {
            _httpClient.DefaultRequestHeaders.Add(name, value);
        }
    }

    /// <summary>
    /// Body of "sync/push", serialized as "license" and "items" under the camelCase policy.
    /// </summary>
    private sealed record SyncPushRequest
    {
        public required UserLicense License { get; init; }
        public required IReadOnlyList<SyncChangeDto> Items { get; init; }
    }

    /// <summary>
    /// Missing fields deserialize to zero, an empty list and null respectively.
    /// </summary>
    private sealed record SyncPushResponse
    {
        public int AcceptedChanges { get; init; }
        public IReadOnlyList<string> RejectedChangeIds { get; init; } = Array.Empty<string>();
        public string? RejectionReason { get; init; }
    }

    /// <summary>
    /// Body returned by "sync/pull"; a missing "items" field leaves an empty list.
    /// </summary>
    private sealed record SyncPullResponse
    {
        public IReadOnlyList<SyncChangeDto> Items { get; init; } = Array.Empty<SyncChangeDto>();
        public string? WatermarkToken { get; init; }
        public DateTimeOffset? WatermarkUpdatedAt { get; init; }
        public bool HasMore { get; init; }
    }

    /// <summary>
    /// Wire form of a sync change: kind and type are strings, and the payload is text instead of
    /// `BinaryData`.
    /// </summary>
    private sealed record SyncChangeDto
    {
        public required string ChangeId { get; init; }
        public required string EntityId { get; init; }
        public required string EntityKind { get; init; }
        public required string ChangeType { get; init; }
        public required DateTimeOffset Timestamp { get; init; }
        public string? Payload { get; init; }
        public IReadOnlyDictionary<string, string>? Metadata { get; init; }

        /// <summary>
        /// The payload is turned into text with `BinaryData.ToString`, which decodes the bytes as
        /// UTF-8.
        /// </summary>
        public static SyncChangeDto FromDomain(SyncChange change) =>
            new()
            {
                ChangeId = change.ChangeId,
                EntityId = change.EntityId,
                EntityKind = change.EntityKind.ToString(),
                ChangeType = change.ChangeType.ToString(),
                Timestamp = change.Timestamp,
                Payload = change.Payload?.ToString(),
                Metadata = change.Metadata,
            };

        public SyncChange ToDomain()
        {
            var kind = ParseKind(EntityKind);
            // An unrecognized change type silently becomes the enum's default value instead of
            // failing.
            var type = Enum.TryParse<SyncChangeType>(ChangeType, ignoreCase: true, out var parsedType)
                ? parsedType
                : default;
            // The text payload is turned back into UTF-8 bytes.
            BinaryData? payload = Payload is null ? null : BinaryData.FromString(Payload);

            return new SyncChange
            {
                ChangeId = ChangeId,
                EntityId = EntityId,
                EntityKind = kind,
                ChangeType = type,
                Timestamp = Timestamp,
                Payload = payload,
                Metadata = Metadata,
            };
        }

        /// <summary>
        /// Blank input maps to `Unknown`. Enum names are tried first, case-insensitively, and
        /// `Enum.TryParse` also accepts numeric strings. Then trimmed, lowercased aliases are
        /// tried.
        /// </summary>
        private static CollectionEntityKind ParseKind(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return CollectionEntityKind.Unknown;
            }

            if (Enum.TryParse<CollectionEntityKind>(value, ignoreCase: true, out var parsed))
            {
                return parsed;
            }

            // For example, " Livres " becomes "livres" and maps to `Books`; anything unlisted maps
            // to `Unknown`.
            return value.Trim().ToLowerInvariant() switch
            {
                "game" or "jeux" or "games" or "jeu" => CollectionEntityKind.Games,
                "film" or "movie" or "films" or "movies" => CollectionEntityKind.Movies,
                "serie" or "series" => CollectionEntityKind.Series,
                "music" or "musique" => CollectionEntityKind.Music,
                "book" or "books" or "livre" or "livres" => CollectionEntityKind.Books,
                "apps" or "app" => CollectionEntityKind.Apps,
                "xxx" => CollectionEntityKind.Xxx,
                "nds" => CollectionEntityKind.Nds,
                "artist" or "artists" => CollectionEntityKind.Artists,
                _ => CollectionEntityKind.Unknown,
            };
        }
    }

    /// <summary>
    /// Purge les anciens enregistrements de <see cref="SyncChangeLog"/> côté serveur.
    /// </summary>
    public async Task PurgeChangeLogAsync(CancellationToken cancellationToken)
    {
        // Requires `UseLicense` to have been called first.
        if (_activeLicense is null)
        {
            throw new InvalidOperationException("Aucune licence active n'est définie pour la synchro.");
        }

        // The active license is sent as the request body.
        var response = await _httpClient.PostAsJsonAsync("sync/purge", _activeLicense, SerializerOptions, cancellationToken)
            .ConfigureAwait(false);

        // Si l'endpoint n'existe pas côté serveur, on ignore simplement (idempotent)
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            // A 404 is treated as a server without this endpoint and is ignored.
            _logger?.LogInformation("Endpoint sync/purge absent, purge ignorée.");
            return;
        }

        // Other failures are only logged with their full body; unlike the other calls, no
        // exception is thrown.
        if (!response.IsSuccessStatusCode)
        {
            var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            _logger?.LogWarning("Purge SyncChangeLog échouée {Status}: {Content}", response.StatusCode, content);
        }
    }
}
