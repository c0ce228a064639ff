/*
 * Decides whether an XML import node duplicates an earlier node in the same run or a record
 * already in the database, for one entity type fixed at construction. IsDuplicateAsync
 * fingerprints the node, checks that fingerprint against those seen so far, then fetches candidate
 * ids by title, bar code and season and compares against fingerprints of those records.
 * LoadCompleteAsync loads each candidate and fills in media, artist credits and, for movies,
 * metadata categories before it is fingerprinted. Database fingerprints are cached per id for the
 * detector's lifetime, so a record changed after its first load keeps its earlier fingerprint.
 */
using System.Linq;

namespace myCollections.BL.Imports
{
    internal sealed class XmlImportDuplicateDetector
    {
        private readonly myCollections.Utils.Enums.EntityType _entityType;
        /// <summary>
        /// Maps candidate id to the fingerprint of its loaded record; a candidate that failed to
        /// load is never stored, so it is retried for later nodes.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> _databaseFingerprints = new();
        /// <summary>
        /// Holds the fingerprint of every non-null node checked so far, with the same ordinal
        /// comparison used against database fingerprints.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<string> _seenFingerprints = new(System.StringComparer.Ordinal);

        public XmlImportDuplicateDetector(myCollections.Utils.Enums.EntityType entityType)
        {
            _entityType = entityType;
        }

        public async System.Threading.Tasks.Task<bool> IsDuplicateAsync(System.Xml.Linq.XElement node)
        {
            // A null node is not a duplicate and leaves both collections untouched.
            if (node == null) return false;

            var title = ElementValue(node, "Title");
            // Movie titles are cleaned before both fingerprinting and candidate lookup, so the two
            // use the same title.
            if (_entityType == myCollections.Utils.Enums.EntityType.Movie)
                title = await myCollections.Utils.Util.CleanExtensions(title).ConfigureAwait(false);

            var fingerprint = XmlImportFingerprint.FromXml(_entityType, node, title);
            // Add returns false for a fingerprint already present, so a repeated node is a
            // duplicate without any database query; the first occurrence is recorded even if it
            // later matches the database.
            if (!_seenFingerprints.Add(fingerprint)) return true;

            var barCode = ElementValue(node, "BarCode");
            // A missing or non-numeric Season gives null: "" or "S1" gives null, "2" gives 2.
            var season = ParseNullableInt(ElementValue(node, "Season"));
            var candidateIds = await myCollections.Data.Dals.DalXmlImport.GetCandidateIds(_entityType, title, barCode, season).ConfigureAwait(false);

            foreach (var candidateId in candidateIds)
            {
                if (!_databaseFingerprints.TryGetValue(candidateId, out var databaseFingerprint))
                {
                    var candidate = await LoadCompleteAsync(candidateId).ConfigureAwait(false);
                    if (candidate == null) continue;
                    databaseFingerprint = XmlImportFingerprint.FromEntity(_entityType, candidate);
                    _databaseFingerprints[candidateId] = databaseFingerprint;
                }

                // The first candidate with an identical fingerprint ends the search; no match
                // returns false.
                if (string.Equals(fingerprint, databaseFingerprint, System.StringComparison.Ordinal)) return true;
            }

            return false;
        }

        /// <summary>
        /// Returns null for entity types without a case, which IsDuplicateAsync skips.
        /// </summary>
        private async System.Threading.Tasks.Task<myCollections.Data.SqlLite.IMyCollectionsData> LoadCompleteAsync(string id)
        {
            myCollections.Data.SqlLite.IMyCollectionsData candidate;
            switch (_entityType)
            {
                case myCollections.Utils.Enums.EntityType.Apps:
                    candidate = await myCollections.Data.Dals.DalApps.Get(id, true).ConfigureAwait(false);
                    break;
                case myCollections.Utils.Enums.EntityType.Books:
                    candidate = await myCollections.Data.Dals.DalBooks.Get(id, false, true).ConfigureAwait(false);
                    break;
                case myCollections.Utils.Enums.EntityType.Games:
                    candidate = await myCollections.Data.Dals.DalGames.Get(id, true).ConfigureAwait(false);
                    break;
                case myCollections.Utils.Enums.EntityType.Movie:
                    candidate = await myCollections.Data.Dals.DalMovie.Get(id, false, false, false, false, false, false).ConfigureAwait(false);
                    break;
                case myCollections.Utils.Enums.EntityType.Music:
                    candidate = await myCollections.Data.Dals.DalMusic.Get(id, true).ConfigureAwait(false);
                    break;
                case myCollections.Utils.Enums.EntityType.Nds:
                    candidate = await myCollections.Data.Dals.DalNds.Get(id, true).ConfigureAwait(false);
                    break;
                case myCollections.Utils.Enums.EntityType.Series:
                    candidate = await myCollections.Data.Dals.DalSeries.Get(id, true).ConfigureAwait(false);
                    break;
                case myCollections.Utils.Enums.EntityType.XXX:
                    candidate = await myCollections.Data.Dals.DalXxx.Get(id, true).ConfigureAwait(false);
                    break;
                default:
                    return null;
            }

            // Only MyCollectionsData instances are enriched; other implementations are returned as
            // loaded.
            if (candidate is myCollections.Data.SqlLite.MyCollectionsData data)
            {
                if (!string.IsNullOrWhiteSpace(data?.Media?.Name))
                {
                    // The stored media found by name replaces the loaded one only when the lookup
                    // returns a record.
                    var media = await myCollections.Data.Dals.Dal.GetInstance.GetMediaByName(data.Media.Name).ConfigureAwait(false);
                    if (media != null) data.Media = media;
                }

                if (data?.Artists != null)
                {
                    foreach (var artist in data.Artists.Where(item => item != null))
                        artist.ArtistCredits = await myCollections.Data.Dals.DalArtist.GetArtistCreditbyId(artist.Id).ConfigureAwait(false);
                }

                if (_entityType == myCollections.Utils.Enums.EntityType.Movie && data?.MetaDatas != null)
                {
                    foreach (var metaData in data.MetaDatas.Where(item => item != null))
                        metaData.Category = await myCollections.Data.Dals.DalXmlImport.GetMetaDataCategory(metaData.Id).ConfigureAwait(false);
                }
            }

            return candidate;
        }

        private static string ElementValue(System.Xml.Linq.XElement node, string name)
        {
            // A missing element gives an empty string, so callers never receive null here.
            return node.Element(name)?.Value ?? string.Empty;
        }

        private static int? ParseNullableInt(string value)
        {
            return int.TryParse(value, out var number) ? number : (int?)null;
        }
    }
}
