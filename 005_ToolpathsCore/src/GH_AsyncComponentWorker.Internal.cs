using System;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Threading;
using Grasshopper.Kernel;


namespace Toolpaths.Core
{
    internal sealed class Worker<T> : IDisposable where T : GH_Component
    {
        public WorkerInstance<T>? Instance { get; set; } = null;
        public Task? Task { get; set; } = null;
        public CancellationTokenSource? CancellationSource { get; set; } = null;
        /// <summary>
        /// Assumes CancellationSource has been set; the null-forgiving operator only silences the
        /// warning.
        /// </summary>
        public void Cancel() => this.CancellationSource!.Cancel();
        /// <summary>
        /// Dispose cancels the token but does not dispose the source, and does nothing if no source
        /// was set.
        /// </summary>
        public void Dispose()
        {
            if (this.CancellationSource is not null)
            {
                GC.SuppressFinalize(this);
                this.CancellationSource.Cancel();
            }
        }
    }

    public class GH_AsyncProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Manually reported progress by the async task.
        /// </summary>
        public double Progress { get; set; }
        /// <summary>
        /// Translation agnostic human readable message of async task progress.
        /// If set, should be consistent over lifetime of the task.
        /// </summary>
        public string Message { get; set; } = string.Empty;
    }
}
