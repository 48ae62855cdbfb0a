using System;
using System.Collections.Generic;
using System.Linq;
using Toolpaths.Core;

namespace Toolpaths.Cnc.Visualizers
{
    /// <summary>
    /// TileUpdateScheduler determines which chunks/tiles need updating each frame
    /// and in what order.
    /// </summary>
    public class TileUpdateScheduler
    {
        private readonly SubtractiveVisualizer _visualizer;

        /// <summary>
        /// True if there is still work in the dirty chunk stack to process.
        /// </summary>
        public bool HasPendingUpdates => _dirtyChunkStack.Count > 0;

        // Cap each frame to avoid giant GC spikes when a lot of tiles become dirty.
        private const int MAX_CHUNKS_PER_FRAME = 15;

        /// <summary>
        /// -1 means no snapshot has been scheduled yet, so the first Update counts as a change and
        /// does not count as going backward unless the target is below -1.
        /// </summary>
        private int _lastTargetSnapshot = -1;
        private readonly Stack<int> _dirtyChunkStack = new Stack<int>();
        /// <summary>
        /// Prevents duplicate pushes of a chunk; its length must match NumberOfChunks, and it stays
        /// null until Reset sees at least one chunk.
        /// </summary>
        private bool[] _isChunkInQueue;

        public TileUpdateScheduler(SubtractiveVisualizer visualizer)
        {
            _visualizer = visualizer;
        }

        public void Reset()
        {
             // Must be called after the chunk count is known; Update indexes _isChunkInQueue
             // without a null check.
             _lastTargetSnapshot = -1;
             _dirtyChunkStack.Clear();
             if (_visualizer.NumberOfChunks > 0)
             {
                 _isChunkInQueue = new bool[_visualizer.NumberOfChunks];
             }
        }
        
        /// <summary>
        /// Update the scheduler for a new target snapshot t.
        /// Returns a dictionary of TickTile -> (InitialState, SnapshotIndex).
        /// </summary>
        public Dictionary<Point2i, (TileState initialState, int snapshotIndex)> Update(int targetSnapshot)
        {
            // Leftover work from the previous target is dropped so stale chunks are not redrawn
            // for a snapshot that is no longer wanted.
            bool goingBackward = targetSnapshot < _lastTargetSnapshot;
            // If the target snapshot changed, clear the dirty stack of leftovers
            if (targetSnapshot != _lastTargetSnapshot)
            {
                _dirtyChunkStack.Clear();
                if (_isChunkInQueue != null) Array.Clear(_isChunkInQueue, 0, _isChunkInQueue.Length);
            }

            // 1. Identify all chunks that contain any tile whose display state changed
            var changedChunkIndices = FindAllChangedTiles(targetSnapshot)
                .Select(t => _visualizer.GetChunkIndexForTile(t))
                .Where(idx => idx != -1)
                .GroupBy(idx => idx)
                .Select(g => g.Key)
                .ToList();

            // 3. Add dirty chunks to the stack
            if (goingBackward)
            {
                // For backward scrubbing, add in reverse order so the first chunks are processed first when popped
                for (int i = changedChunkIndices.Count - 1; i >= 0; i--)
                {
                    int cIdx = changedChunkIndices[i];
                    if (!_isChunkInQueue[cIdx])
                    {
                        _dirtyChunkStack.Push(cIdx);
                        _isChunkInQueue[cIdx] = true;
                    }
                }
            }
            else
            {
                // For forward scrubbing, push in normal order
                foreach (var cIdx in changedChunkIndices)
                {
                    if (!_isChunkInQueue[cIdx])
                    {
                        _dirtyChunkStack.Push(cIdx);
                        _isChunkInQueue[cIdx] = true;
                    }
                }
            }

            // 4. Pop chunks from the stack up to our per-frame limit
            var tilesToUpdate = new List<Point2i>();
            int processed = 0;

            // At most 15 chunks per call; the rest stay on the stack and HasPendingUpdates stays
            // true until later calls drain them.
            while (_dirtyChunkStack.Count > 0 && processed < MAX_CHUNKS_PER_FRAME)
            {
                int cIdx = _dirtyChunkStack.Pop();
                // Cleared on pop so the chunk can be queued again if it becomes dirty later.
                _isChunkInQueue[cIdx] = false;
                processed++;

                // Add all tiles in this chunk that still need updating
                foreach (var t in _visualizer.GetTilesForChunk(cIdx))
                {
                    if (_visualizer._tileTimelines.TryGetValue(t, out var timeline))
                    {
                        int idx = timeline.BinarySearch(targetSnapshot);
                        // Picks the latest timeline entry at or below the target. Example:
                        // timeline [2, 5, 9] and target 7 give ~idx = 2, so entry 5; a target of 1
                        // gives -1, meaning before any recorded state.
                        int targetInternalIdx = (idx >= 0) ? timeline[idx] : ((~idx) > 0 ? timeline[~idx - 1] : -1);
                        
                        // Tiles in a dirty chunk that already show the right state are skipped.
                        if (_visualizer._displayStateCache[t.X, t.Y] != targetInternalIdx)
                        {
                            tilesToUpdate.Add(t);
                        }
                    }
                }
            }

            // 5. Encapsulate initial states and snapshot indices
            var result = GetFinalStates(tilesToUpdate, targetSnapshot);

            _lastTargetSnapshot = targetSnapshot;
            GlobalDebugger.LogLimited("Scheduler_Update", $"[SCHEDULER] DirtyChunksOnStack: {_dirtyChunkStack.Count}, ChunksProcessed: {processed}, TilesToUpdate: {result.Count}", 50, false);
            return result;
        }

        private List<Point2i> FindAllChangedTiles(int targetSnapshot)
        {
            var changed = new List<Point2i>();
            
            if (_visualizer._tileTimelines == null) return changed;

            // Iterate all tiles to see if they changed relative to the cache.
            foreach (var kvp in _visualizer._tileTimelines)
            {
                var tickTile = kvp.Key;
                var timeline = kvp.Value;
                
                // The snapshot index is the position in its own timeline that is <= targetSnapshot
                // We use O(log n) BinarySearch instead of O(n) FindLastIndex
                int idx = timeline.BinarySearch(targetSnapshot);
                // Relies on each timeline being sorted in ascending order; BinarySearch gives
                // wrong results on an unsorted list.
                int targetInternalIdx = (idx >= 0) ? timeline[idx] : ((~idx) > 0 ? timeline[~idx - 1] : -1);
                
                // Compare against what is ACTUALLY in the snapshot cache
                if (_visualizer._displayStateCache[tickTile.X, tickTile.Y] != targetInternalIdx)
                {
                    changed.Add(tickTile);
                }
            }
            return changed;
        }
        
        /// <summary>
        /// Compute the target state + resolved internal snapshot index for every tile whose
        /// displayed state differs from the one at the target snapshot.
        /// </summary>
        private Dictionary<Point2i, (TileState initialState, int snapshotIndex)> GetFinalStates(List<Point2i> tilesToRender, int targetSnapshot)
        {
            var result = new Dictionary<Point2i, (TileState initialState, int snapshotIndex)>();

            foreach (var tickTile in tilesToRender)
            {
                // 1. Find the tile's new target state
                int snapshotIndex = -1;
                if (_visualizer._tileTimelines.TryGetValue(tickTile, out var timeline))
                {
                    int idx = timeline.BinarySearch(targetSnapshot);
                    if (idx >= 0)
                        snapshotIndex = timeline[idx];
                    else if ((~idx) > 0)
                        snapshotIndex = timeline[~idx - 1];
                }

                if (_visualizer._displayStateCache[tickTile.X, tickTile.Y] != snapshotIndex)
                {
                    // A -1 index means there is no state to show, so it is passed on as null for
                    // the caller to handle.
                    TileState state = (snapshotIndex != -1) ? _visualizer._historyCache[snapshotIndex][tickTile] : null;
                    // The resolved snapshot index is returned alongside the state so the caller
                    // can update _displayStateCache.
                    result[tickTile] = (state, snapshotIndex);
                }
            }

            return result;
        }
    }
}
