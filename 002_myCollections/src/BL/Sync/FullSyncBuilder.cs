/*
 * Reads every record of each requested entity type through the service from Util.GetService and
 * turns the records into sync payloads: Upsert changes in BuildAsync, or validated catalog items
 * in BuildCatalogAsync. Both paths share one mapper, built with the optional image cache. The
 * catalog path first counts the records of each type to size its progress reports. It then loads
 * artists (books only) and genres for each record through a per-type SQL relation before mapping
 * it. Cancellation is checked before each type and each record.
 */
using myCollections.Core.Catalog;
using myCollections.Core.Caching;
using myCollections.Core.Synchronization;
using myCollections.BL.Services;
using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using myCollections.Utils;
using myCollections.Utils.Enums;
using System.Collections;

namespace myCollections.BL.Sync;

/// <summary>
/// Lit les tables locales et produit le snapshot complet à pousser.
/// Quand un <see cref="IImageCache"/> est fourni, les visuels sont passés en octets optimisés
/// et mis en cache persistant, hors du thread UI — la synchro s’exécute sur un thread de pool sans
/// contexte de synchronisation, donc aucun re-marshalling UI n’est possible ici.
/// </summary>
public sealed class FullSyncBuilder
{
    /// <summary>
    /// Created once in the constructor and reused by both build methods, so the image-cache
    /// behaviour is fixed for the life of the instance.
    /// </summary>
    private readonly CollectionItemSyncMapper _mapper;

    public FullSyncBuilder(IImageCache? imageCache = null)
    {
        _mapper = new CollectionItemSyncMapper(imageCache);
    }

    /// <summary>
    /// Returns one Upsert change per record, in the order of entityTypes and then of GetAll. Types
    /// with no service are skipped silently, so an empty or unsupported sequence yields an empty
    /// list.
    /// </summary>
    public async Task<IReadOnlyList<SyncChange>> BuildAsync(
        IEnumerable<EntityType> entityTypes,
        IProgress<string>? progress,
        CancellationToken cancellationToken)
    {
        var changes = new List<SyncChange>();

        foreach (var entityType in entityTypes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report($"Lecture des {entityType}...");

            var service = Util.GetService(entityType);
            if (service is null)
                continue;

            // ConfigureAwait(false) keeps continuations off any captured context, which matches
            // running on a pool thread.
            var items = await service.GetAll().ConfigureAwait(false);
            // OfType drops records that don't implement IMyCollectionsData, so they never reach
            // the mapper.
            foreach (var data in items.OfType<IMyCollectionsData>())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var collectionItem = await _mapper.MapAsync(data, cancellationToken).ConfigureAwait(false);
                changes.Add(SyncChange.FromEntity(collectionItem, SyncChangeType.Upsert));
            }
        }

        return changes;
    }

    /// <summary>
    /// Prépare les titres du catalogue avec auteurs, genres et couverture déjà résolus.
    /// </summary>
    public async Task<IReadOnlyList<CatalogItemLite>> BuildCatalogAsync(
        IEnumerable<EntityType> entityTypes,
        IProgress<CatalogSynchronizationProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entityTypes);

        var items = new List<CatalogItemLite>();
        // Distinct keeps a type from being counted and mapped twice. ToArray materializes the
        // result because it is enumerated twice below.
        var requestedEntityTypes = entityTypes.Distinct().ToArray();
        // Taken once before any reading, so every item in the snapshot carries the same timestamp.
        var snapshotTimestamp = DateTimeOffset.UtcNow;
        // Total = 1 gives progress a non-zero denominator before the real count is known.
        progress?.Report(new CatalogSynchronizationProgress { Message = "Lecture de la collection...", Current = 0, Total = 1 });

        // Summed from GetItemsNumber rather than from the mapped records, so it may differ from
        // the final current. For example, types with 3 and 5 records give a total of 8.
        var total = 0;
        foreach (var entityType in requestedEntityTypes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var service = Util.GetService(entityType);
            if (service is not null)
                total += await CommonServices.GetItemsNumber(entityType).ConfigureAwait(false);
        }

        var current = 0;
        progress?.Report(new CatalogSynchronizationProgress { Message = "Préparation des titres...", Current = current, Total = total });

        foreach (var entityType in requestedEntityTypes)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var service = Util.GetService(entityType);
            if (service is null)
                continue;

            var entities = await service.GetAll().ConfigureAwait(false);
            foreach (var data in entities.OfType<IMyCollectionsData>())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Must run before MapCatalogAsync because it fills data.Artists and data.Genres in
                // place, and the mapper reads the record afterwards.
                await HydrateCatalogRelationsAsync(entityType, data).ConfigureAwait(false);
                var item = await _mapper.MapCatalogAsync(data, snapshotTimestamp, cancellationToken).ConfigureAwait(false);
                // Each item is checked against the catalog contract before it is kept.
                CatalogContract.ValidateItem(item);
                items.Add(item);
                current++;
                // Reported after every item, with current counting across all types. For example,
                // the 2nd book after 3 apps reports 5 of total.
                progress?.Report(new CatalogSynchronizationProgress
                {
                    Message = $"Préparation des titres ({GetEntityDisplayName(entityType)})...",
                    Current = current,
                    Total = total
                });
            }
        }

        return items;
    }

    /// <summary>
    /// Complète les relations riches utilisées par le catalogue.
    /// </summary>
    private static async Task HydrateCatalogRelationsAsync(EntityType entityType, IMyCollectionsData data)
    {
        // Only books get their full artist list here, with getArtistCredits and onlyFirst both false.
        if (entityType == EntityType.Books)
            data.Artists = await DalArtist.GetArtists(data.Id, EntityType.Books, getArtistCredits: false, onlyFirst: false).ConfigureAwait(false);

        // Null for types without a listed relation, which leaves data.Genres untouched.
        var relation = GetGenreRelation(entityType, data);
        if (relation is not null)
        {
            var tuple = relation.Value;
            // For Series, the fourth value passed is SerieId when it is non-blank and Id
            // otherwise.
            data.Genres = await Dal.GetGenres(tuple.Table, tuple.Label, tuple.Alias, tuple.RelationColumn, tuple.RelationKey).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Retourne la relation SQL des genres quand elle doit être résolue spécifiquement par le catalogue.
    /// </summary>
    private static (string Table, string Label, string Alias, string RelationColumn, string RelationKey)? GetGenreRelation(EntityType entityType, IMyCollectionsData data) => entityType switch
    {
        EntityType.Apps => ("AppType", "Apps_AppType", "Apps_Id", data.Id, "AppType_Id"),
        EntityType.Books => ("BookType", "Books_BookType", "Books_Id", data.Id, "BookType_Id"),
        EntityType.Games => ("GamezType", "Gamez_GamezType", "Gamez_Id", data.Id, "GamezType_Id"),
        EntityType.Movie => ("Movie_Genre", "Movie_MovieGenre", "Movie_Id", data.Id, "MovieGenre"),
        EntityType.Music => ("Music_Genre", "Music_MusicGenre", "Music_Id", data.Id, "MusicGenre_Id"),
        EntityType.Nds => ("GamezType", "Nds_GamezType", "Nds_Id", data.Id, "GamezType_Id"),
        EntityType.Series => ("Movie_Genre", "Series_MovieGenre", "Series_Id", string.IsNullOrWhiteSpace(data.SerieId) ? data.Id : data.SerieId, "Genre_Id"),
        EntityType.XXX => ("XXX_Genre", "XXX_XXXGenre", "XXX_Id", data.Id, "Genre_Id"),
        _ => null
    };

    /// <summary>
    /// Retourne un libellé utilisateur pour le type d’entité synchronisé.
    /// </summary>
    private static string GetEntityDisplayName(EntityType entityType) => entityType switch
    {
        EntityType.Apps => "Applications",
        EntityType.Books => "Livres",
        EntityType.Games => "Jeux",
        EntityType.Movie => "Films",
        EntityType.Music => "Musique",
        EntityType.Nds => "Nintendo DS",
        EntityType.Series => "Séries",
        EntityType.XXX => "XXX",
        _ => entityType.ToString()
    };
}
