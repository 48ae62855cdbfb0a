/*
 * Animates precomputed FDM preview playback on an additive display conduit. SetPreview or
 * ApplyColorSettings installs the data and extruder colors and resets the cached frame state.
 * Update then runs once per frame with a time value. It binary-searches the time-sorted segments
 * and chunks and redraws completed chunks' combined meshes only when the completed chunk changes.
 * It appends travel lines for completed segments that have no mesh, and draws the active segment
 * as a partial swept mesh or line ending at the interpolated tool position. Timing and state logs
 * are written only while the "[simulator-preview]" debug flag is enabled.
 */
using rg = Rhino.Geometry;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Toolpaths.Core;
using Toolpaths.Fdm.Core;
using Clipper2Lib;
using Grasshopper.Kernel.Types;

namespace Toolpaths.Fdm.Visualizers {
    /// <summary>
    /// Playback overlay for FDM preview segments; animates toolpath progress and deposition.
    /// </summary>
    public class FdmPreviewPlaybackVisualizer {
        /// <summary>
        /// Current playback data; while null, Update returns immediately and the bounds and
        /// duration properties report unset or zero.
        /// </summary>
        private FdmPreviewPlaybackData? _playback;
        private readonly Dictionary<int, Rhino.Geometry.Mesh> _completedMeshesByColor = new Dictionary<int, Rhino.Geometry.Mesh>();
        private readonly Dictionary<int, System.Drawing.Color?> _completedColorsByKey = new Dictionary<int, System.Drawing.Color?>();
        /// <summary>
        /// Lines for completed segments without a mesh, kept between frames so forward playback
        /// only appends new ones; cleared on rewind or reset.
        /// </summary>
        private readonly List<Rhino.Geometry.Line> _dryRunLines = new List<Rhino.Geometry.Line>();
        /// <summary>
        /// Holds at most one line per frame, the partial path of an active segment without a mesh,
        /// and is rebuilt on every Update.
        /// </summary>
        private readonly List<Rhino.Geometry.Line> _activeDryRunLines = new List<Rhino.Geometry.Line>(1);
        /// <summary>
        /// Last completed segment index passed to SyncDryRunLines; ResetPlaybackState sets it to -1
        /// so the next forward sync starts at segment 0.
        /// </summary>
        private int _lastCompletedIndex = int.MinValue;
        /// <summary>
        /// int.MinValue never equals a real index, so the first SyncCompletedChunks after a reset
        /// always rebuilds the conduit's chunk list.
        /// </summary>
        private int _lastCompletedChunkIndex = int.MinValue;
        /// <summary>
        /// Negative infinity makes the first Update after a reset count as forward playback rather
        /// than a rewind.
        /// </summary>
        private double _lastTime = double.NegativeInfinity;
        /// <summary>
        /// Last logged state string; LogPlaybackState skips output while the state is unchanged.
        /// </summary>
        private string? _lastPlaybackLogState;
        private int _updatePerfFrameCount;
        private Dictionary<int, System.Drawing.Color> _extruderColors = new Dictionary<int, System.Drawing.Color>();
        /// <summary>
        /// Color.Empty means no global extrusion color override is set.
        /// </summary>
        private System.Drawing.Color _globalExtrusionOverride = System.Drawing.Color.Empty;

        public double TotalTime => _playback?.TotalDuration ?? 0.0;
        /// <summary>
        /// Stays Unset when time falls in a gap between segments.
        /// </summary>
        public rg.Point3d CurrentToolPosition { get; private set; } = rg.Point3d.Unset;
        public rg.BoundingBox StaticBoundingBox => _playback?.Bounds ?? rg.BoundingBox.Unset;
        public bool IsReady => _playback != null;

        /// <summary>
        /// The color map and override must be set before RefreshMaterialColors writes chunk colors.
        /// ResetPlaybackState then forces the next Update to rebuild chunks and travel lines from
        /// the new data.
        /// </summary>
        public void SetPreview(FdmPreviewPlaybackData playback, FdmSettingsData settings, ColorSettings colorSettings) {
            _playback = playback;
            _extruderColors = BuildExtruderColorMap(settings, colorSettings);
            _globalExtrusionOverride = ResolveGlobalExtrusionOverride(colorSettings);
            RefreshMaterialColors();
            ResetPlaybackState();
            GlobalDebugger.LogUnlimited($"[simulator-preview] PreviewPlayback SetPreview segments={_playback?.Segments?.Count ?? 0} chunks={_playback?.Chunks?.Count ?? 0} duration={TotalTime:F3}s boundsValid={StaticBoundingBox.IsValid}");
        }

        /// <summary>
        /// The reset matters because SyncCompletedChunks otherwise skips re-adding chunks whose
        /// index has not changed, so the conduit would keep the old colors.
        /// </summary>
        public void ApplyColorSettings(FdmSettingsData settings, ColorSettings colorSettings) {
            _extruderColors = BuildExtruderColorMap(settings, colorSettings);
            _globalExtrusionOverride = ResolveGlobalExtrusionOverride(colorSettings);
            RefreshMaterialColors();
            ResetPlaybackState();
            GlobalDebugger.LogUnlimited($"[simulator-preview] PreviewPlayback ApplyColorSettings segments={_playback?.Segments?.Count ?? 0} chunks={_playback?.Chunks?.Count ?? 0}");
        }

        public void Clear() {
            _playback = null;
            ResetPlaybackState();
            CurrentToolPosition = rg.Point3d.Unset;
            GlobalDebugger.LogUnlimited("[simulator-preview] PreviewPlayback Clear");
        }

        /// <summary>
        /// Each frame clears the conduit's per-frame buffers and recomputes the completed and
        /// active indices from time alone. It then syncs cached chunks and travel lines and adds
        /// the active segment's partial geometry. Any time value is accepted, including values
        /// before zero or past TotalTime.
        /// </summary>
        public void Update(double time, AdditiveDisplayConduit conduit) {
            if (_playback == null || conduit == null) return;
            var perfEnabled = GlobalDebugger.IsFlagEnabled("[simulator-preview]");
            var updateStartTicks = perfEnabled ? Stopwatch.GetTimestamp() : 0L;
            var findEndTicks = 0L;
            var chunkSyncEndTicks = 0L;
            var dryRunEndTicks = 0L;
            var activeVertices = 0;
            var activeFaces = 0;
            var builtPartialMesh = false;
            // A decreasing time forces SyncDryRunLines to rebuild its line list from segment 0.
            var rewinding = time < _lastTime;
            _lastTime = time;
            conduit.ActiveMeshesToDraw.Clear();
            conduit.ToolPosition = rg.Point3d.Unset;
            conduit.SetRapidLineBuffers(null, null);
            _activeDryRunLines.Clear();

            // Example: with segment end times 1, 2 and 3 and time 2.5, the completed index is 1
            // and the active index is 2, provided segment 2 starts at or before 2.5.
            var completedIndex = FindLastCompletedSegmentIndex(time);
            var completedChunkIndex = FindLastCompletedChunkIndex(completedIndex);
            var activeIndex = FindActiveSegmentIndex(time);
            if (perfEnabled) {
                findEndTicks = Stopwatch.GetTimestamp();
            }

            SyncCompletedChunks(completedChunkIndex, conduit);
            if (perfEnabled) {
                chunkSyncEndTicks = Stopwatch.GetTimestamp();
            }

            SyncDryRunLines(completedIndex, rewinding);
            if (perfEnabled) {
                dryRunEndTicks = Stopwatch.GetTimestamp();
            }

            // Stored only after SyncDryRunLines, which uses the previous value to decide where to
            // resume appending.
            _lastCompletedIndex = completedIndex;
            LogPlaybackState("update", time, completedIndex, activeIndex);

            if (activeIndex >= 0 && activeIndex < _playback.Segments.Count) {
                var segment = _playback.Segments[activeIndex];
                var duration = segment.EndTime - segment.StartTime;
                // A zero-length duration counts as fully progressed, so such a segment is drawn
                // complete.
                var progress = duration > 0.0 ? (time - segment.StartTime) / duration : 1.0;
                // Clamping keeps the tool on the segment even if time drifts slightly outside its
                // start and end.
                progress = Math.Max(0.0, Math.Min(1.0, progress));
                var toolPosition = Interpolate(segment.Start, segment.End, progress);
                CurrentToolPosition = toolPosition;
                conduit.ToolPosition = toolPosition;

                // The tiny progress threshold skips geometry at the very start of a segment;
                // BuildPartialSegmentMesh also returns null when the swept length is 1e-6 or less.
                if (segment.HasMesh && progress > 0.000001) {
                    var partial = BuildPartialSegmentMesh(segment, toolPosition);
                    if (partial != null) {
                        builtPartialMesh = true;
                        if (perfEnabled) {
                            activeVertices = partial.Vertices.Count;
                            activeFaces = partial.Faces.Count;
                        }
                        conduit.AddActiveMesh(partial, ResolveDisplayColor(segment.ExtruderNumber, segment.FallbackMaterialColor));
                    }
                } else if (!segment.HasMesh && progress > 0.000001) {
                    _activeDryRunLines.Add(new rg.Line(segment.Start, toolPosition));
                }
            } else if (time >= TotalTime && _playback.Segments.Count > 0) {
                CurrentToolPosition = _playback.Segments[_playback.Segments.Count - 1].End;
                conduit.ToolPosition = CurrentToolPosition;
            } else if (time <= 0.0 && _playback.Segments.Count > 0) {
                CurrentToolPosition = _playback.Segments[0].Start;
                conduit.ToolPosition = CurrentToolPosition;
            } else {
                CurrentToolPosition = rg.Point3d.Unset;
            }

            // Both buffers are handed over every frame because the active line list changes on
            // each call.
            conduit.SetDryRunLineBuffers(_dryRunLines, _activeDryRunLines);

            if (perfEnabled) {
                var activeEndTicks = Stopwatch.GetTimestamp();
                LogUpdatePerf(
                    time,
                    rewinding,
                    completedIndex,
                    completedChunkIndex,
                    activeIndex,
                    builtPartialMesh,
                    activeVertices,
                    activeFaces,
                    updateStartTicks,
                    findEndTicks,
                    chunkSyncEndTicks,
                    dryRunEndTicks,
                    activeEndTicks,
                    conduit);
            }
        }

        /// <summary>
        /// Clears every cached frame product so the next Update rebuilds from scratch against the
        /// current playback data.
        /// </summary>
        private void ResetPlaybackState() {
            _completedMeshesByColor.Clear();
            _completedColorsByKey.Clear();
            _dryRunLines.Clear();
            _activeDryRunLines.Clear();
            _lastCompletedIndex = -1;
            _lastCompletedChunkIndex = int.MinValue;
            _lastTime = double.NegativeInfinity;
        }

        /// <summary>
        /// Clamps the index to the chunk count. It returns early when both the index and the
        /// conduit's chunk count match the last sync. Otherwise it re-adds chunks 0 through the
        /// index from scratch, which also handles moving backward. Chunks that are null or have no
        /// combined mesh are skipped.
        /// </summary>
        private void SyncCompletedChunks(int completedChunkIndex, AdditiveDisplayConduit conduit) {
            if (_playback == null || conduit == null) return;

            completedChunkIndex = Math.Min(completedChunkIndex, _playback.Chunks.Count - 1);
            if (completedChunkIndex == _lastCompletedChunkIndex && conduit.ChunksToDraw.Count == completedChunkIndex + 1) return;

            var perfSw = Stopwatch.StartNew();
            conduit.ChunksToDraw.Clear();
            for (var i = 0; i <= completedChunkIndex; i++) {
                var chunk = _playback.Chunks[i];
                if (chunk?.CombinedMesh == null) continue;
                conduit.AddChunk(chunk.CombinedMesh, chunk.MaterialColor);
            }
            _lastCompletedChunkIndex = completedChunkIndex;

            perfSw.Stop();
            // Logs when the rebuild took over 5 ms or at least one chunk is complete, through a
            // rate-limited log key.
            if (perfSw.ElapsedMilliseconds > 5 || completedChunkIndex >= 0) {
                GlobalDebugger.LogLimited("FDM_PreviewPlayback_ChunkSyncBench", $"[simulator-preview] PreviewPlaybackChunkSyncBench completedChunk={completedChunkIndex} chunksDrawn={conduit.ChunksToDraw.Count} totalMs={perfSw.ElapsedMilliseconds}", 1000);
            }
        }
        /// <summary>
        /// Moving forward, it appends only segments after the previous completed index. Example:
        /// previous 4 and new 7 add segments 5 to 7. On a rewind or a lower index, it clears the
        /// list and rebuilds from 0. Segments with a mesh, or with an invalid endpoint, add no
        /// line.
        /// </summary>
        private void SyncDryRunLines(int completedIndex, bool rewinding) {
            if (_playback == null) return;

            var startIndex = 0;
            if (!rewinding && completedIndex >= _lastCompletedIndex) {
                startIndex = _lastCompletedIndex + 1;
            } else {
                _dryRunLines.Clear();
            }

            startIndex = Math.Max(0, startIndex);
            // Clamped so an index beyond the segment list cannot read past its end.
            var endIndex = Math.Min(completedIndex, _playback.Segments.Count - 1);
            for (var i = startIndex; i <= endIndex; i++) {
                var segment = _playback.Segments[i];
                if (!segment.HasMesh && segment.Start.IsValid && segment.End.IsValid) {
                    _dryRunLines.Add(new rg.Line(segment.Start, segment.End));
                }
            }
        }

        /// <summary>
        /// Sweeps the segment's four-point cross-section from its start to the current tool
        /// position along the travel direction. The result has 16 vertices and 6 quads: a four-quad
        /// band plus two caps. It returns null for invalid points or a near-zero length.
        /// </summary>
        private rg.Mesh? BuildPartialSegmentMesh(FdmPreviewSegment segment, rg.Point3d end) {
            if (!segment.Start.IsValid || !end.IsValid) return null;
            var dir = end - segment.Start;
            var length = dir.Length;
            if (length <= 1e-6) return null;
            dir /= length;

            // The local frame comes from the normalized direction, so both rings share the same
            // orientation.
            ExtrusionPitchPolicy.CanonicalFrame(dir, false, rg.Vector3d.Unset, rg.Vector3d.Unset, out var xAxis, out var yAxis);
            var startRing = CreateRing(segment.Start, xAxis, yAxis, segment.Width, segment.Height);
            var endRing = CreateRing(end, xAxis, yAxis, segment.Width, segment.Height);
            var mesh = new rg.Mesh();
            AddRingBand(mesh, startRing, endRing);
            // The start cap is wound in reverse so it faces the opposite way from the end cap.
            AddCap(mesh, startRing, true);
            AddCap(mesh, endRing, false);
            var perfSw = Stopwatch.StartNew();
            FinishMesh(mesh);
            perfSw.Stop();
            if (perfSw.ElapsedMilliseconds > 5) {
                GlobalDebugger.LogLimited("FDM_PreviewPlayback_PartialBench", $"[simulator-preview] PreviewPlaybackPartialBench finishMs={perfSw.ElapsedMilliseconds} vertices={mesh.Vertices.Count} faces={mesh.Faces.Count}", 200);
            }
            return mesh;
        }

        /// <summary>
        /// Builds a compact state string and logs it only when it differs from the last one, so
        /// steady playback does not repeat identical lines.
        /// </summary>
        private void LogPlaybackState(string reason, double time, int completedIndex, int activeIndex) {
            if (!GlobalDebugger.IsFlagEnabled("[simulator-preview]")) return;
            // A negative chunk index, including the int.MinValue reset value, is reported as zero
            // completed chunks.
            var completedChunkCount = _lastCompletedChunkIndex >= 0 ? _lastCompletedChunkIndex + 1 : 0;
            var state = $"reason={reason} completed={completedIndex} active={activeIndex} completedChunks={completedChunkCount} dryLines={_dryRunLines.Count}";
            if (string.Equals(state, _lastPlaybackLogState, StringComparison.Ordinal)) return;
            _lastPlaybackLogState = state;
            GlobalDebugger.LogLimited("FDM_PreviewPlayback_State", $"[simulator-preview] PreviewPlayback {state} time={time:F3}", 1000);
        }

        /// <summary>
        /// Logs per-phase timings from the timestamps Update captured between its stages.
        /// </summary>
        private void LogUpdatePerf(
            double time,
            bool rewinding,
            int completedIndex,
            int completedChunkIndex,
            int activeIndex,
            bool builtPartialMesh,
            int activeVertices,
            int activeFaces,
            long updateStartTicks,
            long findEndTicks,
            long chunkSyncEndTicks,
            long dryRunEndTicks,
            long activeEndTicks,
            AdditiveDisplayConduit conduit) {
            const int firstSamples = 3;
            const int stride = 30;
            const double slowMs = 3.0;

            var frame = ++_updatePerfFrameCount;
            var totalMs = TicksToMilliseconds(activeEndTicks - updateStartTicks);
            // Samples the first 3 frames, every 30th frame, and any frame taking 3 ms or more. The
            // frame counter is not cleared by ResetPlaybackState.
            if (!(frame <= firstSamples || frame % stride == 0 || totalMs >= slowMs)) return;

            GlobalDebugger.LogLimited("FDM_PreviewPlayback_UpdatePerf", $"[simulator-preview] PreviewUpdatePerf frame={frame} time={time:F3}s/{TotalTime:F3}s totalMs={totalMs:F2} " +
                $"findMs={TicksToMilliseconds(findEndTicks - updateStartTicks):F2} " +
                $"chunkSyncMs={TicksToMilliseconds(chunkSyncEndTicks - findEndTicks):F2} " +
                $"dryRunMs={TicksToMilliseconds(dryRunEndTicks - chunkSyncEndTicks):F2} " +
                $"activeMs={TicksToMilliseconds(activeEndTicks - dryRunEndTicks):F2} " +
                $"rew={rewinding} completed={completedIndex} completedChunk={completedChunkIndex} active={activeIndex} " +
                $"chunksDrawn={conduit?.ChunksToDraw?.Count ?? 0}/{_playback?.Chunks?.Count ?? 0} " +
                $"activeMeshes={conduit?.ActiveMeshesToDraw?.Count ?? 0} " +
                $"builtPartial={builtPartialMesh} activeVF={activeVertices}/{activeFaces} " +
                $"dryLines={_dryRunLines.Count}", 5000);
        }

        /// <summary>
        /// Runs a lower-bound search for the first segment whose EndTime exceeds time, which relies
        /// on segments being sorted by end time. That segment is active only if it has already
        /// started; otherwise time is in a gap and -1 is returned. Example: segment 2 spans 2.2 to
        /// 3 and time is 2.1, giving -1.
        /// </summary>
        private int FindActiveSegmentIndex(double time) {
            var count = _playback?.Segments?.Count ?? 0;
            if (count == 0) return -1;

            var lo = 0;
            var hi = count;
            while (lo < hi) {
                var mid = lo + ((hi - lo) >> 1);
                if (_playback.Segments[mid].EndTime <= time) lo = mid + 1;
                else hi = mid;
            }

            if (lo >= count) return -1;
            return _playback.Segments[lo].StartTime <= time ? lo : -1;
        }

        /// <summary>
        /// Uses the same search as FindActiveSegmentIndex, so the result is the count of segments
        /// ending at or before time, minus one. It is -1 when none have ended, and a segment ending
        /// exactly at time counts as completed.
        /// </summary>
        private int FindLastCompletedSegmentIndex(double time) {
            var count = _playback?.Segments?.Count ?? 0;
            if (count == 0) return -1;

            var lo = 0;
            var hi = count;
            while (lo < hi) {
                var mid = lo + ((hi - lo) >> 1);
                if (_playback.Segments[mid].EndTime <= time) lo = mid + 1;
                else hi = mid;
            }
            return lo - 1;
        }

        /// <summary>
        /// Returns the last chunk whose EndSegmentIndex is at or below the completed segment.
        /// Example: chunks ending at segments 3, 7 and 12 with completed segment 8 return 1. Chunks
        /// must be sorted by EndSegmentIndex.
        /// </summary>
        private int FindLastCompletedChunkIndex(int completedSegmentIndex) {
            var count = _playback?.Chunks?.Count ?? 0;
            if (count == 0 || completedSegmentIndex < 0) return -1;

            var lo = 0;
            var hi = count;
            while (lo < hi) {
                var mid = lo + ((hi - lo) >> 1);
                if (_playback.Chunks[mid].EndSegmentIndex <= completedSegmentIndex) lo = mid + 1;
                else hi = mid;
            }
            return lo - 1;
        }

        /// <summary>
        /// Writes the resolved color into each chunk object of the playback data, so
        /// SyncCompletedChunks reads it from there.
        /// </summary>
        private void RefreshMaterialColors() {
            if (_playback == null) return;
            foreach (var sgmt in _playback.Chunks) {
                if (sgmt == null) continue;
                sgmt.MaterialColor = ResolveDisplayColor(sgmt.ExtruderNumber, sgmt.FallbackMaterialColor);
            }
        }

        /// <summary>
        /// Precedence: a mapped extruder color first, then the global extrusion override, then the
        /// item's own fallback color, which may be null.
        /// </summary>
        private System.Drawing.Color? ResolveDisplayColor(int? extruderNumber, System.Drawing.Color? fallbackColor) {
            if (extruderNumber.HasValue && _extruderColors.TryGetValue(extruderNumber.Value, out var mappedColor)) {
                return mappedColor;
            }
            if (_globalExtrusionOverride != System.Drawing.Color.Empty) {
                return _globalExtrusionOverride;
            }
            return fallbackColor;
        }

        /// <summary>
        /// Starts from each extruder's print material color keyed by extruder number, where a
        /// repeated number keeps the last entry. A global override replaces every mapped color, and
        /// per-extruder overrides for 0 to 3 then set or add their entries. Example: extruders 0
        /// and 1, a global red and a blue override for 1 give {0: red, 1: blue}.
        /// </summary>
        private static Dictionary<int, System.Drawing.Color> BuildExtruderColorMap(FdmSettingsData settings, ColorSettings colorSettings) {
            var map = new Dictionary<int, System.Drawing.Color>();
            var extruders = settings?.Extruders;
            if (extruders != null) {
                foreach (var extruder in extruders) {
                    if (extruder == null) continue;
                    map[extruder.ExtruderNumber] = extruder.PrintMaterialColor;
                }
            }

            var globalOverride = ResolveGlobalExtrusionOverride(colorSettings);
            if (globalOverride != System.Drawing.Color.Empty) {
                // Keys are copied to a list because assigning dictionary entries while enumerating
                // its live key collection throws.
                foreach (var key in map.Keys.ToList()) {
                    map[key] = globalOverride;
                }
            }

            ApplyExtruderOverride(map, 0, colorSettings?.FdmExtruder0Override ?? System.Drawing.Color.Empty);
            ApplyExtruderOverride(map, 1, colorSettings?.FdmExtruder1Override ?? System.Drawing.Color.Empty);
            ApplyExtruderOverride(map, 2, colorSettings?.FdmExtruder2Override ?? System.Drawing.Color.Empty);
            ApplyExtruderOverride(map, 3, colorSettings?.FdmExtruder3Override ?? System.Drawing.Color.Empty);
            return map;
        }

        private static void ApplyExtruderOverride(Dictionary<int, System.Drawing.Color> map, int extruderNumber, System.Drawing.Color overrideColor) {
            // An Empty override leaves the existing mapping, or its absence, unchanged.
            if (overrideColor == System.Drawing.Color.Empty) return;
            map[extruderNumber] = overrideColor;
        }

        private static System.Drawing.Color ResolveGlobalExtrusionOverride(ColorSettings colorSettings) {
            return colorSettings?.FdmExtrusionMaterial ?? System.Drawing.Color.Empty;
        }

        /// <summary>
        /// Turns a color into an integer key from its ARGB value; null and Empty both map to the
        /// same key, 0.
        /// </summary>
        private static int GetColorKey(System.Drawing.Color? color) {
            return color.HasValue && color.Value != System.Drawing.Color.Empty ? color.Value.ToArgb() : 0;
        }

        /// <summary>
        /// Linear interpolation: t = 0 gives a, t = 1 gives b.
        /// </summary>
        private static rg.Point3d Interpolate(rg.Point3d a, rg.Point3d b, double t) {
            return a + (b - a) * t;
        }

        /// <summary>
        /// Builds four points starting at topPoint: a side point offset half the width along -xAxis
        /// and half the height along -yAxis, a point the full height along -yAxis, and a mirrored
        /// point along +xAxis. Example: width 0.4 and height 0.2 give side offsets of (∓0.2, -0.1)
        /// and a far point at -0.2.
        /// </summary>
        private static rg.Point3d[] CreateRing(rg.Point3d topPoint, rg.Vector3d xAxis, rg.Vector3d yAxis, double width, double height) {
            var halfWidth = 0.5 * width;
            var halfHeight = 0.5 * height;
            return new[] {
                topPoint,
                topPoint - halfWidth * xAxis - halfHeight * yAxis,
                topPoint - height * yAxis,
                topPoint + halfWidth * xAxis - halfHeight * yAxis
            };
        }

        /// <summary>
        /// Adds eight new vertices, one ring after the other, and joins matching edges of the two
        /// rings with four quads; (i + 1) &amp; 3 wraps index 3 back to 0.
        /// </summary>
        private static void AddRingBand(rg.Mesh mesh, rg.Point3d[] ringA, rg.Point3d[] ringB) {
            var baseIndex = mesh.Vertices.Count;
            for (var i = 0; i < 4; i++) mesh.Vertices.Add(ringA[i]);
            for (var i = 0; i < 4; i++) mesh.Vertices.Add(ringB[i]);
            for (var i = 0; i < 4; i++) {
                var next = (i + 1) & 3;
                mesh.Faces.AddFace(baseIndex + i, baseIndex + next, baseIndex + 4 + next, baseIndex + 4 + i);
            }
        }

        /// <summary>
        /// Cap vertices are added again rather than shared with the band, so computed normals are
        /// not averaged across the cap edge.
        /// </summary>
        private static void AddCap(rg.Mesh mesh, rg.Point3d[] ring, bool reverse) {
            var baseIndex = mesh.Vertices.Count;
            for (var i = 0; i < 4; i++) mesh.Vertices.Add(ring[i]);
            if (reverse) {
                mesh.Faces.AddFace(baseIndex + 3, baseIndex + 2, baseIndex + 1, baseIndex);
            } else {
                mesh.Faces.AddFace(baseIndex, baseIndex + 1, baseIndex + 2, baseIndex + 3);
            }
        }

        /// <summary>
        /// Copies source vertices onto the end of the target and offsets each face index by the
        /// target's prior vertex count, keeping quads as quads and triangles as triangles.
        /// </summary>
        private static void AppendMesh(rg.Mesh? target, rg.Mesh source) {
            if (target == null || source == null) return;

            var baseIndex = target.Vertices.Count;
            for (var i = 0; i < source.Vertices.Count; i++) {
                target.Vertices.Add(source.Vertices[i]);
            }

            for (var i = 0; i < source.Faces.Count; i++) {
                var face = source.Faces[i];
                if (face.IsQuad) {
                    target.Faces.AddFace(face.A + baseIndex, face.B + baseIndex, face.C + baseIndex, face.D + baseIndex);
                } else {
                    target.Faces.AddFace(face.A + baseIndex, face.B + baseIndex, face.C + baseIndex);
                }
            }
        }

        /// <summary>
        /// Normals are computed after Compact so they match the final vertex list.
        /// </summary>
        private static void FinishMesh(rg.Mesh mesh) {
            if (mesh == null) return;
            mesh.Compact();
            mesh.Normals.ComputeNormals();
        }

        /// <summary>
        /// Converts Stopwatch ticks using its frequency; with a frequency of 10,000,000, 30,000
        /// ticks give 3 ms.
        /// </summary>
        private static double TicksToMilliseconds(long ticks) {
            return ticks * 1000.0 / Stopwatch.Frequency;
        }
    }
}
