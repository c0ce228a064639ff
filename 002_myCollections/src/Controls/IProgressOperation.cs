using System;
using System.Collections;

namespace myCollections.Controls
{
    /// <summary>
    /// A long job (an import or an export) that Pages.ProgressBar runs: Start begins it, the
    /// events report progress, and Complete is raised once at the end, however it ended.
    /// </summary>
    public interface IProgressOperation : IDisposable
    {
        event EventHandler ProgressTotalChanged;
        event EventHandler ProgressChanged;
        event EventHandler Complete;
        event EventHandler MessageChanged;

        int Total { get; }
        int Current { get; }
        int AddedItem { get; }
        int NotAddedItem { get; }
        IList RemovedItems { get; }
        string Message { get; }
        bool IsLocked { get; set; }

        void Start();
        void CancelAsync();
    }
}
