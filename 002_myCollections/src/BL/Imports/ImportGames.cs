/*
 * Imports games into the local collection either from semicolon-separated text lines or from XML
 * elements, and the constructor used decides which worker Start runs on a thread-pool task. Text
 * lines whose first field is "Game" are read by position, with a tail read from the end; any other
 * line is read as title, genre and comments. The XML worker skips elements the duplicate detector
 * flags and reads the rest by element name. Both workers check the cancel flag and the pro-version
 * lock before each item, store the game, attach linked data and save it again, catching and
 * logging their own exceptions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

using myCollections.BL.Services;
using myCollections.Controls;
using myCollections.Data.Dals;
using myCollections.Data.SqlLite;
using myCollections.Utils;
using myCollections.Utils.Enums;


namespace myCollections.BL.Imports
{
    internal class ImportGames : IProgressOperation
    {
        public event EventHandler ProgressTotalChanged;
        public event EventHandler ProgressChanged;
        public event EventHandler Complete;
        public event EventHandler MessageChanged;

        private readonly string _mediaId;
        private readonly List<string> _selectedItems;
        private readonly IEnumerable<XElement> _selectedElement;
        private int _current;

        private int _intAddedItem;
        private int _intNotAddedItem;

        private bool _isCancelationPending;
        private int _total;
        private string _message;

        private readonly GameImport _importType;


        /// <summary>
        /// The list must be a List&lt;string&gt;; any other IList leaves _selectedItems null. Every
        /// game created from it is put on the media with the given id.
        /// </summary>
        public ImportGames(IList selectedItems, string mediaId)
        {
            _current = 1;
            _selectedItems = selectedItems as List<string>;
            _mediaId = mediaId;
            _importType = GameImport.Csv;
        }

        /// <summary>
        /// Each element is one game. The sequence is enumerated once for the count and again for
        /// the import.
        /// </summary>
        public ImportGames(IEnumerable<XElement> nodes)
        {
            _current = 1;
            _selectedElement = nodes;
            _importType = GameImport.XML;
        }

        public async void Start()
        {
            // ConfigureAwait(true) brings Complete back to the context that called Start, if it
            // has one.
            if (_importType == GameImport.XML)
                await Task.Run(worker_DoWork_XML).ConfigureAwait(true);
            else
                await Task.Run(worker_DoWork).ConfigureAwait(true);

            OnComplete(EventArgs.Empty);
        }

        public int Total
        {
            get => _total;
            private set
            {
                _total = value;
                OnProgressTotalChanged(EventArgs.Empty);
            }
        }

        public int AddedItem => _intAddedItem;

        public int NotAddedItem => _intNotAddedItem;

        public int Current
        {
            get => _current;
            private set
            {
                _current = value;
                OnProgressChanged(EventArgs.Empty);
            }
        }

        public IList RemovedItems => null;

        public string Message
        {
            get => _message;
            private set
            {
                _message = value;
                OnMessageChanged(EventArgs.Empty);
            }
        }

        public void CancelAsync()
        {
            // Only sets a flag that the workers read once before each item, so an item in progress
            // is still finished.
            _isCancelationPending = true;
        }

        public bool IsLocked { get; set; }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        private async Task worker_DoWork()
        {
            try
            {
                Total = _selectedItems.Count;

                foreach (string item in _selectedItems)
                {
                    if (_isCancelationPending)
                        return;

                    // If the games entity is locked and cannot be unlocked, IsLocked is set and
                    // the import stops, leaving earlier lines stored.
                    if (await ProVersionServices.DoILockWithoutPoupUp(EntityType.Games).ConfigureAwait(false))
                        if (!await ProVersionServices.TryUnlockProVersion(EntityType.Games).ConfigureAwait(false))
                        {
                            IsLocked = true;
                            return;
                        }

                    // Blank or whitespace-only lines count as not added.
                    if (!string.IsNullOrWhiteSpace(item))
                    {
                        string[] attributes = item.Split(';');
                        if (attributes == null || attributes.Length == 0)
                        {
                            Current++;
                            continue;
                        }

                        // A line whose first field is "Family", in any letter case, is passed over
                        // without counting as added or not added; only Current moves on.
                        if (string.Equals(attributes[0], "Family", StringComparison.OrdinalIgnoreCase))
                        {
                            Current++;
                            continue;
                        }

                        // For example, "Game;Halo;..." takes the positional branch with the title
                        // Halo, while "Halo;Shooter;Great" falls to the short layout below.
                        bool isMyCollectionsExport = attributes.Length >= 2 && string.Equals(attributes[0], "Game", StringComparison.OrdinalIgnoreCase);

                        if (isMyCollectionsExport)
                        {
                            // The Gamez is disposed when this block ends, after the final update.
                            using (Gamez games = new Gamez
                            {
                                Title = attributes[1],
                                Media = new Media { Id = _mediaId },
                                AddedDate = DateTime.Now
                            })
                            {
                                // A line with 19 or more fields carries an extra public-rating
                                // column at index 5, and every column from the description onward
                                // moves right by one. For example, with 19 fields the description
                                // is read from index 6 and the platform from index 13.
                                int shift = attributes.Length >= 19 ? 1 : 0;

                                // Fields 2 to 4 come before any shift: publisher, release date and
                                // my rating. A blank publisher field leaves Publisher null, and a
                                // publisher not yet known is added through Dal.AddPublisher.
                                if (attributes.Length > 2 && !string.IsNullOrWhiteSpace(attributes[2]))
                                    games.Publisher = await PublisherServices.GetPublisher(attributes[2], "App_Editor").ConfigureAwait(false);
                                if (games.Publisher != null && games.Publisher.IsNew)
                                    _ = await Dal.AddPublisher("App_Editor", games.Publisher).ConfigureAwait(false);

                                if (attributes.Length > 3 && DateTime.TryParse(attributes[3], out DateTime released))
                                    games.ReleaseDate = released;
                                if (attributes.Length > 4 && int.TryParse(attributes[4], out int myRating))
                                    games.MyRating = myRating;
                                // The public rating is read only when the extra column is present;
                                // with fewer than 19 fields it stays unset.
                                if (shift == 1 && attributes.Length > 5 && double.TryParse(attributes[5], out double publicRating))
                                    games.PublicRating = publicRating;
                                // Each positional field is read only if the line is long enough,
                                // so a short line leaves the later fields unset. Numbers that do
                                // not parse are skipped, and an unparsable added date keeps
                                // DateTime.Now.
                                if (attributes.Length > 5 + shift)
                                    games.Description = attributes[5 + shift];
                                if (attributes.Length > 7 + shift && DateTime.TryParse(attributes[7 + shift], out DateTime added))
                                    games.AddedDate = added;
                                if (attributes.Length > 9 + shift)
                                    games.FilePath = attributes[9 + shift];
                                if (attributes.Length > 10 + shift)
                                    games.FileName = attributes[10 + shift];
                                if (attributes.Length > 12 + shift && !string.IsNullOrWhiteSpace(attributes[12 + shift]))
                                    games.Platform = await GameServices.GetPlatform(attributes[12 + shift], true).ConfigureAwait(false);

                                // The last five fields are read from the end of the line, whatever
                                // its length. With 19 fields, last is 18, so the bar code is field
                                // 18, links 17, metadata 16, comments 15 and runtime 14.
                                int last = attributes.Length - 1;
                                if (last >= 0)
                                    games.BarCode = attributes[last];
                                // The links and metadata fields are held back until the game has
                                // been stored below.
                                string linksField = (last - 1 >= 0) ? attributes[last - 1] : string.Empty;
                                string metaField = (last - 2 >= 0) ? attributes[last - 2] : string.Empty;
                                // A blank comments field leaves Comments unset, and a runtime that
                                // is not an integer leaves Runtime unset.
                                if (last - 3 >= 0 && !string.IsNullOrWhiteSpace(attributes[last - 3]))
                                    games.Comments = attributes[last - 3];
                                if (last - 4 >= 0 && int.TryParse(attributes[last - 4], out int runtime))
                                    games.Runtime = runtime;

                                // Stored here, before genres, metadata and links are attached to
                                // it.
                                _ = await DalGames.AddAsync(games).ConfigureAwait(false);

                                if (attributes.Length > 6 + shift && !string.IsNullOrWhiteSpace(attributes[6 + shift]))
                                {
                                    // Genres are split on commas without trimming, so "Action,RPG"
                                    // yields the names "Action" and "RPG", all sent in one call.
                                    string[] genres = attributes[6 + shift].Split(',');
                                    _ = await GenreServices.AddGenres(genres, games).ConfigureAwait(false);
                                }

                                // Metadata names are split on commas and trimmed, and empty ones
                                // are dropped, so " a, ,b" links "a" and "b".
                                if (!string.IsNullOrWhiteSpace(metaField))
                                    await MetaDataServices.Link(
                                        games,
                                        metaField.Split(',')
                                        .Select(x => x.Trim())
                                        .Where(x => !string.IsNullOrWhiteSpace(x))).ConfigureAwait(false);


                                // The whole links field goes to AddLinksAsync as one string; it is
                                // not split here.
                                if (!string.IsNullOrWhiteSpace(linksField))
                                    await LinksServices.AddLinksAsync(linksField, games).ConfigureAwait(false);

                                // Called last, after all linked data has been attached.
                                await CommonServices.Update(games).ConfigureAwait(false);

                                _intAddedItem++;
                            }
                        }
                        else if (!string.IsNullOrWhiteSpace(attributes[0]))
                        {
                            Gamez games = new Gamez
                            {
                                Title = attributes[0],
                                Media = new Media { Id = _mediaId },
                                AddedDate = DateTime.Now
                            };

                            if (attributes.Length > 2)
                                games.Comments = attributes[2];

                            _ = await DalGames.AddAsync(games).ConfigureAwait(false);

                            // The genre is attached only after the game is stored, as a
                            // one-element array.
                            if (attributes.Length > 1)
                                _ = await GenreServices.AddGenres([attributes[1]], games).ConfigureAwait(false);

                            _intAddedItem++;
                        }
                    }
                    else
                        _intNotAddedItem++;

                    // Current advances for every line that reaches here, blank ones included, and
                    // starts from 1.
                    Current++;
                }
            }
            catch (Exception ex)
            {
                // An exception ends the whole import, not just the current line.
                Util.LogException(ex);
            }
        }

        private async Task worker_DoWork_XML()
        {
            try
            {
                Total = _selectedElement.Count();

                // One detector serves the whole run. Duplicates are checked before the lock, so a
                // duplicate counts as not added without a lock check.
                XmlImportDuplicateDetector duplicateDetector = new(EntityType.Games);

                foreach (XElement node in _selectedElement)
                {
                    if (_isCancelationPending)
                        return;

                    if (await duplicateDetector.IsDuplicateAsync(node).ConfigureAwait(false))
                    {
                        _intNotAddedItem++;
                        Current++;
                        continue;
                    }

                    // A lock that cannot be lifted sets IsLocked and ends the import; earlier
                    // elements stay stored.
                    if (await ProVersionServices.DoILockWithoutPoupUp(EntityType.Games).ConfigureAwait(false))
                        if (!await ProVersionServices.TryUnlockProVersion(EntityType.Games).ConfigureAwait(false))
                        {
                            IsLocked = true;
                            return;
                        }

                    using Gamez games = new Gamez
                    {
                        Title = Util.GetElementValue(node, ExportKeys.Title.ToString()),
                        BarCode = Util.GetElementValue(node, ExportKeys.BarCode.ToString()),
                        Comments = Util.GetElementValue(node, ExportKeys.Comments.ToString()),
                        Description = Util.GetElementValue(node, ExportKeys.Description.ToString()),
                        FileName = Util.GetElementValue(node, "FileName"),
                        FilePath = Util.GetElementValue(node, "FilePath"),
                    };

                    // The Gamez declared with using above is disposed at the end of each loop
                    // pass. Dates, booleans and integers that are missing or do not parse leave
                    // their fields unset.
                    if (DateTime.TryParse(Util.GetElementValue(node, "AddedDate"), out DateTime dateValue))
                        games.AddedDate = dateValue;
                    if (DateTime.TryParse(Util.GetElementValue(node, "ReleaseDate"), out dateValue))
                        games.ReleaseDate = dateValue;

                    if (bool.TryParse(Util.GetElementValue(node, "IsComplete"), out bool boolValue))
                        games.IsComplete = boolValue;
                    if (bool.TryParse(Util.GetElementValue(node, "IsDeleted"), out boolValue))
                        games.IsDeleted = boolValue;
                    // The IsTested value is stored in the Watched field.
                    if (bool.TryParse(Util.GetElementValue(node, "IsTested"), out boolValue))
                        games.Watched = boolValue;
                    if (bool.TryParse(Util.GetElementValue(node, "IsWhish"), out boolValue))
                        games.IsWhish = boolValue;
                    if (bool.TryParse(Util.GetElementValue(node, "ToBeDeleted"), out boolValue))
                        games.ToBeDeleted = boolValue;

                    if (int.TryParse(Util.GetElementValue(node, "Price"), out int numberValue))
                        games.Price = numberValue;
                    if (int.TryParse(Util.GetElementValue(node, "Rated"), out numberValue))
                        games.Rated = numberValue;

                    if (int.TryParse(Util.GetElementValue(node, ExportKeys.Rating.ToString()), out int intValue))
                        games.MyRating = intValue;

                    // Descendants searches the whole subtree of the game element, not only its
                    // direct children. Each Media element is looked up by name, given its Path and
                    // updated, and the last one found becomes the game's media.
                    IEnumerable<XElement> query = from item in node.Descendants("Media") select item;
                    XElement[] mediaNode = query.ToArray();

                    foreach (XElement media in mediaNode)
                    {
                        Media newMedia = await MediaServices.Get(Util.GetElementValue(media, "Name")).ConfigureAwait(false);
                        newMedia.Path = Util.GetElementValue(media, "Path");
                        _ = await MediaServices.Update(newMedia).ConfigureAwait(false);

                        games.Media = newMedia;
                    }

                    query = from item in node.Descendants("Platform") select item;
                    XElement[] platformNode = query.ToArray();

                    // With several Platform elements the last one wins; with none, Platform stays
                    // unset.
                    foreach (XElement type in platformNode)
                        games.Platform = await GameServices.GetPlatform(Util.GetElementValue(type, "Name")).ConfigureAwait(false);

                    query = from item in node.Descendants("Ressource") select item;
                    XElement[] imagesNode = query.ToArray();

                    // Resources are matched on their ResourcesType text; a resource of any other
                    // type is ignored.
                    foreach (var images in imagesNode)
                    {
                        if (Util.GetElementValue(images, "ResourcesType") == RessourceType.Image.ToString())
                        {
                            // bool.Parse and Convert.FromBase64String throw on a missing or
                            // malformed value, and the catch below then ends the whole import, not
                            // just this resource.
                            bool isDefault = bool.Parse(Util.GetElementValue(images, "IsDefault"));

                            byte[] cover = System.Convert.FromBase64String(Util.GetElementValue(images, "Value"));
                            if (cover.Length > 0)
                                _ = await RessourcesServices.AddImage(cover, games, isDefault).ConfigureAwait(false);
                        }

                        if (Util.GetElementValue(images, "ResourcesType") == RessourceType.Background.ToString())
                        {
                            byte[] cover = System.Convert.FromBase64String(Util.GetElementValue(images, "Value"));
                            if (cover.Length > 0)
                                _ = await RessourcesServices.AddBackgroundAsync(cover, games).ConfigureAwait(false);
                        }

                        // A trailer is added from its Link value as it stands, with no decoding.
                        if (Util.GetElementValue(images, "ResourcesType") == "Trailer")
                            _ = await RessourcesServices.AddTrailerAsync(Util.GetElementValue(images, "Link"), games).ConfigureAwait(false);
                    }

                    query = from item in node.Descendants(ExportKeys.Editor.ToString()) select item;
                    XElement[] editorNode = query.ToArray();

                    // As with platforms, the last Editor element sets the publisher, and a new
                    // publisher is added through Dal.AddPublisher first.
                    foreach (XElement editor in editorNode)
                    {
                        games.Publisher = await PublisherServices.GetPublisher(Util.GetElementValue(editor, "Name"), "App_Editor").ConfigureAwait(false);
                        if (games.Publisher != null && games.Publisher.IsNew)
                            _ = await Dal.AddPublisher("App_Editor", games.Publisher).ConfigureAwait(false);
                    }

                    query = from item in node.Descendants("Language") select item;
                    XElement[] languageNode = query.ToArray();

                    // Language is read from each element's DisplayName, and the last one wins.
                    foreach (XElement languages in languageNode)
                        games.Language = await LanguageServices.GetLanguage(Util.GetElementValue(languages, "DisplayName")).ConfigureAwait(false);

                    // Stored after media, platform, images, publisher and language are set, and
                    // before genres and links are attached.
                    _ = await DalGames.AddAsync(games).ConfigureAwait(false);

                    query = from item in node.Descendants("Type") select item;
                    XElement[] typeNode = query.ToArray();

                    // Each Type element adds one genre, taken from its RealName value.
                    foreach (XElement type in typeNode)
                        _ = await GenreServices.AddGenres([Util.GetElementValue(type, "RealName")], games).ConfigureAwait(false);

                    query = from item in node.Descendants("Link") select item;
                    XElement[] linksNode = query.ToArray();

                    foreach (XElement link in linksNode)
                        await LinksServices.AddLinksAsync(Util.GetElementValue(link, "Path"), games).ConfigureAwait(false);

                    await CommonServices.Update(games).ConfigureAwait(false);

                    _intAddedItem++;
                    Current++;
                }
            }
            catch (Exception ex)
            {
                // An exception ends the remaining import, but Start still raises Complete.
                Util.LogException(ex);
            }
        }
        /// <summary>
        /// Each raiser invokes its event only when it has subscribers, on whichever thread set the
        /// property; during an import that is the worker thread.
        /// </summary>
        void OnProgressTotalChanged(EventArgs e)
        {
            ProgressTotalChanged?.Invoke(this, e);
        }

        void OnProgressChanged(EventArgs e)
        {
            ProgressChanged?.Invoke(this, e);
        }

        void OnComplete(EventArgs e)
        {
            Complete?.Invoke(this, e);
        }
        void OnMessageChanged(EventArgs e)
        {
            MessageChanged?.Invoke(this, e);
        }
    }
}
