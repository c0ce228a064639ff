/*
 * Imports an array of Collectorz game records into the local game collection, one record at a
 * time, on a thread-pool task. Start runs worker_DoWork through Task.Run and then raises Complete,
 * whether the loop finished, was cancelled, hit the pro-version lock or stopped on an exception,
 * because the worker catches and logs every exception itself. For each record the worker builds a
 * Gamez from the looked-up platform, language and media and stores it. It then attaches genres,
 * images and links and saves the game again. Progress is reported through the Total and Current
 * setters, which raise their events from the worker thread.
 */
using System;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;

using myCollections.BL.Services;
using myCollections.Controls;
using myCollections.Data.SqlLite;
using myCollections.Utils;
using myCollections.Utils.Enums;


namespace myCollections.BL.Imports
{
    internal sealed class ImportCollectorzGames : IProgressOperation
    {
        public event EventHandler ProgressTotalChanged;
        public event EventHandler ProgressChanged;
        public event EventHandler Complete;
        public event EventHandler MessageChanged;

        private int _current;
        private readonly Data.Rest.Collectorz.Game.CollectorzGame[] _selectedItems;
        private int _total;

        private int _intAddedItem;

        private bool _isCancelationPending;

        private string _message;

        /// <summary>
        /// Current starts at 1 and grows by one for each imported record, so after three records it
        /// reads 4.
        /// </summary>
        public ImportCollectorzGames(Data.Rest.Collectorz.Game.CollectorzGame[] nodes)
        {
            _current = 1;
            _selectedItems = nodes;
        }

        public async void Start()
        {
            // ConfigureAwait(true) resumes on the context that called Start, if it has one, so
            // Complete is raised there and not on the worker thread.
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

        public int NotAddedItem => 0;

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
            // Only sets a flag. The worker reads it once at the top of each record, so a record
            // already in progress is finished and stored before the loop returns.
            _isCancelationPending = true;
        }
        public bool IsLocked { get; set; }

        /// <summary>
        /// Only suppresses finalization; the import holds nothing else to release.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        private async Task worker_DoWork()
        {
            try
            {
                Total = _selectedItems.Length;
                foreach (Data.Rest.Collectorz.Game.CollectorzGame collectorzGame in _selectedItems)
                {
                    if (_isCancelationPending)
                        return;

                    // When the games entity is locked and unlocking fails, IsLocked is set and the
                    // import stops; records stored before this point stay stored.
                    if (await ProVersionServices.DoILockWithoutPoupUp(EntityType.Games).ConfigureAwait(false))
                        if (!await ProVersionServices.TryUnlockProVersion(EntityType.Games).ConfigureAwait(false))
                        {
                            IsLocked = true;
                            return;
                        }

                    // Media is looked up by the fixed name "None" for every record, and the
                    // Collectorz id is kept in NumId.
                    Gamez games = new Gamez
                    {
                        Title = collectorzGame.Title,

                        Platform = await GameServices.GetPlatform(collectorzGame.Platform.Displayname).ConfigureAwait(false),
                        Language = await LanguageServices.GetLanguage(collectorzGame.Language.Displayname).ConfigureAwait(false),

                        PublicRating = collectorzGame.PublicRating,
                        Media = await MediaServices.Get("None", true).ConfigureAwait(false),
                        Ressources = [],
                        MyRating = collectorzGame.MyRating,
                        NumId = collectorzGame.Id
                    };

                    // Only the first listed publisher is used. A publisher not yet known is added
                    // through Dal.AddPublisher before the game is stored.
                    if (collectorzGame.Publishers != null && collectorzGame.Publishers.Publisher != null && collectorzGame.Publishers.Publisher.Any())
                    {
                        games.Publisher = await PublisherServices.GetPublisher(collectorzGame.Publishers.Publisher[0].Displayname, "App_Editor").ConfigureAwait(false);
                        if (games.Publisher.IsNew)
                            _ = await Data.Dals.Dal.AddPublisher("App_Editor", games.Publisher).ConfigureAwait(false);
                    }

                    // TryParse fails on a null or unparsable string, so a missing release date or
                    // added date leaves that field at its default.
                    if (DateTime.TryParse(collectorzGame.ReleaseDate?.Date, out DateTime dateValue))
                        games.ReleaseDate = dateValue;

                    if (DateTime.TryParse(collectorzGame.AddedDate?.Date, out dateValue))
                        games.AddedDate = dateValue;

                    // The game is stored here, and genres, images and links are attached to it
                    // only afterwards.
                    _ = await Data.Dals.DalGames.AddAsync(games).ConfigureAwait(false);

                    // Each genre name is sent in a one-element array, so a record with two genres
                    // makes two AddGenres calls.
                    if (collectorzGame.Genres.Genre != null && collectorzGame.Genres.Genre.Any())
                        foreach (Data.Rest.Collectorz.Game.CollectorzGenre type in collectorzGame.Genres.Genre)
                            _ = await GenreServices.AddGenres([type.Displayname], games).ConfigureAwait(false);

                    byte[] cover = await Util.GetLocalImage(collectorzGame.Cover).ConfigureAwait(false);
                    // An empty array adds no image. The same variable is then reused for the
                    // background.
                    if (cover.Length > 0)
                        _ = await RessourcesServices.AddImage(cover, games).ConfigureAwait(false);

                    cover = await Util.GetLocalImage(collectorzGame.Background).ConfigureAwait(false);
                    if (cover != null && cover.Length > 0)
                        _ = await RessourcesServices.AddBackgroundAsync(cover, games).ConfigureAwait(false);

                    await RessourcesServices.UpdateRessourcesAsync(games).ConfigureAwait(false);

                    if (collectorzGame.Links.Link != null)
                        foreach (Data.Rest.Collectorz.Game.CollectorzLink link in collectorzGame.Links.Link)
                            _ = await LinksServices.AddLinksAsync(link.Url, games).ConfigureAwait(false);

                    // Saves the platform and language looked up above, as the other imports do.
                    await CommonServices.Update(games).ConfigureAwait(false);

                    // Only records that reach this line count as added; NotAddedItem is always 0
                    // for this import.
                    _intAddedItem++;
                    Current++;
                }
            }
            catch (Exception ex)
            {
                // An exception ends the whole loop, not just the current record, so the remaining
                // records are not imported.
                Util.LogException(ex);
            }
        }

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
