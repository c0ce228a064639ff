/*
 * Imports a batch of XML nodes as series seasons, one season per node, and reports progress
 * through events. Start runs the loop on a worker task and raises Complete once that task ends,
 * whether the loop finished, was cancelled, was stopped by the lock check or hit an exception.
 * Each element gets a new season with the "None" media. XbmcServices.ParseNfo fills the season
 * from the node, and CommonServices.Update saves it. Total, Current and the added count advance as
 * each item is saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using myCollections.BL.Providers;
using System.Collections;
using myCollections.Controls;
using myCollections.Data.SqlLite;
using myCollections.Utils;
using System.Xml.Linq;
using myCollections.BL.Services;
using myCollections.Utils.Enums;

namespace myCollections.BL.Imports
{
    // ReSharper disable once IdentifierTypo
    internal class ImportMoviesKodiSerie : IProgressOperation
    {
        private int _current;

        private readonly XNode[] _selectedItems;
        private int _total;
        private int _intAddedItem;
        private bool _isCancelationPending;
        private string _message;
        /// <summary>
        /// Import movies from kodi tv shows database
        /// </summary>
        /// <param name="nodes"></param>
        public ImportMoviesKodiSerie( IEnumerable<XNode> nodes)
        {
            // Current starts at 1, so it stays one ahead of the saved count: after two saved
            // seasons it reads 3.
            _current = 1;
            // A caller's array is reused as is. A null sequence leaves this field null, so the
            // worker fails at Length, and that exception is logged.
            _selectedItems = nodes as XNode[] ?? nodes?.ToArray();
        }

        public event EventHandler? ProgressTotalChanged;

        public event EventHandler? ProgressChanged;
        public event EventHandler? Complete;

        public  event EventHandler? MessageChanged;

        public async void Start()
        {
            // ConfigureAwait(true) resumes on the captured context, so Complete is raised there
            // and not on the worker thread.
            await Task.Run(worker_DoWork_XML).ConfigureAwait(true);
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
            _isCancelationPending = true;
        }

        public bool IsLocked { get; set; }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        private async Task worker_DoWork_XML()
        {
            try
            {
                Total = _selectedItems.Length;

                // Cast throws for any node that is not an XElement. The catch then ends the
                // import, and seasons saved before that point remain saved.
                foreach (var node in _selectedItems.Cast<XElement>())
                {
                    // The cancel flag is read only between items, so an item already in progress
                    // is always saved.
                    if (_isCancelationPending) break;
                    // When series are locked, an unlock is attempted. If it fails, IsLocked is set
                    // and the remaining nodes are skipped.
                    if (await ProVersionServices.DoILockWithoutPoupUp(EntityType.Series))
                    {
                        if (!await ProVersionServices.TryUnlockProVersion(EntityType.Series).ConfigureAwait(false))
                        {
                            IsLocked = true;
                            break;
                        }
                    }

                    SeriesSeason season = new SeriesSeason();
                    season.Media = await MediaServices.Get("None", true);

                    await XbmcServices.ParseNfo(node, season);

                    await CommonServices.Update(season, true);
                    _intAddedItem++;
                    Current++;
                }
            }
            catch (Exception ex)
                {
                    // Any exception stops the whole loop, and Start still raises Complete
                    // afterwards.
                    Util.LogException(ex, string.Empty, true);
                }
        }


        private void OnProgressTotalChanged(EventArgs e)
        {
            if (ProgressTotalChanged != null)
                ProgressTotalChanged(this, e);
        }

        /// <summary>
        /// The loop sets Current and Total inside Task.Run, so handlers for these events run on
        /// that worker thread.
        /// </summary>
        private void OnProgressChanged(EventArgs e)
        {
            if (ProgressChanged != null)
                ProgressChanged(this, e);
        }

        private void OnComplete(EventArgs e)
        {
            if (Complete != null)
                Complete(this, e);
        }

        private void OnMessageChanged(EventArgs e)
        {
            if (MessageChanged != null)
                MessageChanged(this, e);
        }




    }
}
