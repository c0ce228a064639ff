using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using myCollections.Controls;
using myCollections.Data;
using myCollections.Data.SqlLite;
using myCollections.Utils;

namespace myCollections.BL.Export
{
    /// <summary>
    /// What the grid's exporters share: they walk the selected ThumbItems on a worker thread and
    /// write one file. Message stays empty on success and holds the error otherwise, which is what
    /// UcGridView tells apart after the ProgressBar dialog closes.
    /// </summary>
    public abstract class ExportOperation : IProgressOperation
    {
        public event EventHandler ProgressTotalChanged;
        public event EventHandler ProgressChanged;
        public event EventHandler Complete;
        public event EventHandler MessageChanged;

        protected readonly List<ThumbItem> Items;
        private bool _isCancelationPending;
        private int _total;
        private int _current;
        private string _message;

        protected ExportOperation(IList selectedItems)
        {
            Items = selectedItems?.OfType<ThumbItem>().ToList() ?? new List<ThumbItem>();
        }

        /// <summary>The written file, once the export has run.</summary>
        public string FilePath { get; protected set; }

        public async void Start()
        {
            await Task.Run(worker_DoWork).ConfigureAwait(true);
            Complete?.Invoke(this, EventArgs.Empty);
        }

        public int Total
        {
            get => _total;
            private set
            {
                _total = value;
                ProgressTotalChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public int Current
        {
            get => _current;
            private set
            {
                _current = value;
                ProgressChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public int AddedItem => _current;

        public int NotAddedItem => 0;

        public IList RemovedItems => null;

        public string Message
        {
            get => _message;
            private set
            {
                _message = value;
                MessageChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool IsLocked { get; set; }

        public void CancelAsync()
        {
            _isCancelationPending = true;
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        /// <summary>Called once per item, in the grid's order, before Write.</summary>
        protected abstract Task Add(ThumbItem item);

        protected abstract void Write();

        /// <summary>The item with its relations (genres, links, resources...), as its service reads it.</summary>
        protected static async Task<IMyCollectionsData> GetItem(ThumbItem item) =>
            await Util.GetService(item.EType).GetItem(item.Id, true).ConfigureAwait(false);

        private async Task worker_DoWork()
        {
            try
            {
                Total = Items.Count;
                foreach (ThumbItem item in Items)
                {
                    if (_isCancelationPending)
                        return;
                    await Add(item).ConfigureAwait(false);
                    Current++;
                }

                Write();
            }
            catch (Exception ex)
            {
                Util.LogException(ex);
                Message = ex.Message;
            }
        }
    }
}
