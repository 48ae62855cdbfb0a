/*
 * Runs a component's computation on a background task and publishes the result in a second solve
 * pass. The first pass snapshots inputs into a duplicate of BaseWorker and starts it. The worker's
 * completion callback sets _setData and expires the solution on the UI thread, so the next
 * SolveInstance calls SetData on each held worker instead of starting new work, and
 * AfterSolveInstance then resets state. A solution id counter, bumped on each reset, lets
 * callbacks from superseded workers see that they are stale and do nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Rhino;

namespace Toolpaths.Core
{
    /// <summary>
    /// T is expected to be the concrete subclass itself; CreateAttributes only installs the async
    /// attributes when that cast succeeds.
    /// </summary>
    public abstract class GH_AsyncComponent<T> : GH_Component
        where T : GH_Component
    {
        private readonly List<Worker<T>> _workers;
        /// <summary>
        /// Shared throttle timestamp in DateTime ticks for progress events; ResetState does not
        /// clear it, so it carries across solutions.
        /// </summary>
        private long _lastUpdateTicks = 0;

        /// <summary>
        /// Template worker that must be assigned before the first solve; each solution works on a
        /// duplicate of it, not on this instance.
        /// </summary>
        public WorkerInstance<T> BaseWorker { get; set; } = null!;

        internal string ProgressMessage { get; set; } = string.Empty;

        public event EventHandler<GH_AsyncProgressEventArgs>? OnProgressReport = null!;

        protected GH_AsyncComponent(
            string name,
            string nickname,
            string description,
            string category,
            string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
            _workers = new List<Worker<T>>();
        }

        /// <summary>
        /// Determines whether to update the UI with progress information.
        /// </summary>
        public bool ReportProgress { get; set; }

        /// <summary>
        /// gets a value indicating whether a task is currently executing
        /// </summary>
        public bool IsProcessing
        {
            get
            {
                PruneCompletedWorkers();
                // Counts as busy while a finished result waits to be published, not only while a
                // task is still running.
                return _setData == 1 ||
                     _workers.Exists(worker => worker?.Task is not null && !worker.Task.IsCompleted);
            }
        }

        /// <summary>
        /// Set to 1 by the current worker's completion callback and back to 0 by ResetState; while
        /// it is 1, the next solve publishes instead of computing.
        /// </summary>
        protected int _setData { get; set; }
        /// <summary>
        /// Incremented on every reset; workers capture it at start and compare it with the live
        /// value to detect that they were superseded.
        /// </summary>
        protected int _currentSolutionId { get; set; } = 0;
        internal double ProgressValue { get; set; } = 0;

        /// <summary>
        /// Gets the latest progress message
        /// </summary>
        public string CurrentProgressMessage => ProgressMessage;

        /// <summary>
        /// Gets the latest progress value
        /// </summary>
        public double CurrentProgressValue => ProgressValue;

        /// <summary>
        /// Gets all cancellation token sources
        /// </summary>
        public IEnumerable<System.Threading.CancellationTokenSource> CancellationTokenSources
        {
            get
            {
                foreach (var worker in _workers)
                {
                    yield return worker.CancellationSource;
                }
            }
        }

        /// <summary>
        /// gets all workers instances
        /// </summary>
        public IEnumerable<WorkerInstance<T>> Workers
        {
            get
            {
                foreach (var worker in _workers)
                {
                    yield return worker.Instance;
                }
            }
        }

        /// <summary>
        /// get the number of active workers
        /// </summary>
        public int WorkerCount
        {
            get
            {
                PruneCompletedWorkers();
                return _workers.Count;
            }
        }

        /// <summary>
        /// Drops all workers, clears the publish flag and progress, and advances the solution id so
        /// that any callback from an older worker is ignored.
        /// </summary>
        protected void ResetState()
        {
            if (_workers.Count > 0)
            {
                var activeWorkers = 0;
                foreach (var oldWorker in _workers)
                {
                    if (oldWorker?.Task is not null && !oldWorker.Task.IsCompleted)
                    {
                        activeWorkers++;
                    }
                }

                GlobalDebugger.Log(
                    $"[solver-debug] {typeof(T).Name} resetting worker state. " +
                    $"ActiveWorkersCancelled={activeWorkers} TotalWorkersCleared={_workers.Count} PreviousSolutionId={_currentSolutionId}");
            }

            foreach (var worker in _workers)
            {
                worker.Dispose();
            }

            _workers.Clear();
            _setData = 0;
            // Example: a worker started under id 3 finishes after the inputs changed and this ran
            // again; the id is now 4, so its completion callback returns without setting _setData.
            _currentSolutionId++;

            ProgressMessage = string.Empty;
            ProgressValue = 0;
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            PruneCompletedWorkers();
            // Publishing pass triggered by the completion callback: each held worker writes its
            // outputs, and no new work is started.
            if (_setData == 1)
            {
                foreach (Worker<T> worker in _workers)
                {
                    worker.Instance.SetData(DA);
                }
                return;
            }

            // Only the first iteration snapshots inputs and launches work, so one worker serves
            // the whole solve.
            if (DA.Iteration > 0) return;
            ResetState();

            var cancellationSource = new System.Threading.CancellationTokenSource();
            var workerInstance = BaseWorker.Duplicate(Guid.NewGuid().ToString(), cancellationSource.Token);
            workerInstance.GetData(DA, Params);
            // Captured before the task starts, so callbacks compare against the id of the solution
            // that launched them.
            int solveId = _currentSolutionId;
            GlobalDebugger.Log(
                $"[solver-debug] {typeof(T).Name} worker snapshot started. WorkerId={workerInstance.Id} SolutionId={solveId}");

            async Task ExecuteWorker()
            {
                try
                {
                    await workerInstance.DoWork((id, progress) =>
                    {
                        if (_currentSolutionId != solveId)
                        {
                            GlobalDebugger.Log(
                                $"[solver-debug] {typeof(T).Name} stale worker progress ignored. " +
                                $"WorkerId={workerInstance.Id} WorkerSolutionId={solveId} CurrentSolutionId={_currentSolutionId}");
                            return;
                        }

                        // Message and value are stored even when the event below is throttled, so
                        // CurrentProgressValue reflects every update.
                        ProgressMessage = id;
                        ProgressValue = progress;

                        var now = DateTime.UtcNow.Ticks;
                        // A tick is 100 nanoseconds, so 330000 ticks is 33 ms; an update at
                        // progress 1.0 always passes so the final state is not dropped.
                        const long threshold = 330000; // 33ms
                        if (now - _lastUpdateTicks > threshold || progress >= 1.0)
                        {
                            _lastUpdateTicks = now;
                            OnProgressReport?.Invoke(this, new GH_AsyncProgressEventArgs
                            {
                                Message = id,
                                Progress = progress
                            });

                            if (ReportProgress)
                            {
                                RhinoApp.InvokeOnUiThread(() =>
                                {
                                    if (_currentSolutionId == solveId)
                                    {
                                        OnDisplayExpired(true);
                                        RhinoDoc.ActiveDoc?.Views.Redraw();
                                    }
                                });
                            }
                        }
                    }, () =>
                    {
                        if (_currentSolutionId != solveId)
                        {
                            GlobalDebugger.Log(
                                $"[solver-debug] {typeof(T).Name} stale worker completion ignored. " +
                                $"WorkerId={workerInstance.Id} WorkerSolutionId={solveId} CurrentSolutionId={_currentSolutionId}");
                            return;
                        }

                        // Setting this before expiring makes the re-entered SolveInstance take the
                        // publishing branch, and it stops PruneCompletedWorkers from removing the
                        // finished worker.
                        _setData = 1;
                        GlobalDebugger.Log(
                            $"[solver-debug] {typeof(T).Name} worker result ready to publish. WorkerId={workerInstance.Id} SolutionId={solveId}");
                        // ExpireSolution is marshalled to the UI thread and skipped if a newer
                        // solution began between completion and this delegate running.
                        RhinoApp.InvokeOnUiThread(() =>
                        {
                            if (_currentSolutionId == solveId)
                            {
                                ExpireSolution(true);
                            }
                        });
                    }).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    GlobalDebugger.Log($"[async-solver] Async wrapper exception in {typeof(T).Name}: {ex.Message}\nStack: {ex.StackTrace}");
                }
            }

            // Started on the thread pool; cancellation and other exceptions are caught inside
            // ExecuteWorker, the latter only logged.
            var task = Task.Run(ExecuteWorker);

            _workers.Add(new Worker<T>
            {
                Instance = workerInstance,
                Task = task,
                CancellationSource = cancellationSource
            });
        }

        private void PruneCompletedWorkers()
        {
            // While a result awaits publishing, completed workers must stay in the list so
            // SolveInstance can call SetData on them.
            if (_setData == 1) return;
            for (int i = _workers.Count - 1; i >= 0; i--)
            {
                Worker<T> worker = _workers[i];
                if (worker?.Task is not null && !worker.Task.IsCompleted)
                {
                    continue;
                }

                if (worker?.Task is not null && worker.Task.IsFaulted)
                {
                    var exception = worker.Task.Exception?.GetBaseException();
                    GlobalDebugger.Log($"[async-solver] Pruning faulted worker for {typeof(T).Name}: {exception?.Message ?? "<unknown>"}");
                    if (exception is not null && !string.IsNullOrWhiteSpace(exception.StackTrace))
                    {
                        GlobalDebugger.Log($"[async-solver] Fault stack: {exception.StackTrace}");
                    }
                }

                worker?.Dispose();
                _workers.RemoveAt(i);
            }
        }


        public override void CreateAttributes()
        {
            if (this is T t)
            {
                m_attributes = new AsyncAttributes<T>(t);
            }
        }

        protected override void AfterSolveInstance()
        {
            // Runs after the publishing pass so that the next input change starts a fresh
            // computation instead of republishing.
            if (this._setData == 1)
                ResetState();
        }

        public override bool AppendMenuItems(ToolStripDropDown menu)
        {
            // Enabled only while IsProcessing; cancelling resets state, which makes the running
            // worker's later callbacks stale, then redraws the component.
            Menu_AppendItem(menu, "Cancel current Solution", (s, e) =>
            {
                ResetState();
                OnDisplayExpired(true);

            }, IsProcessing);


            return base.AppendMenuItems(menu);
        }
    }
}
