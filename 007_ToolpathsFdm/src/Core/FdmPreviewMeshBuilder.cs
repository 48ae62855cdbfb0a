/*
 * Turns a list of toolpath items into FdmPreviewPlaybackData: timed segments, chunked Rhino meshes
 * and overall bounds for the simulator to play back. Build first checks whether every item with
 * geometry is a dry run. If so, a fast sequential path emits timed segments with no mesh.
 * Otherwise each item's cached polyline is read one after another, a LocalToolpathPreview is built
 * per item in parallel (decimate, make segments, mesh chunks in a nested parallel loop), and the
 * locals are stitched in source order onto one global timeline and chunk list. Timing counters
 * feed a debug log that runs only while the "[simulator-preview]" flag is on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Core.Goo;
using BoundingBox = Rhino.Geometry.BoundingBox;
using Grasshopper.Kernel.Types;

namespace Toolpaths.Fdm.Core;

/// <summary>
/// Builds a segment-indexed preview mesh for FDM playback. The returned data
/// feeds the interactive simulator's "FDM preview" mode.
///
/// Design:
///   1. For each ToolpathGoo, decimate its cached centerline while keeping points
///      where per-segment values change, at sharp turns and after a maximum
///      merged length.
///   2. For each remaining segment, emit a four-point cross-section prism below
///      the path. Sharp corners are trimmed and bridged with a ring band.
///   3. Concatenate those local meshes into indexed chunks. Remember the
///      local segment range of every chunk so the playback cursor can find
///      the chunk that contains the current segment.
///
/// Optimization notes:
///   - Each toolpath is independent, so the build runs via Parallel.For with
///     cooperative cancellation.
/// </summary>
public static class FdmPreviewMeshBuilder {
    private const double DefaultSquash = 0.5;

    /// <summary>
    /// Turn angle, in degrees, at or below which ComputeCornerTrim returns zero, so the next
    /// segment's prism starts exactly at the shared vertex with no corner band.
    /// </summary>
    private const double StraightTurnDegrees = 7.5;
    /// <summary>
    /// DecimatePolyline keeps a point when the direction changes there by more than this many
    /// degrees; it compares against the cosine, cos(1°) ≈ 0.99985.
    /// </summary>
    private const double DecimationAngleDegrees = 1.0;
    /// <summary>
    /// Length below which a segment or gap counts as zero. Such segments get no preview record, no
    /// tangent and no prism. The same value gates the closed-loop test in TrimClosedDuplicateEnd
    /// and the choice of fallback segment length.
    /// </summary>
    private const double MinSegmentLength = 1e-6;

    private const int MaxChunkVertices = 60_000;
    /// <summary>
    /// Number of decimated segments per chunk range. BuildChunkRanges cuts the segment list into
    /// slices of this size, and each slice is meshed as one chunk in its own parallel task.
    /// </summary>
    private const int MaxChunkSegments = 4_096;
    /// <summary>
    /// Progress granularity. DecimatePolyline flushes its pending count after this many points, and
    /// the Build callbacks report only when the shared total is an exact multiple of it or the call
    /// is forced.
    /// </summary>
    private const int ProgressStride = 4096;

    /// <summary>
    /// A null toolpath list is treated as empty and yields empty playback with zero duration.
    /// Cancellation surfaces as an exception from any stage. When progress is supplied it rises
    /// through 0.02–0.52 during decimation and 0.52–0.88 during meshing, then jumps to 0.88 and 1.0
    /// around assembly.
    /// </summary>
    public static FdmPreviewPlaybackData Build(
        IList<ToolpathGoo> toolpaths,
        FdmMachineData machine,
        FdmProcessData process,
        CancellationToken cancellationToken,
        IProgress<double> progress = null)
    {
        var totalStopwatch = Stopwatch.StartNew();
        var setupStopwatch = Stopwatch.StartNew();
        // Read once for the whole build. It decides whether per-chunk stats and boundary-source
        // lists are kept, and whether locals survive assembly so the benchmark log can read them.
        var collectBuildBenchmark = GlobalDebugger.IsFlagEnabled("[simulator-preview]");
        var settings = new FdmSettingsData(machine, process);
        var source = toolpaths ?? Array.Empty<ToolpathGoo>();

        // Setup time is stopped before the fast path so that path can log it separately from its
        // own build time.
        if (IsDryRunOnly(source, settings))
        {
            setupStopwatch.Stop();
            return BuildDryRunOnlyPreview(
                source,
                settings,
                cancellationToken,
                progress,
                totalStopwatch,
                setupStopwatch.ElapsedMilliseconds);
        }

        // Pull out the polylines and segment indices sequentially before the
        // parallel build.
        var rawPolylines = new Polyline[source.Count];
        var rawSegmentIndices = new int[source.Count][];
        long estimatedDecimationSegments = 0;
        for (var i = 0; i < source.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var data = source[i]?.Value;
            if (data?.PathGeometry == null) continue;

            // Items without a usable segment length fall back to 0.3. The same value goes to both
            // cached lookups below, so the polyline and its segment-index array are requested at
            // one resolution.
            var meshSegmentLength = data.SegmentLength > MinSegmentLength
                ? data.SegmentLength
                : 0.3;
            var pl = data.GetCachedPolyline(meshSegmentLength);
            if (pl == null || pl.Count < 2) continue;

            rawPolylines[i] = pl;
            rawSegmentIndices[i] = data.GetCachedSegmentIndicesArray(meshSegmentLength);
            // Raw segment count summed over all items, used as the denominator for both progress
            // phases. Example: polylines of 101 and 51 points give 150.
            estimatedDecimationSegments += Math.Max(0, pl.Count - 1);
        }

        setupStopwatch.Stop();
        var locals = new LocalToolpathPreview[source.Count];

        var options = CreateParallelOptions(cancellationToken);
        long processedDecimationSegments = 0;
        long processedMeshSegments = 0;
        // Math.Max keeps the divisor at least 1 when no polyline was collected.
        var progressDenominator = Math.Max(1L, estimatedDecimationSegments);
        var parallelStopwatch = Stopwatch.StartNew();

        // One task per source item. Each task writes only its own slot of locals, rawPolylines and
        // rawSegmentIndices, so the arrays need no locking. Items skipped during collection have a
        // null polyline, and BuildToolpathPreview returns null for them.
        Parallel.For(0, source.Count, options, i =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Both callbacks update counters shared across tasks through Interlocked. Example:
                // with ProgressStride 4096, a running total of 8192 triggers a report, while 8193
                // does not unless the call is forced.
                locals[i] = BuildToolpathPreview(i, source[i], rawPolylines[i], rawSegmentIndices[i], settings, cancellationToken, (delta, force) =>
                {
                    if (delta > 0)
                        Interlocked.Add(ref processedDecimationSegments, delta);
                    // The modulo test uses the total read after this task's add. Another task may
                    // have added in between, so an unforced report can be skipped; forced calls
                    // always report.
                    var processed = Interlocked.Read(ref processedDecimationSegments);
                    if (!force && processed % ProgressStride != 0)
                        return;

                    // Clamped to 0–1 so the reported value stays inside this phase's band.
                    var fraction = Math.Max(0.0, Math.Min(1.0,
                        processed / (double)progressDenominator));
                    progress?.Report(0.02 + 0.50 * fraction);
                }, (delta, force) =>
                {
                    if (delta > 0)
                        Interlocked.Add(ref processedMeshSegments, delta);
                    var processed = Interlocked.Read(ref processedMeshSegments);
                    if (!force && processed % ProgressStride != 0)
                        return;

                    // The mesh phase counts decimated segments against the raw-segment estimate.
                    // Decimation never yields more segments than the input had, so this band can
                    // stop short of 0.88 until the explicit 0.88 report after the loop.
                    var fraction = Math.Max(0.0, Math.Min(1.0,
                        processed / (double)progressDenominator));
                    progress?.Report(0.52 + 0.36 * fraction);
                }, collectBuildBenchmark);
            }
            finally
            {
                // The polyline and per-segment source mapping were build-local
                // scratch and can be released before the next stage.
                rawPolylines[i] = null;
                rawSegmentIndices[i] = null;
            }
        });

        parallelStopwatch.Stop();
        progress?.Report(0.88);

        var assemblyStopwatch = Stopwatch.StartNew();
        var playback = new FdmPreviewPlaybackData();
        // Running end time of the global timeline. Each toolpath's segments are laid back to back
        // starting from this value.
        double cursor = 0.0;

        // Local segment indices, chunk indices and times are offset into the
        // global timeline, toolpath by toolpath in source order.
        for (var i = 0; i < locals.Length; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var local = locals[i];
            if (local == null) continue;

            // Offset for this toolpath. Chunk segment ranges are indexed within local.Segments,
            // and those records are appended after the chunks in this same iteration, so adding
            // the current global count turns the ranges into indexes into playback.Segments.
            var baseSegmentIndex = playback.Segments.Count;
            // Maps a local chunk position to its global index. A chunk without a mesh is skipped
            // and gets no entry, so any segment pointing at it is reset to -1 below.
            var chunkIndexMap = new Dictionary<int, int>();
            var localChunkCount = local.Chunks?.Count ?? 0;

            for (var c = 0; c < localChunkCount; c++)
            {
                var chunk = local.Chunks[c];
                if (chunk?.CombinedMesh == null) continue;

                var globalChunkIndex = playback.Chunks.Count;
                chunkIndexMap[c] = globalChunkIndex;
                playback.Chunks.Add(new FdmPreviewChunk
                {
                    CombinedMesh = chunk.CombinedMesh,
                    StartSegmentIndex = baseSegmentIndex + chunk.StartSegmentIndex,
                    EndSegmentIndex = baseSegmentIndex + chunk.EndSegmentIndex,
                    ExtruderNumber = chunk.ExtruderNumber,
                    FallbackMaterialColor = chunk.FallbackMaterialColor,
                    MaterialColor = chunk.MaterialColor,
                });

                // Playback bounds come from the chunk meshes. The centerline-only local.Bounds is
                // used only when a toolpath has no chunks, such as a dry-run item inside a mixed
                // source.
                IncludeBounds(playback, chunk.CombinedMesh.GetBoundingBox(true));
            }
            if (localChunkCount == 0 && local.Bounds.IsValid)
            {
                IncludeBounds(playback, local.Bounds);
            }

            for (var s = 0; s < local.Segments.Count; s++)
            {
                var seg = local.Segments[s];
                // CreatePreviewSegment stores StartTime 0 and EndTime equal to the segment's own
                // duration, so the difference is the duration. Math.Max clamps a negative result
                // to zero.
                var duration = Math.Max(0.0, seg.EndTime - seg.StartTime);
                seg.StartTime = cursor;
                seg.EndTime = cursor + duration;
                if (seg.ChunkIndex >= 0 && chunkIndexMap.TryGetValue(seg.ChunkIndex, out var globalIdx))
                {
                    seg.ChunkIndex = globalIdx;
                }
                else
                {
                    seg.ChunkIndex = -1;
                }
                // The record is modified before it is appended, so the list holds the rebased
                // times and the global chunk index.
                playback.Segments.Add(seg);
                cursor = seg.EndTime;
            }

            // The chunks hold the mesh now; release the local preview unless
            // the benchmark log still needs it.
            if (!collectBuildBenchmark)
                locals[i] = null;
        }

        assemblyStopwatch.Stop();
        // End time of the last appended segment, or 0 when no segment was produced.
        playback.TotalDuration = cursor;
        progress?.Report(1.0);
        totalStopwatch.Stop();

        // Returns at once unless the debug flag is on.
        LogBuildBenchmark(
            source.Count,
            locals,
            playback,
            totalStopwatch.ElapsedMilliseconds,
            setupStopwatch.ElapsedMilliseconds,
            parallelStopwatch.ElapsedMilliseconds,
            assemblyStopwatch.ElapsedMilliseconds,
            estimatedDecimationSegments);

        return playback;
    }

    /// <summary>
    /// Returns true only when at least one item has geometry and every such item resolves its mode
    /// to PlanType.None. Null or empty input, and input with no geometry, return false; the full
    /// path then produces empty playback. The first item with any other mode ends the scan early.
    /// </summary>
    private static bool IsDryRunOnly(IList<ToolpathGoo> source, FdmSettingsData settings)
    {
        if (source == null || source.Count == 0)
            return false;

        var hasData = false;
        for (var i = 0; i < source.Count; i++)
        {
            var data = source[i]?.Value;
            if (data?.PathGeometry == null) continue;
            hasData = true;

            // Reads the "EMode" key, passing settings.Mode as the default value.
            var mode = BuilderUtils.GetValue(
                data.Parameters,
                "EMode",
                settings.Mode);
            if (mode != (int)PlanType.None)
                return false;
        }

        return hasData;
    }

    /// <summary>
    /// Builds playback for an all-dry-run source. It emits one FdmPreviewSegment per non-degenerate
    /// raw polyline edge, with zero width and height, HasMesh false and ChunkIndex -1, and it adds
    /// no chunks. Unlike BuildToolpathPreview, it never decimates and runs sequentially.
    /// </summary>
    private static FdmPreviewPlaybackData BuildDryRunOnlyPreview(
        IList<ToolpathGoo> source,
        FdmSettingsData settings,
        CancellationToken cancellationToken,
        IProgress<double> progress,
        Stopwatch totalStopwatch,
        long setupMilliseconds)
    {
        var buildStopwatch = Stopwatch.StartNew();
        var playback = new FdmPreviewPlaybackData
        {
            Segments = new List<FdmPreviewSegment>(Math.Max(4, source.Count)),
        };

        double cursor = 0.0;
        for (var i = 0; i < source.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var data = source[i]?.Value;
            if (data?.PathGeometry == null)
                continue;

            // Uses the same fallback length as the collection loop in Build.
            var segmentLength = data.SegmentLength > MinSegmentLength
                ? data.SegmentLength
                : 0.3;
            var poly = data.GetCachedPolyline(segmentLength);
            if (poly == null || poly.Count < 2)
                continue;

            // Pulls a closing duplicate end point back along the last edge, so the final edge is
            // not dropped by the MinSegmentLength filter below.
            TrimClosedDuplicateEnd(poly);
            if (poly.Count < 2)
                continue;

            var extruder = ResolveExtruder(data.Parameters, settings);
            // Feedrate is floored at 1e-9 so the division cannot produce an infinite or negative
            // duration. Example: an edge of 20 at feedrate 40 lasts 0.5.
            var feedrate = Math.Max(1e-9, BuilderUtils.GetValue(
                data.Parameters,
                "Feedrate",
                settings.Feedrate));
            var materialColor = extruder?.PrintMaterialColor;
            var extruderNumber = extruder?.ExtruderNumber;

            // With no mesh, the bounds come straight from the raw points.
            IncludeBounds(playback, new BoundingBox(poly));

            for (var j = 0; j < poly.Count - 1; j++)
            {
                var delta = poly[j + 1] - poly[j];
                var segmentLengthMm = delta.Length;
                if (segmentLengthMm <= MinSegmentLength)
                    continue;

                var segment = CreatePreviewSegment(
                    poly[j],
                    poly[j + 1],
                    segmentLengthMm / feedrate,
                    width: 0.0,
                    height: 0.0,
                    extruderNumber,
                    materialColor,
                    hasMesh: false);
                // Times are placed directly on the global timeline here, so no rebasing pass
                // follows.
                segment.StartTime = cursor;
                segment.EndTime = cursor + (segmentLengthMm / feedrate);
                playback.Segments.Add(segment);
                cursor = segment.EndTime;
            }

            // (i & 0x0fff) == 0 is true for i = 0, 4096, 8192 and so on. Progress is therefore
            // reported on the first item and every 4096th one, then at 1.0 after the loop.
            if ((i & 0x0fff) == 0)
                progress?.Report(i / (double)Math.Max(1, source.Count));
        }

        playback.TotalDuration = cursor;
        progress?.Report(1.0);

        buildStopwatch.Stop();
        totalStopwatch.Stop();
        GlobalDebugger.LogFlag(
            "[simulator-preview]",
            "PreviewDryRunFastPath " +
            $"totalMs={totalStopwatch.ElapsedMilliseconds} " +
            $"setupMs={setupMilliseconds} " +
            $"buildMs={buildStopwatch.ElapsedMilliseconds} " +
            $"sourceToolpaths={source.Count} " +
            $"segments={playback.Segments.Count} " +
            $"boundsValid={playback.Bounds.IsValid} " +
            $"managedMb={GC.GetTotalMemory(false) / 1048576.0:F1}",
            false);

        return playback;
    }

    /// <summary>
    /// Runs the full per-toolpath preview pipeline on a single move-type item:
    ///   1. Decimate the cached full-resolution polyline.
    ///   2. Build per-segment preview records + cumulative timing.
    ///   3. Build indexed chunk meshes and their combined meshes (heavy part).
    /// Each call is independent so the caller can fan-out via Parallel.For.
    /// </summary>
    private static LocalToolpathPreview BuildToolpathPreview(
        int sourceIndex,
        ToolpathGoo goo,
        Polyline rawPolyline,
        int[] rawSegmentIndices,
        FdmSettingsData settings,
        CancellationToken cancellationToken,
        Action<long, bool> reportDecimationProgress,
        Action<long, bool> reportMeshProgress,
        bool collectBuildBenchmark)
    {
        // Returns null for an item with no geometry or fewer than two points. The caller skips
        // null locals during assembly and in the benchmark log.
        var local = new LocalToolpathPreview { SourceIndex = sourceIndex };
        var localStopwatch = Stopwatch.StartNew();
        var data = goo?.Value;
        if (data?.PathGeometry == null || rawPolyline == null || rawPolyline.Count < 2)
            return null;

        var metadataStopwatch = Stopwatch.StartNew();
        // Machine and process defaults, keyed case-insensitively, are handed to MergeParameters
        // together with the item's own parameters.
        var defaults = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase)
        {
            { "E Mode", settings.Mode },
            { "Extruder", settings.Machine.PrimaryExtruder.ExtruderNumber },
            { "Nozzle Diameter", settings.Machine.PrimaryExtruder.NozzleDiameter },
            { "Filament Diameter", settings.Machine.PrimaryExtruder.FilamentDiameter },
            { "Print Material Color", settings.Machine.PrimaryExtruder.PrintMaterialColor },
            { "Feedrate", settings.Feedrate },
        };
        var parameters = BuilderUtils.MergeParameters(defaults, data.Parameters, null);
        // The resolved extruder's number, nozzle and color are written back into parameters. Later
        // reads, such as ResolveMaterialColor, then see the extruder actually chosen, which is the
        // fallback when the requested number is not configured.
        var extruder = ResolveExtruder(parameters, settings);
        parameters["Extruder"] = extruder.ExtruderNumber;
        parameters["Nozzle Diameter"] = extruder.NozzleDiameter;
        parameters["Print Material Color"] = extruder.PrintMaterialColor;

        var mode = BuilderUtils.GetValue(parameters, "EMode", settings.Mode);
        // Feedrate is floored as in the dry-run path, and 100.0 is passed as the default value.
        var feedrate = Math.Max(1e-9, BuilderUtils.GetValue(parameters, "Feedrate", 100.0));

        // Resolve the cross-section size from the mode parameters.
        ResolveProfileSize(mode, parameters, extruder.NozzleDiameter, out var width, out var height);
        // Dry runs have no material cross-section and stay on the
        // segment/timing/progress-only lane below.
        var hasMesh = mode != (int)PlanType.None && width > MinSegmentLength && height > MinSegmentLength;
        metadataStopwatch.Stop();

        var polylineStopwatch = Stopwatch.StartNew();
        // poly is the same Polyline object the caller holds in rawPolylines, so the end trim below
        // changes that object in place.
        var poly = rawPolyline;

        // Pull a closing duplicate end point slightly back so the last
        // segment is not zero length.
        TrimClosedDuplicateEnd(poly);
        polylineStopwatch.Stop();

        var decimationStopwatch = Stopwatch.StartNew();
        // Stats start as "no reduction", so a non-mesh item reports output equal to input.
        var rawPointCount = poly.Count;
        var decimationStats = new DecimationStats
        {
            InputPoints = rawPointCount,
            OutputPoints = rawPointCount
        };
        // hasMesh is false for dry runs and for any mode whose profile resolves to zero size. Such
        // items keep every raw point, still get timed segments, skip chunking, and credit all raw
        // segments to decimation progress in one call.
        if (hasMesh)
        {
            poly = DecimatePolyline(
                poly,
                width,
                parameters,
                data.SegmentChannels,
                rawSegmentIndices,
                reportDecimationProgress,
                out decimationStats);
        }
        else
        {
            reportDecimationProgress?.Invoke(Math.Max(0, rawPointCount - 1), false);
        }
        decimationStopwatch.Stop();

        local.ExtruderNumber = extruder.ExtruderNumber;
        local.MaterialColor = ResolveMaterialColor(parameters) ?? extruder.PrintMaterialColor;
        local.MetadataMs = metadataStopwatch.ElapsedMilliseconds;
        local.PolylineMs = polylineStopwatch.ElapsedMilliseconds;
        local.DecimationMs = decimationStopwatch.ElapsedMilliseconds;
        local.RawPointCount = rawPointCount;
        local.DecimatedPointCount = poly.Count;
        local.DecimationBoundaryKeeps = decimationStats.BoundaryKeeps;
        local.DecimationLengthKeeps = decimationStats.LengthKeeps;
        local.DecimationAngleKeeps = decimationStats.AngleKeeps;
        local.DecimationDegenerateKeeps = decimationStats.DegenerateKeeps;
        local.DecimationMinDistanceSkips = decimationStats.MinDistanceSkips;
        local.DecimationCollinearSkips = decimationStats.CollinearSkips;
        local.DecimationMaxMergedLength = decimationStats.MaxMergedLength;
        local.DecimationMinKeepDistance = decimationStats.MinKeepDistance;
        local.DecimationBoundaryTicks = decimationStats.BoundaryTicks;
        local.DecimationDistanceTicks = decimationStats.DistanceTicks;
        local.DecimationAngleTicks = decimationStats.AngleTicks;
        local.DecimationOutputTicks = decimationStats.OutputTicks;
        local.DecimationBoundaryChecks = decimationStats.BoundaryChecks;
        local.DecimationBoundarySources = collectBuildBenchmark
            ? decimationStats.BoundarySources?.Values?.ToList()
            : null;
        local.HasMesh = hasMesh;

        // Centerline bounds of the decimated points. Chunk mesh bounds are unioned in further
        // down.
        local.Bounds = new BoundingBox(poly);
        var nSegments = poly.Count - 1;
        local.SegmentCount = nSegments;
        // Capacity is an upper bound. Zero-length segments are skipped, so Count can end lower.
        local.Segments.Capacity = nSegments;

        // Lengths and tangents per decimated segment. Stored as locals so the
        // segment loop below doesn't have to re-derive them per access.
        double[] lengths = null;
        Vector3d[] tangents = null;
        // Indexed by decimated-segment position. Each entry holds the index of that segment's
        // record in local.Segments, or -1 when the segment was too short. BuildChunk uses it to
        // skip dropped segments and to report local index ranges. Example: lengths [1, 0, 2] map
        // to [0, -1, 1].
        int[] originalToLocalSegment = null;
        var segmentPrepStopwatch = Stopwatch.StartNew();
        if (hasMesh)
        {
            lengths = new double[nSegments];
            tangents = new Vector3d[nSegments];
            originalToLocalSegment = new int[nSegments];
            for (var i = 0; i < originalToLocalSegment.Length; i++)
                originalToLocalSegment[i] = -1;

            for (var i = 0; i < nSegments; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var delta = poly[i + 1] - poly[i];
                var d = delta.Length;
                lengths[i] = d;
                if (d > MinSegmentLength)
                {
                    // Normalised to a unit tangent. Vector3d.Unset marks a zero-length segment, so
                    // ComputeCornerTrim and BuildChunk ignore it.
                    delta /= d;
                    tangents[i] = delta;
                }
                else
                {
                    tangents[i] = Vector3d.Unset;
                }
            }

            // Runs as a second pass so that every tangent already exists when records are created
            // and the mapping is filled in order.
            for (var i = 0; i < nSegments; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var length = lengths[i];
                if (length <= MinSegmentLength || !tangents[i].IsValid) continue;

                originalToLocalSegment[i] = local.Segments.Count;
                local.Segments.Add(CreatePreviewSegment(
                    poly[i],
                    poly[i + 1],
                    length / feedrate,
                    width,
                    height,
                    local.ExtruderNumber,
                    local.MaterialColor,
                    hasMesh: true));
            }
        }
        else
        {
            // Non-mesh items need no tangents and no mapping; only each edge's duration matters.
            for (var i = 0; i < nSegments; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var delta = poly[i + 1] - poly[i];
                var d = delta.Length;
                if (d <= MinSegmentLength) continue;

                local.Segments.Add(CreatePreviewSegment(
                    poly[i],
                    poly[i + 1],
                    d / feedrate,
                    width,
                    height,
                    local.ExtruderNumber,
                    local.MaterialColor,
                    hasMesh: false));
            }
        }
        segmentPrepStopwatch.Stop();
        local.SegmentPrepMs = segmentPrepStopwatch.ElapsedMilliseconds;

        var meshLoopStopwatch = Stopwatch.StartNew();
        if (hasMesh && local.Segments.Count > 0)
        {
            // Ranges cover decimated segment positions 0 to nSegments − 1, not local record
            // indexes; BuildChunk translates between them through originalToLocalSegment.
            var ranges = BuildChunkRanges(nSegments);
            var chunkResults = new ChunkBuildResult[ranges.Count];

            var options = CreateParallelOptions(cancellationToken);
            // Nested inside the per-toolpath Parallel.For. Each task writes one slot of
            // chunkResults and only reads poly and the shared arrays.
            Parallel.For(0, ranges.Count, options, r =>
            {
                var (start, end) = ranges[r];
                chunkResults[r] = BuildChunk(
                    start,
                    end,
                    poly,
                    lengths,
                    tangents,
                    originalToLocalSegment,
                    width,
                    height,
                    local.ExtruderNumber,
                    local.MaterialColor,
                    cancellationToken);
                reportMeshProgress?.Invoke(end - start + 1, false);
            });

            // Chunks can finish in any order, and BuildChunk returns null for a range with no
            // valid segment. Results are therefore filtered and then sorted by range start to
            // restore path order.
            var ordered = chunkResults
                .Where(result => result?.Chunk?.CombinedMesh != null)
                .OrderBy(result => result.RangeStartSegment);

            var chunkCountForToolpath = 0;
            foreach (var result in ordered)
            {
                var chunk = result.Chunk;

                if (local.Chunks == null) local.Chunks = new List<FdmPreviewChunk>();
                local.Chunks.Add(chunk);
                // Per-chunk results are kept only for the benchmark log.
                if (collectBuildBenchmark)
                {
                    if (local.ChunkStats == null) local.ChunkStats = new List<ChunkBuildResult>();
                    local.ChunkStats.Add(result);
                }
                local.FinishTicks += result.FinishStats.TotalTicks;
                local.CompactTicks += result.FinishStats.CompactTicks;
                local.NormalsTicks += result.FinishStats.NormalsTicks;
                // Widens the centerline bounds to the extruded cross-sections. Assembly uses
                // local.Bounds only for toolpaths without chunks.
                IncludeBounds(local, result.Bounds);

                // Every segment inside the chunk's local range points at it.
                for (var s = chunk.StartSegmentIndex; s <= chunk.EndSegmentIndex && s < local.Segments.Count; s++)
                {
                    if (s < 0) continue;
                    var seg = local.Segments[s];
                    seg.ChunkIndex = chunkCountForToolpath;
                    // Writes the updated record back into the list.
                    local.Segments[s] = seg;
                }
                chunkCountForToolpath += 1;
            }
        }
        else
        {
            // Non-mesh items credit every segment to mesh progress in one call.
            reportMeshProgress?.Invoke(nSegments, false);
        }
        meshLoopStopwatch.Stop();
        local.MeshLoopMs = meshLoopStopwatch.ElapsedMilliseconds;
        // FinishTicks sums per-chunk time across parallel tasks, so FinishMs can exceed
        // MeshLoopMs.
        local.FinishMs = (long)TicksToMilliseconds(local.FinishTicks);
        localStopwatch.Stop();
        local.TotalMs = localStopwatch.ElapsedMilliseconds;

        return local;
    }

    /// <summary>
    /// Times stay local: StartTime is 0 and EndTime is the duration. ChunkIndex stays -1 until a
    /// chunk claims the segment.
    /// </summary>
    private static FdmPreviewSegment CreatePreviewSegment(
        Point3d start,
        Point3d end,
        double duration,
        double width,
        double height,
        int? extruderNumber,
        Color? materialColor,
        bool hasMesh)
    {
        return new FdmPreviewSegment
        {
            Start = start,
            End = end,
            StartTime = 0,
            EndTime = duration,
            Width = width,
            Height = height,
            ChunkIndex = -1,
            ExtruderNumber = extruderNumber,
            FallbackMaterialColor = materialColor,
            HasMesh = hasMesh,
        };
    }

    /// <summary>
    /// Leaves one core free, with a minimum of one worker. The outer and nested loops each get this
    /// cap, and the token lets Parallel.For stop scheduling iterations after cancellation.
    /// </summary>
    private static ParallelOptions CreateParallelOptions(CancellationToken cancellationToken)
    {
        return new ParallelOptions
        {
            CancellationToken = cancellationToken,
            MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1),
        };
    }

    /// <summary>
    /// Walks the interior points and keeps one when it is a protected boundary, when the merged
    /// length since the last kept point reaches maxMergedLength, or when the direction turns by
    /// more than DecimationAngleDegrees or cannot be measured. Points too close to the last kept
    /// point are dropped unless they are boundary or length keeps. The first and last points are
    /// always kept. Inputs of three or fewer points are returned unchanged.
    /// </summary>
    private static Polyline DecimatePolyline(
        Polyline input,
        double width,
        Dictionary<string, object> parameters,
        Dictionary<string, double[]> segmentChannels,
        int[] rawSegmentIndices,
        Action<long, bool> reportProgress,
        out DecimationStats stats)
    {
        stats = new DecimationStats
        {
            InputPoints = input?.Count ?? 0,
            OutputPoints = input?.Count ?? 0,
            BoundarySources = new Dictionary<string, BoundaryProbeStats>(StringComparer.InvariantCultureIgnoreCase),
        };

        if (input == null || input.Count <= 3) return input;

        var detailedLogging = GlobalDebugger.IsFlagEnabled("[simulator-preview]");
        // Example: width 0.4 gives maxMergedLength max(0.5, 3.2) = 3.2 and maxMergedDelta
        // max(0.02, min(0.8, 0.2)) = 0.2. Width 0.05 is raised to 0.1, giving 0.8 and 0.05.
        var safeWidth = Math.Max(0.1, width);
        var maxMergedLength = Math.Max(0.5, safeWidth * 8.0);
        var maxMergedDelta = Math.Max(0.02, Math.Min(maxMergedLength * 0.25, safeWidth * 0.5));
        var angleToleranceCos = Math.Cos(DecimationAngleDegrees * Math.PI / 180.0);
        stats.MaxMergedLength = maxMergedLength;
        stats.MinKeepDistance = maxMergedDelta;

        var boundaryTimingStart = detailedLogging ? Stopwatch.GetTimestamp() : 0;
        // Stats are passed only while detailed logging is on, so probe counters are collected only
        // then. The boundary flags come out the same either way.
        var boundarySources = CompileBoundarySources(parameters, segmentChannels, detailedLogging ? stats : null);
        var protectRawPointBoundary = PrecomputeBoundaryFlags(input.Count, rawSegmentIndices, boundarySources, detailedLogging ? stats : null);
        if (detailedLogging)
            stats.BoundaryTicks += Stopwatch.GetTimestamp() - boundaryTimingStart;

        // Keep the original start point. Preserve the original final point explicitly.
        // Do not carry a pending point into the output; that fails when the last
        // input point is skipped by the distance/collinear filters and nothing is
        // emitted afterwards.
        var outputTimingStart = detailedLogging ? Stopwatch.GetTimestamp() : 0;
        var output = new Polyline { input[0] };
        if (detailedLogging)
            stats.OutputTicks += Stopwatch.GetTimestamp() - outputTimingStart;
        var lastKept = 0;
        // mergedLength adds every edge since the last kept point, skipped ones included, and
        // resets on each keep. Example: a straight run with 0.3 spacing at width 0.4 keeps every
        // 11th point, since 10 edges give 3.0 and 11 give 3.3 ≥ 3.2.
        var mergedLength = 0.0;
        var pending = 0;
        for (var i = 1; i < input.Count - 1; i++)
        {
            var prev = input[i - 1];
            var current = input[i];
            var next = input[i + 1];
            var edgeLength = prev.DistanceTo(current);
            mergedLength += edgeLength;
            pending += 1;
            // Passes accumulated counts to progress in batches rather than per point.
            if (pending >= ProgressStride)
            {
                reportProgress?.Invoke(pending, false);
                pending = 0;
            }

            // Never decimate points where a per-segment value changes.
            var isBoundaryPoint = protectRawPointBoundary != null && protectRawPointBoundary[i];
            var exceededMaxMergedLength = mergedLength >= maxMergedLength;
            var isDecimationBoundary = isBoundaryPoint || exceededMaxMergedLength;
            var distanceTimingStart = detailedLogging ? Stopwatch.GetTimestamp() : 0;
            // The distance test runs before the angle test and is bypassed only for boundary and
            // length keeps. A sharp turn within maxMergedDelta of the last kept point is therefore
            // still dropped.
            var tooCloseToKept = !isDecimationBoundary &&
                                 input[lastKept].DistanceTo(current) < maxMergedDelta;
            if (detailedLogging)
                stats.DistanceTicks += Stopwatch.GetTimestamp() - distanceTimingStart;

            if (tooCloseToKept)
            {
                stats.MinDistanceSkips += 1;
                continue;
            }

            var angleTemporarilyStraight = false;
            var degenerateAngle = false;
            var angleTimingStart = detailedLogging ? Stopwatch.GetTimestamp() : 0;
            var v1 = current - prev;
            var v2 = next - current;
            // Unitize fails on a zero-length vector, so a point sitting on a duplicate neighbour
            // is kept as degenerate rather than merged.
            if (v1.Unitize() && v2.Unitize())
            {
                // The dot product is clamped to ±1. A value below cos(1°) means a turn of more
                // than 1°, which forces a keep.
                var dot = Math.Max(-1.0, Math.Min(1.0, v1 * v2));
                angleTemporarilyStraight = dot < angleToleranceCos;
                isDecimationBoundary = isDecimationBoundary || angleTemporarilyStraight;
            }
            else
            {
                degenerateAngle = true;
                isDecimationBoundary = true;
            }
            if (detailedLogging)
                stats.AngleTicks += Stopwatch.GetTimestamp() - angleTimingStart;

            if (!isDecimationBoundary)
            {
                stats.CollinearSkips += 1;
                continue;
            }

            if (isBoundaryPoint) stats.BoundaryKeeps += 1;
            if (exceededMaxMergedLength) stats.LengthKeeps += 1;
            if (angleTemporarilyStraight) stats.AngleKeeps += 1;
            if (degenerateAngle) stats.DegenerateKeeps += 1;

            outputTimingStart = detailedLogging ? Stopwatch.GetTimestamp() : 0;
            output.Add(current);
            if (detailedLogging)
                stats.OutputTicks += Stopwatch.GetTimestamp() - outputTimingStart;
            lastKept = i;
            // Distance and merged length are measured from the newest kept point.
            mergedLength = 0.0;
        }

        // Always keep the final input point.
        outputTimingStart = detailedLogging ? Stopwatch.GetTimestamp() : 0;
        output.Add(input[input.Count - 1]);
        if (detailedLogging)
            stats.OutputTicks += Stopwatch.GetTimestamp() - outputTimingStart;
        // Forced so the final partial batch is reported even when the running total is not a
        // multiple of ProgressStride.
        if (pending > 0)
            reportProgress?.Invoke(pending, true);
        stats.OutputPoints = output.Count;

        // Guard against pathological input where Polyline could lose both ends.
        return output.Count >= 2 ? output : input;
    }

    /// <summary>
    /// Collects per-segment value arrays from parameters and segment channels in a fixed order;
    /// absent keys and empty arrays are skipped. Feedrate and speed sources use an absolute
    /// tolerance of 1e-3, the rest 1e-4, and all use a relative tolerance of 1e-4. The order
    /// decides which source is credited with a hit, because PrecomputeBoundaryFlags stops at the
    /// first difference.
    /// </summary>
    private static List<BoundaryValueSource> CompileBoundarySources(
        Dictionary<string, object> parameters,
        Dictionary<string, double[]> segmentChannels,
        DecimationStats stats)
    {
        var sources = new List<BoundaryValueSource>();

        TryAddBoundarySource(sources, "param:SegmentVolumes", parameters, "SegmentVolumes", 1e-4, 1e-4, stats);
        TryAddBoundarySource(sources, "param:SegmentFlowScales", parameters, "SegmentFlowScales", 1e-4, 1e-4, stats);
        TryAddBoundarySource(sources, "param:SegmentFeedrates", parameters, "SegmentFeedrates", 1e-3, 1e-4, stats);
        TryAddBoundarySource(sources, "param:SegmentWidths", parameters, "SegmentWidths", 1e-4, 1e-4, stats);
        TryAddBoundarySource(sources, "param:SmoothedWidths", parameters, "SmoothedWidths", 1e-4, 1e-4, stats);

        TryAddBoundarySource(sources, "channel:flow.scale", segmentChannels, "flow.scale", 1e-4, 1e-4, stats);
        TryAddBoundarySource(sources, "channel:FlowScale", segmentChannels, "FlowScale", 1e-4, 1e-4, stats);
        TryAddBoundarySource(sources, "channel:Flow", segmentChannels, "Flow", 1e-4, 1e-4, stats);
        TryAddBoundarySource(sources, "channel:Feedrate", segmentChannels, "Feedrate", 1e-3, 1e-4, stats);
        TryAddBoundarySource(sources, "channel:Speed", segmentChannels, "Speed", 1e-3, 1e-4, stats);

        return sources;
    }

    /// <summary>
    /// Overload for parameter values stored as object. The value is converted by ToIndexedValues,
    /// and values of unsupported types are ignored.
    /// </summary>
    private static void TryAddBoundarySource(
        List<BoundaryValueSource> sources,
        string statsKey,
        Dictionary<string, object> valuesByKey,
        string lookupKey,
        double absTol,
        double relTol,
        DecimationStats stats)
    {
        if (valuesByKey == null || !valuesByKey.TryGetValue(lookupKey, out var rawValues)) return;

        var values = ToIndexedValues(rawValues, out var containerKind, out var slowEnumerableReads);
        if (values == null || values.Count == 0) return;

        var probeStats = CreateBoundaryProbe(stats, statsKey, containerKind);
        if (probeStats != null)
        {
            probeStats.SlowEnumerableReads += slowEnumerableReads;
        }

        sources.Add(new BoundaryValueSource
        {
            Key = statsKey,
            ContainerKind = containerKind,
            Values = values,
            AbsTol = absTol,
            RelTol = relTol,
            Stats = probeStats,
        });
    }

    /// <summary>
    /// Overload for segment channels, which are already double arrays and need no conversion.
    /// </summary>
    private static void TryAddBoundarySource(
        List<BoundaryValueSource> sources,
        string statsKey,
        Dictionary<string, double[]> valuesByKey,
        string lookupKey,
        double absTol,
        double relTol,
        DecimationStats stats)
    {
        if (valuesByKey == null || !valuesByKey.TryGetValue(lookupKey, out var values)) return;
        if (values == null || values.Length == 0) return;

        var probeStats = CreateBoundaryProbe(stats, statsKey, "double[]");

        sources.Add(new BoundaryValueSource
        {
            Key = statsKey,
            ContainerKind = "double[]",
            Values = values,
            AbsTol = absTol,
            RelTol = relTol,
            Stats = probeStats,
        });
    }

    /// <summary>
    /// double[] and IList&lt;double&gt; are used as they are. Any other IEnumerable&lt;double&gt;
    /// is copied into an array once and counted as a slow read. Anything else, including null,
    /// returns null, with the type name or "null" as containerKind.
    /// </summary>
    private static IList<double> ToIndexedValues(object value, out string containerKind, out int slowEnumerableReads)
    {
        slowEnumerableReads = 0;

        if (value is double[] doubleArray)
        {
            containerKind = "double[]";
            return doubleArray;
        }

        if (value is IList<double> list)
        {
            containerKind = "IList<double>";
            return list;
        }

        if (value is IEnumerable<double> enumerable)
        {
            containerKind = "IEnumerable<double>";
            slowEnumerableReads = 1;
            return enumerable.ToArray();
        }

        containerKind = value?.GetType().Name ?? "null";
        return null;
    }

    /// <summary>
    /// Creates probe counters only when a stats dictionary is supplied. The entry is stored under
    /// key and replaces any earlier entry with that key.
    /// </summary>
    private static BoundaryProbeStats CreateBoundaryProbe(
        DecimationStats stats,
        string key,
        string containerKind)
    {
        if (stats?.BoundarySources == null)
            return null;

        var probeStats = new BoundaryProbeStats
        {
            Key = key,
            ContainerKind = containerKind,
        };
        stats.BoundarySources[key] = probeStats;
        return probeStats;
    }

    /// <summary>
    /// Returns one flag per raw point, true where some source's values differ between the original
    /// segments on either side. It returns null when there are no sources or at most two points,
    /// and DecimatePolyline reads null as "nothing protected". Endpoints are never flagged.
    /// Example: rawSegmentIndices [0,0,0,1,1] flags only point 3, between raw segments 2 and 3,
    /// when values[0] and values[1] differ.
    /// </summary>
    private static bool[] PrecomputeBoundaryFlags(
        int pointCount,
        int[] rawSegmentIndices,
        List<BoundaryValueSource> sources,
        DecimationStats stats)
    {
        if (pointCount <= 2 || sources == null || sources.Count == 0)
            return null;

        var protectRawPointBoundary = new bool[pointCount];
        for (int i = 1; i < pointCount - 1; i++)
        {
            var previousRawSegmentIndex = ResolveOriginalSegmentIndex(rawSegmentIndices, i - 1);
            var nextRawSegmentIndex = ResolveOriginalSegmentIndex(rawSegmentIndices, i);
            // A point inside one original segment has the same original index on both sides.
            // Per-segment values cannot change there, so it is never protected.
            if (previousRawSegmentIndex < 0 || nextRawSegmentIndex < 0 || previousRawSegmentIndex == nextRawSegmentIndex)
                continue;

            if (stats != null)
                stats.BoundaryChecks += 1;

            for (int sourceIndex = 0; sourceIndex < sources.Count; sourceIndex++)
            {
                var source = sources[sourceIndex];
                var probeStats = source.Stats;
                if (probeStats != null)
                {
                    probeStats.Checks += 1;
                    probeStats.PresentChecks += 1;
                }

                // An index outside a source's range counts as a read failure and moves on to the
                // next source without protecting the point.
                if (!TryGetIndexedValue(source.Values, previousRawSegmentIndex, out var previousValue) ||
                    !TryGetIndexedValue(source.Values, nextRawSegmentIndex, out var nextValue))
                {
                    if (probeStats != null)
                        probeStats.ReadFailures += 1;
                    continue;
                }

                if (!ValuesDiffer(previousValue, nextValue, source.AbsTol, source.RelTol))
                {
                    continue;
                }

                if (probeStats != null)
                    probeStats.Hits += 1;

                protectRawPointBoundary[i] = true;
                // The first differing source protects the point; later sources are not compared.
                break;
            }
        }

        return protectRawPointBoundary;
    }

    /// <summary>
    /// Maps a raw polyline segment index to its original segment. Without a mapping array, or past
    /// its end, the raw index is returned unchanged, so raw and original segments are treated one
    /// to one. Negative input gives -1.
    /// </summary>
    private static int ResolveOriginalSegmentIndex(int[] rawSegmentIndices, int rawSegmentIndex)
    {
        if (rawSegmentIndex < 0)
            return -1;

        if (rawSegmentIndices == null || rawSegmentIndex >= rawSegmentIndices.Length)
            return rawSegmentIndex;

        return rawSegmentIndices[rawSegmentIndex];
    }

    private static bool TryGetIndexedValue(IList<double> values, int index, out double result)
    {
        result = 0.0;
        if (values == null || index < 0 || index >= values.Count)
            return false;

        result = values[index];
        return true;
    }

    /// <summary>
    /// Uses a two-stage tolerance. Example: 1.0 and 1.00005 differ by 5e-5 ≤ 1e-4, so they count as
    /// equal. 10 and 10.002 differ by 0.002, which is 0.0002 relative and above 1e-4, so they
    /// differ. With the feedrate tolerances, 1000 and 1000.05 differ by 0.05 &gt; 1e-3 but only
    /// 5e-5 relative, so they count as equal.
    /// </summary>
    private static bool ValuesDiffer(double a, double b, double absTol, double relTol)
    {
        var difference = Math.Abs(a - b);
        if (difference <= absTol) return false;
        var scale = Math.Max(Math.Abs(a), Math.Abs(b));
        // When both values are tiny (scale ≤ absTol), the absolute difference has already exceeded
        // absTol, so they count as different without the relative test.
        return scale <= absTol || difference / scale > relTol;
    }

    /// <summary>
    /// Returns inclusive ranges of MaxChunkSegments each, with a shorter last range. Example: 10000
    /// segments give (0,4095), (4096,8191) and (8192,9999); zero segments give an empty list.
    /// </summary>
    private static List<(int start, int end)> BuildChunkRanges(int segmentCount)
    {
        var ranges = new List<(int, int)>();
        for (var start = 0; start < segmentCount; start += MaxChunkSegments)
        {
            var end = Math.Min(segmentCount - 1, start + MaxChunkSegments - 1);
            ranges.Add((start, end));
        }

        return ranges;
    }

    /// <summary>
    /// Builds a single indexed mesh for one chunk of consecutive segments, with
    /// one four-point cross-section prism per valid segment.
    /// </summary>
    private static ChunkBuildResult BuildChunk(
        int startSegment,
        int endSegment,
        Polyline poly,
        double[] lengths,
        Vector3d[] tangents,
        int[] originalToLocalSegment,
        double width,
        double height,
        int? extruderNumber,
        Color? materialColor,
        CancellationToken cancellationToken)
    {
        // Returns null when no segment in the range is valid or no faces were made, and the caller
        // drops that range.
        var chunkStopwatch = Stopwatch.GetTimestamp();
        var mesh = new Mesh();
        var haveRing = false;
        // The previous ring and its frame axes carry from one segment to the next. They start
        // fresh in every chunk, so each chunk's mesh gets its own start cap and end cap.
        Vector3d previousRingX = Vector3d.Unset;
        Vector3d previousRingY = Vector3d.Unset;
        Point3d[] previousRing = null;
        var firstLocalInChunk = -1;
        var lastLocalInChunk = -1;
        var validSegmentCount = 0;

        // When the start of a segment was trimmed, the previous segment's end
        // ring is connected to the current start ring with quads so the
        // extrusion stays contiguous.
        for (var s = startSegment; s <= endSegment; s++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Segments dropped as too short have no record and produce no geometry.
            var localIndex = originalToLocalSegment[s];
            if (localIndex < 0) continue;

            var segLen = lengths[s];
            if (segLen <= MinSegmentLength || !tangents[s].IsValid) continue;

            if (firstLocalInChunk < 0) firstLocalInChunk = localIndex;
            lastLocalInChunk = localIndex;
            validSegmentCount += 1;

            // Trim both ends at sharp corners, at most 45% of the segment each
            // and 90% together.
            var trimStart = s > startSegment
                ? ComputeCornerTrim(width, lengths[s - 1], lengths[s], tangents[s - 1], tangents[s])
                : 0.0;
            // trimEnd here and the next segment's trimStart come from identical ComputeCornerTrim
            // arguments, so both sides of a corner pull back by the same amount before the clamps.
            // Neighbours outside the range, and tangents marked Unset, give no trim.
            var trimEnd = s < endSegment
                ? ComputeCornerTrim(width, lengths[s], lengths[s + 1], tangents[s], tangents[s + 1])
                : 0.0;
            // Each trim is held to 45% of the segment and the pair to 90% of it, with both scaled
            // down together if needed. The trimmed prism therefore keeps at least 10% of its
            // length.
            trimStart = Math.Min(trimStart, segLen * 0.45);
            trimEnd = Math.Min(trimEnd, segLen * 0.45);
            if (trimStart + trimEnd > segLen * 0.9)
            {
                var scale = (segLen * 0.9) / (trimStart + trimEnd);
                trimStart *= scale;
                trimEnd *= scale;
            }

            var a = poly[s];
            var b = poly[s + 1];
            // The cut points move inward along the segment's unit tangent, so both stay on the
            // segment.
            var cutStart = a + tangents[s] * trimStart;
            var cutEnd = b - tangents[s] * trimEnd;

            // Receives the tangent, the previous ring's axes and a flag telling whether a previous
            // ring exists. The returned ringX and ringY orient both rings of this segment.
            ExtrusionPitchPolicy.CanonicalFrame(
                tangents[s],
                haveRing,
                previousRingX,
                previousRingY,
                out var ringX,
                out var ringY);

            var ringStart = CreateRing(cutStart, ringX, ringY, width, height);
            var ringEnd = CreateRing(cutEnd, ringX, ringY, width, height);

            // When the start was pulled back, the previous end ring and this start ring are joined
            // by four quads that fill the corner gap. When trimStart is zero, no band is added and
            // the new prism starts directly at the segment's start point.
            if (previousRing != null && trimStart > 1e-9)
            {
                AddRingBand(
                    mesh,
                    previousRing,
                    ringStart);
            }
            // Only the first prism in the chunk gets a start cap. End caps are left off because
            // the next band or the final AddCap closes the tube.
            AddPrism(mesh, ringStart, ringEnd, capStart: previousRing == null, capEnd: false);

            previousRing = ringEnd;
            previousRingX = ringX;
            previousRingY = ringY;
            haveRing = true;
        }

        // Closes the chunk's last prism at its end ring.
        if (previousRing != null)
        {
            AddCap(mesh, previousRing, reverse: false);
        }

        if (firstLocalInChunk < 0 || mesh.Vertices.Count == 0 || mesh.Faces.Count == 0)
        {
            return null;
        }

        // Ticks spent building vertices and faces, measured before FinishMesh runs.
        var topologyTicks = Stopwatch.GetTimestamp() - chunkStopwatch;
        var finishStats = FinishMesh(mesh);
        var totalChunkTicks = Stopwatch.GetTimestamp() - chunkStopwatch;
        var chunkBounds = mesh.GetBoundingBox(true);

        return new ChunkBuildResult
        {
            RangeStartSegment = startSegment,
            RangeEndSegment = endSegment,
            Chunk = new FdmPreviewChunk
            {
                CombinedMesh = mesh,
                StartSegmentIndex = firstLocalInChunk,
                EndSegmentIndex = lastLocalInChunk,
                ExtruderNumber = extruderNumber,
                FallbackMaterialColor = materialColor,
                MaterialColor = materialColor,
            },
            FinishStats = finishStats,
            Bounds = chunkBounds,
            TotalTicks = totalChunkTicks,
            TopologyTicks = topologyTicks,
            VertexCount = mesh.Vertices.Count,
            FaceCount = mesh.Faces.Count,
            ValidSegmentCount = validSegmentCount,
        };
    }

    // Resolves the profile width and height for the simulator's cross-section
    // geometry from the mode and its parameters.
    private static void ResolveProfileSize(
        int mode,
        Dictionary<string, object> parameters,
        double nozzleDiameter,
        out double width,
        out double height)
    {
        // A non-positive nozzle diameter falls back to 0.4.
        nozzleDiameter = nozzleDiameter > 0 ? nozzleDiameter : 0.4;
        switch (mode)
        {
            // Width is the square root of the E cross-section value over a fixed factor, sideArea
            // = π·0.0625 + 0.25 ≈ 0.446. Example: 0.1 gives a width of √0.224 ≈ 0.473 and a height
            // of ≈ 0.237.
            case (int)PlanType.Volume:
            {
                var volume = Math.Max(0.0, BuilderUtils.GetValue(parameters, "E cross-section", 0.0));
                var sideArea = Math.PI * 0.25 * 0.25 + 0.25;
                if (sideArea <= 1e-12)
                {
                    width = nozzleDiameter;
                }
                else
                {
                    width = Math.Sqrt(volume / sideArea);
                }
                height = 0.5 * width;
                break;
            }
            case (int)PlanType.Width:
            {
                // E Width is read with the nozzle diameter as the default value, and the height is
                // half the width.
                width = Math.Max(0.0, BuilderUtils.GetValue(parameters, "E Width", nozzleDiameter));
                height = 0.5 * width;
                break;
            }
            case (int)PlanType.Ratio:
            {
                // Height is half the nozzle diameter, but at least 0.1, and width is E Ratio
                // (default 1.5) times that height. Example: nozzle 0.4 gives height 0.2 and width
                // 0.3.
                height = Math.Max(0.1, 0.5 * nozzleDiameter);
                width = Math.Max(0.0, BuilderUtils.GetValue(parameters, "E Ratio", 1.5)) * height;
                break;
            }
            case (int)PlanType.Height:
            {
                // Both sizes come from parameters. The height default is half the resolved width.
                width = Math.Max(0.0, BuilderUtils.GetValue(parameters, "E Width", nozzleDiameter));
                height = Math.Max(0.0, BuilderUtils.GetValue(parameters, "E Height", 0.5 * width));
                break;
            }
            default:
                // Any other mode, PlanType.None included, gets zero size, which makes hasMesh
                // false in BuildToolpathPreview.
                width = 0;
                height = 0;
                break;
        }
    }

    // Returns the trim distance in millimetres on whichever side of the corner
    // we are shortening. Bends up to StraightTurnDegrees produce zero trim so
    // collinear runs stay contiguous; sharper turns trim half the width,
    // capped at 35% of each neighbouring segment length.
    private static double ComputeCornerTrim(double width, double previousLength, double nextLength, Vector3d previousTangent, Vector3d nextTangent)
    {
        // Example: width 0.4 and a 90° turn between segments of 2 and 0.5 give min(0.2, 0.7,
        // 0.175) = 0.175. A 5° turn gives 0.
        if (!previousTangent.IsValid || !nextTangent.IsValid) return 0;
        var dot = previousTangent * nextTangent;
        // Clamped so rounding just past ±1 cannot make Math.Acos return NaN.
        dot = Math.Max(-1.0, Math.Min(1.0, dot));
        var turnDegrees = Math.Acos(dot) * (180.0 / Math.PI);
        if (turnDegrees <= StraightTurnDegrees) return 0;
        var trim = 0.5 * width;
        var cap = Math.Max(0.0, Math.Min(trim, Math.Min(0.35 * previousLength, 0.35 * nextLength)));
        return cap;
    }

    /// <summary>Creates a four-point cross-section ring hanging below a path point.</summary>
    private static Point3d[] CreateRing(Point3d topPoint, Vector3d xAxis, Vector3d yAxis, double width, double height)
    {
        // Example with width 0.4 and height 0.2: the top sits at the path point, left and right
        // lie 0.2 to either side and 0.1 down along yAxis, and the bottom lies 0.2 down, forming a
        // diamond. AddRingBand and AddCap rely on the order top, left, bottom, right.
        var halfWidth = 0.5 * width;
        var halfHeight = 0.5 * height;
        return new[]
        {
            topPoint,                                           // top, on the path center
            topPoint - halfWidth * xAxis - halfHeight * yAxis,  // left
            topPoint - height * yAxis,                          // bottom center
            topPoint + halfWidth * xAxis - halfHeight * yAxis,  // right
        };
    }

    /// <summary>Adds a two-ring prism to the mesh; outward-facing normals.</summary>
    private static void AddPrism(Mesh mesh, Point3d[] startRing, Point3d[] endRing, bool capStart, bool capEnd)
    {
        // Does nothing for a null mesh or a null ring.
        if (mesh == null || startRing == null || endRing == null) return;

        AddRingBand(mesh, startRing, endRing);
        if (capStart) AddCap(mesh, startRing, reverse: true);
        if (capEnd) AddCap(mesh, endRing, reverse: false);
    }

    private static void AddRingBand(Mesh mesh, Point3d[] a, Point3d[] b)
    {
        // Appends eight fresh vertices, not shared with earlier bands. Face i joins a[i], a[i+1],
        // b[i+1] and b[i], and (i + 1) & 3 wraps index 3 back to 0, so four quads close the loop.
        var start = mesh.Vertices.Count;
        for (var i = 0; i < 4; i++) mesh.Vertices.Add(a[i]);
        for (var i = 0; i < 4; i++) mesh.Vertices.Add(b[i]);

        for (var i = 0; i < 4; i++)
        {
            var next = (i + 1) & 3;
            mesh.Faces.AddFace(start + i, start + next, start + 4 + next, start + 4 + i);
        }
    }

    private static void AddCap(Mesh mesh, Point3d[] ring, bool reverse)
    {
        // reverse flips the winding, so a start cap and an end cap face opposite ways along the
        // path.
        var start = mesh.Vertices.Count;
        for (var i = 0; i < 4; i++) mesh.Vertices.Add(ring[i]);
        if (reverse) mesh.Faces.AddFace(start + 3, start + 2, start + 1, start);
        else mesh.Faces.AddFace(start, start + 1, start + 2, start + 3);
    }

    private static MeshFinishStats FinishMesh(Mesh mesh)
    {
        // Compact runs before ComputeNormals, and each is timed with Stopwatch ticks. A null mesh
        // returns all-zero stats.
        var stats = new MeshFinishStats();
        if (mesh == null) return stats;
        var totalStart = Stopwatch.GetTimestamp();
        mesh.Compact();
        var compactEnd = Stopwatch.GetTimestamp();
        mesh.Normals.ComputeNormals();
        var normalsEnd = Stopwatch.GetTimestamp();
        stats.TotalTicks = normalsEnd - totalStart;
        stats.CompactTicks = compactEnd - totalStart;
        stats.NormalsTicks = normalsEnd - compactEnd;
        return stats;
    }

    private static void IncludeBounds(FdmPreviewPlaybackData playback, BoundingBox bounds)
    {
        // Invalid boxes are ignored, and the first valid box replaces an Unset one. Later boxes
        // are unioned into a copy that is then assigned back, because BoundingBox is a struct
        // returned by the property.
        if (playback == null || !bounds.IsValid) return;
        if (playback.Bounds.IsValid) { var union = playback.Bounds; union.Union(bounds); playback.Bounds = union; }
        else playback.Bounds = bounds;
    }

    private static void IncludeBounds(LocalToolpathPreview preview, BoundingBox bounds)
    {
        // Same union rule, applied to a toolpath's local bounds.
        if (preview == null || !bounds.IsValid) return;
        if (preview.Bounds.IsValid) { var union = preview.Bounds; union.Union(bounds); preview.Bounds = union; }
        else preview.Bounds = bounds;
    }

    private static void LogBuildBenchmark(
        int sourceCount,
        LocalToolpathPreview[] locals,
        FdmPreviewPlaybackData playback,
        long totalMs,
        long setupMs,
        long parallelMs,
        long assemblyMs,
        long estimatedSegments)
    {
        // Sees only the locals kept past assembly, which happens only when benchmark collection
        // was on at the start of Build.
        if (!GlobalDebugger.IsFlagEnabled("[simulator-preview]"))
            return;

        var built = locals?.Where(local => local != null).ToList() ?? new List<LocalToolpathPreview>();
        var meshToolpathCount = built.Count(local => local.HasMesh && local.ChunkCount > 0);
        var chunkCount = playback?.Chunks?.Count ?? 0;
        var segmentCount = playback?.Segments?.Count ?? 0;
        var vertexCount = built.Sum(local => local.VertexCount);
        var faceCount = built.Sum(local => local.FaceCount);
        var rawPoints = built.Sum(local => local.RawPointCount);
        var decimatedPoints = built.Sum(local => local.DecimatedPointCount);
        // Example: 10000 raw points decimated to 950 give a ratio of 0.0950. With no points the
        // ratio defaults to 1.0.
        var decimationRatio = rawPoints > 0 ? decimatedPoints / (double)rawPoints : 1.0;

        GlobalDebugger.LogUnlimited(
            "[simulator-preview] PreviewBuildBench " +
            $"totalMs={totalMs} setupMs={setupMs} parallelMs={parallelMs} assemblyMs={assemblyMs} " +
            $"sourceToolpaths={sourceCount} builtToolpaths={built.Count} meshToolpaths={meshToolpathCount} " +
            $"chunks={chunkCount} segments={segmentCount} estimatedInputSegments={estimatedSegments} " +
            $"rawPoints={rawPoints} decimatedPoints={decimatedPoints} decimationRatio={decimationRatio:F4} " +
            $"vertices={vertexCount} faces={faceCount} boundsValid={playback?.Bounds.IsValid ?? false}",
            false);

        if (built.Count == 0)
            return;

        GlobalDebugger.LogUnlimited(
            "[simulator-preview] PreviewBuildBench perToolpath " +
            $"totalMs({FormatStats(built.Select(local => local.TotalMs))}) " +
            $"metadataMs({FormatStats(built.Select(local => local.MetadataMs))}) " +
            $"polylineMs({FormatStats(built.Select(local => local.PolylineMs))}) " +
            $"decimationMs({FormatStats(built.Select(local => local.DecimationMs))}) " +
            $"segmentPrepMs({FormatStats(built.Select(local => local.SegmentPrepMs))}) " +
            $"meshLoopMs({FormatStats(built.Select(local => local.MeshLoopMs))}) " +
            $"finishMs({FormatStats(built.Select(local => local.FinishMs))})",
            false);

        var boundaryKeeps = built.Sum(local => local.DecimationBoundaryKeeps);
        var lengthKeeps = built.Sum(local => local.DecimationLengthKeeps);
        var angleKeeps = built.Sum(local => local.DecimationAngleKeeps);
        var degenerateKeeps = built.Sum(local => local.DecimationDegenerateKeeps);
        var minDistanceSkips = built.Sum(local => local.DecimationMinDistanceSkips);
        var collinearSkips = built.Sum(local => local.DecimationCollinearSkips);

        GlobalDebugger.LogUnlimited(
            "[simulator-preview] PreviewBuildBench decimationBreakdown " +
            $"rawPoints={rawPoints} decimatedPoints={decimatedPoints} ratio={decimationRatio:F4} " +
            $"boundaryKeeps={boundaryKeeps} lengthKeeps={lengthKeeps} angleKeeps={angleKeeps} " +
            $"degenerateKeeps={degenerateKeeps} minDistanceSkips={minDistanceSkips} collinearSkips={collinearSkips} " +
            $"maxMergedLength({FormatStats(built.Where(local => local.DecimationMaxMergedLength > 0).Select(local => local.DecimationMaxMergedLength))}) " +
            $"minKeepDistance({FormatStats(built.Where(local => local.DecimationMinKeepDistance > 0).Select(local => local.DecimationMinKeepDistance))})",
            false);

        var boundaryMs = TicksToMilliseconds(built.Sum(local => local.DecimationBoundaryTicks));
        var distanceMs = TicksToMilliseconds(built.Sum(local => local.DecimationDistanceTicks));
        var angleMs = TicksToMilliseconds(built.Sum(local => local.DecimationAngleTicks));
        var outputMs = TicksToMilliseconds(built.Sum(local => local.DecimationOutputTicks));
        var instrumentedMs = boundaryMs + distanceMs + angleMs + outputMs;
        // The per-phase timers run only with detailed logging. Comparing the measured sum with the
        // wall time shows how much of decimation they cover.
        var decimationWallMs = built.Sum(local => local.DecimationMs);

        GlobalDebugger.LogUnlimited(
            "[simulator-preview] PreviewBuildBench decimationPhaseBreakdown " +
            $"wallMs={decimationWallMs:F1} measuredMs={instrumentedMs:F1} boundaryMs={boundaryMs:F1} distanceMs={distanceMs:F1} angleMs={angleMs:F1} " +
            $"outputMs={outputMs:F1} boundaryChecks={built.Sum(local => local.DecimationBoundaryChecks)}",
            false);

        // Merges probe counters across toolpaths by key, case-insensitively. Distinct container
        // kinds are joined with "|", sources that were never checked are dropped, and at most 12
        // are kept, those with the most hits first.
        var decimationBoundarySourceSummary = built
            .SelectMany(local => local.DecimationBoundarySources ?? new List<BoundaryProbeStats>())
            .GroupBy(source => source.Key ?? "<null>", StringComparer.InvariantCultureIgnoreCase)
            .Select(group =>
            {
                var items = group.ToList();
                return new BoundaryProbeStats
                {
                    Key = group.Key,
                    ContainerKind = string.Join("|", items
                        .Select(item => item.ContainerKind)
                        .Where(kind => !string.IsNullOrWhiteSpace(kind))
                        .Distinct()
                        .OrderBy(kind => kind)),
                    Checks = items.Sum(item => item.Checks),
                    PresentChecks = items.Sum(item => item.PresentChecks),
                    Hits = items.Sum(item => item.Hits),
                    ReadFailures = items.Sum(item => item.ReadFailures),
                    SlowEnumerableReads = items.Sum(item => item.SlowEnumerableReads),
                };
            })
            .Where(source => source.Checks > 0)
            .OrderByDescending(source => source.Hits)
            .ThenByDescending(source => source.PresentChecks)
            .Take(12)
            .ToList();

        if (decimationBoundarySourceSummary.Count > 0)
        {
            var details = string.Join(
                "; ",
                decimationBoundarySourceSummary.Select(source =>
                    $"{source.Key}[kind={source.ContainerKind},checks={source.Checks},present={source.PresentChecks},hits={source.Hits},readFail={source.ReadFailures},slowEnumReads={source.SlowEnumerableReads}]"));
            GlobalDebugger.LogUnlimited(
                "[simulator-preview] PreviewBuildBench decimationBoundarySources " + details,
                false);
        }

        var finishTicks = built.Sum(local => local.FinishTicks);
        var compactTicks = built.Sum(local => local.CompactTicks);
        var normalsTicks = built.Sum(local => local.NormalsTicks);
        var meshLoopWallMs = built.Sum(local => local.MeshLoopMs);
        var finishMs = TicksToMilliseconds(finishTicks);
        var compactMs = TicksToMilliseconds(compactTicks);
        var normalsMs = TicksToMilliseconds(normalsTicks);
        // Finish time is summed over parallel chunks, so subtracting it from the wall time can go
        // negative; Math.Max clamps the result at 0.
        var topologyOnlyMeshLoopMs = Math.Max(0.0, meshLoopWallMs - finishMs);

        GlobalDebugger.LogUnlimited(
            "[simulator-preview] PreviewBuildBench finishBreakdown " +
            $"chunkMeshes={chunkCount} finishMs={finishMs:F1} compactMs={compactMs:F1} normalsMs={normalsMs:F1} " +
            $"meshLoopTopologyOnlyMs={topologyOnlyMeshLoopMs:F1}",
            false);

        var chunkStats = built
            .Where(local => local.ChunkStats != null)
            .SelectMany(local => local.ChunkStats)
            .Where(chunk => chunk?.Chunk?.CombinedMesh != null)
            .ToList();
        if (chunkStats.Count > 0)
        {
            var chunkTotalCpuMs = chunkStats.Sum(chunk => TicksToMilliseconds(chunk.TotalTicks));
            var chunkTopologyCpuMs = chunkStats.Sum(chunk => TicksToMilliseconds(chunk.TopologyTicks));
            var chunkFinishCpuMs = chunkStats.Sum(chunk => TicksToMilliseconds(chunk.FinishStats.TotalTicks));
            // Summed chunk time divided by the wall time of the whole parallel stage. A value
            // above 1 means chunks overlapped in time.
            var parallelCpuToWall = parallelMs > 0
                ? chunkTotalCpuMs / parallelMs
                : 0.0;
            var chunkCpuToMeshLoopWall = meshLoopWallMs > 0
                ? chunkTotalCpuMs / meshLoopWallMs
                : 0.0;

            GlobalDebugger.LogUnlimited(
                "[simulator-preview] PreviewBuildBench chunkBreakdown " +
                $"chunks={chunkStats.Count} parallelCpuToWall={parallelCpuToWall:F2} chunkCpuToMeshLoopWall={chunkCpuToMeshLoopWall:F2} " +
                $"totalMs({FormatStats(chunkStats.Select(chunk => TicksToMilliseconds(chunk.TotalTicks)))}) totalCpuMs={chunkTotalCpuMs:F1} " +
                $"topologyMs({FormatStats(chunkStats.Select(chunk => TicksToMilliseconds(chunk.TopologyTicks)))}) topologyCpuMs={chunkTopologyCpuMs:F1} " +
                $"finishMs({FormatStats(chunkStats.Select(chunk => TicksToMilliseconds(chunk.FinishStats.TotalTicks)))}) finishCpuMs={chunkFinishCpuMs:F1} " +
                $"compactMs({FormatStats(chunkStats.Select(chunk => TicksToMilliseconds(chunk.FinishStats.CompactTicks)))}) " +
                $"normalsMs({FormatStats(chunkStats.Select(chunk => TicksToMilliseconds(chunk.FinishStats.NormalsTicks)))}) " +
                $"vertices({FormatStats(chunkStats.Select(chunk => (double)chunk.VertexCount))}) " +
                $"faces({FormatStats(chunkStats.Select(chunk => (double)chunk.FaceCount))}) " +
                $"validSegments({FormatStats(chunkStats.Select(chunk => (double)chunk.ValidSegmentCount))})",
                false);
        }

        // Picks the toolpath with the largest TotalMs for a detailed one-line breakdown.
        var slowest = built.OrderByDescending(local => local.TotalMs).FirstOrDefault();
        if (slowest != null)
        {
            GlobalDebugger.LogUnlimited(
                "[simulator-preview] PreviewBuildBench slowestToolpath " +
                $"index={slowest.SourceIndex} totalMs={slowest.TotalMs} " +
                $"metadataMs={slowest.MetadataMs} polylineMs={slowest.PolylineMs} decimationMs={slowest.DecimationMs} " +
                $"segmentPrepMs={slowest.SegmentPrepMs} meshLoopMs={slowest.MeshLoopMs} finishMs={slowest.FinishMs} " +
                $"rawPoints={slowest.RawPointCount} decimatedPoints={slowest.DecimatedPointCount} " +
                $"segments={slowest.SegmentCount} chunks={slowest.ChunkCount} vertices={slowest.VertexCount} faces={slowest.FaceCount} " +
                $"hasMesh={slowest.HasMesh}",
                false);
        }
    }

    private static string FormatStats(IEnumerable<long> values)
    {
        // The p95 index is ceil(0.95·n) − 1, capped at the last element. Example: n = 10 gives
        // index 9, the maximum; n = 100 gives 94; n = 1 gives 0.
        var ordered = values.OrderBy(value => value).ToList();
        if (ordered.Count == 0) return "avg=0 p95=0 max=0";
        var average = ordered.Average();
        var p95 = ordered[Math.Min(ordered.Count - 1, (int)Math.Ceiling(ordered.Count * 0.95) - 1)];
        var max = ordered[ordered.Count - 1];
        return $"avg={average:F1} p95={p95} max={max}";
    }

    private static string FormatStats(IEnumerable<double> values)
    {
        // NaN and infinite values are removed before sorting, so they do not distort the average
        // or percentiles.
        var ordered = values.Where(value => !double.IsNaN(value) && !double.IsInfinity(value)).OrderBy(value => value).ToList();
        if (ordered.Count == 0) return "avg=0.0 p95=0.0 max=0.0";
        var average = ordered.Average();
        var p95 = ordered[Math.Min(ordered.Count - 1, (int)Math.Ceiling(ordered.Count * 0.95) - 1)];
        var max = ordered[ordered.Count - 1];
        return $"avg={average:F1} p95={p95:F1} max={max:F1}";
    }

    private static double TicksToMilliseconds(long ticks)
    {
        // Converts Stopwatch ticks, not DateTime ticks; Stopwatch.Frequency is ticks per second.
        return ticks * 1000.0 / Stopwatch.Frequency;
    }

    private static void TrimClosedDuplicateEnd(Polyline poly)
    {
        // Acts only on polylines of three or more points whose end lies within MinSegmentLength of
        // the start. Example: a final edge of 1.0 gives retain 0.01 and fraction 0.99, leaving a
        // 0.01 gap to the start. A final edge of 0.004 gives retain 0.002 and fraction 0.5.
        if (poly == null || poly.Count < 3) return;
        var lastIndex = poly.Count - 1;
        var previousIndex = lastIndex - 1;
        if (poly[0].DistanceTo(poly[lastIndex]) > MinSegmentLength) return;

        var fullLength = poly[previousIndex].DistanceTo(poly[lastIndex]);
        // A zero-length last edge has no direction to move along, so it is left alone.
        if (fullLength <= 1e-12) return;

        var retain = Math.Min(0.01, 0.5 * fullLength);
        var fraction = (fullLength - retain) / fullLength;
        // Replace (not Insert) the tiny terminal vertex so Polyline.Count stays
        // unchanged; the mesh build reads Count once into a local.
        poly[lastIndex] = poly[previousIndex] + fraction * (poly[lastIndex] - poly[previousIndex]);
    }

    /// <summary>
    /// Resolves the extruder profile for a localized move, inheriting machine
    /// defaults unless the move supplies its own extruder selection.
    /// </summary>
    private static FdmExtruderData ResolveExtruder(
        Dictionary<string, object> parameters,
        FdmSettingsData settings)
    {
        // A null extruder list is replaced by a single FdmExtruderData(0), and an empty list falls
        // back to a new one. The requested number defaults to the fallback's own number. Example:
        // with extruders 0 and 1 configured, a request for 3 returns extruder 0.
        var extruders = settings?.Extruders;
        if (extruders == null)
        {
            extruders = new List<FdmExtruderData>
            {
                new FdmExtruderData(0)
            };
        }

        var fallback = extruders.Count > 0
            ? extruders[0]
            : new FdmExtruderData(0);

        var requested = BuilderUtils.GetValue(
            parameters,
            "Extruder",
            fallback.ExtruderNumber);
        return extruders.FirstOrDefault(e => e != null && e.ExtruderNumber == requested) ?? fallback;
    }

    /// <summary>
    /// Converts the move color parameter to Drawing.Color while preserving null
    /// when no per-move color override is present.
    /// </summary>
    private static Color? ResolveMaterialColor(Dictionary<string, object> parameters)
    {
        if (parameters == null || !parameters.TryGetValue("Print Material Color", out var value) || value == null)
            return null;
        // Accepts a Color, an int ARGB, a long within int range, or a string that int.TryParse
        // accepts. Anything else yields null, and the caller then uses the extruder's color.
        if (value is Color color) return color;
        if (value is int argb) return Color.FromArgb(argb);
        if (value is long largb && largb >= int.MinValue && largb <= int.MaxValue)
            return Color.FromArgb((int)largb);
        if (value is string text && int.TryParse(text, out var parsed))
            return Color.FromArgb(parsed);
        return null;
    }

    /// <summary>
    /// Per-toolpath result of BuildToolpathPreview: segments with local times and local chunk
    /// indexes, chunk meshes, and counters for the benchmark log. Assembly reads only Segments,
    /// Chunks and Bounds.
    /// </summary>
    private sealed class LocalToolpathPreview
    {
        public List<FdmPreviewSegment> Segments { get; } = new List<FdmPreviewSegment>();
        public List<FdmPreviewChunk> Chunks { get; set; }
        public List<ChunkBuildResult> ChunkStats { get; set; }
        public int? ExtruderNumber { get; set; }
        public Color? MaterialColor { get; set; }
        /// <summary>
        /// Starts as Unset, so the first IncludeBounds call replaces it instead of unioning.
        /// </summary>
        public BoundingBox Bounds { get; set; } = BoundingBox.Unset;
        public bool HasMesh { get; set; }
        public int RawPointCount { get; set; }
        public int DecimatedPointCount { get; set; }
        public int SegmentCount { get; set; }
        public long TotalMs { get; set; }
        public long MetadataMs { get; set; }
        public long PolylineMs { get; set; }
        public long DecimationMs { get; set; }
        public long SegmentPrepMs { get; set; }
        public long MeshLoopMs { get; set; }
        public long FinishMs { get; set; }
        public long FinishTicks { get; set; }
        public long CompactTicks { get; set; }
        public long NormalsTicks { get; set; }
        public int DecimationBoundaryKeeps { get; set; }
        public int DecimationLengthKeeps { get; set; }
        public int DecimationAngleKeeps { get; set; }
        public int DecimationDegenerateKeeps { get; set; }
        public int DecimationMinDistanceSkips { get; set; }
        public int DecimationCollinearSkips { get; set; }
        public double DecimationMaxMergedLength { get; set; }
        public double DecimationMinKeepDistance { get; set; }
        public long DecimationBoundaryTicks { get; set; }
        public long DecimationDistanceTicks { get; set; }
        public long DecimationAngleTicks { get; set; }
        public long DecimationOutputTicks { get; set; }
        public int DecimationBoundaryChecks { get; set; }
        public List<BoundaryProbeStats> DecimationBoundarySources { get; set; }
        public int ChunkCount => Chunks?.Count ?? 0;
        /// <summary>
        /// Recomputed on every read by summing over the chunk meshes.
        /// </summary>
        public long VertexCount => Chunks?.Sum(c => c.CombinedMesh?.Vertices.Count ?? 0) ?? 0;
        public long FaceCount => Chunks?.Sum(c => c.CombinedMesh?.Faces.Count ?? 0) ?? 0;
        public int SourceIndex { get; set; } = -1;
    }

    /// <summary>
    /// Counters filled by DecimatePolyline. The tick fields and BoundaryChecks only grow while
    /// detailed logging is on.
    /// </summary>
    private sealed class DecimationStats
    {
        public int InputPoints;
        public int OutputPoints;
        public int BoundaryKeeps;
        public int LengthKeeps;
        public int AngleKeeps;
        public int DegenerateKeeps;
        public int MinDistanceSkips;
        public int CollinearSkips;
        public double MaxMergedLength;
        public double MinKeepDistance;
        public long BoundaryTicks;
        public long DistanceTicks;
        public long AngleTicks;
        public long OutputTicks;
        public int BoundaryChecks;
        public Dictionary<string, BoundaryProbeStats> BoundarySources;
    }

    /// <summary>
    /// Per-source counters. Checks and PresentChecks both count each comparison attempt, Hits
    /// counts points this source protected, and ReadFailures counts indexes outside its value list.
    /// </summary>
    private sealed class BoundaryProbeStats
    {
        public string Key;
        public string ContainerKind;
        public int Checks;
        public int PresentChecks;
        public int Hits;
        public int ReadFailures;
        public int SlowEnumerableReads;
    }

    /// <summary>
    /// One compiled source of per-segment values with its tolerances. Stats is null when detailed
    /// logging is off.
    /// </summary>
    private sealed class BoundaryValueSource
    {
        public string Key;
        public string ContainerKind;
        public IList<double> Values;
        public double AbsTol;
        public double RelTol;
        public BoundaryProbeStats Stats;
    }

    /// <summary>
    /// RangeStartSegment and RangeEndSegment are decimated positions, used to restore order. The
    /// chunk's own Start and End indexes are local record indexes.
    /// </summary>
    private sealed class ChunkBuildResult
    {
        public int RangeStartSegment;
        public int RangeEndSegment;
        public FdmPreviewChunk Chunk;
        public MeshFinishStats FinishStats;
        public long TotalTicks;
        public long TopologyTicks;
        public int VertexCount;
        public int FaceCount;
        public int ValidSegmentCount;
        public BoundingBox Bounds = BoundingBox.Unset;
    }

    /// <summary>
    /// Tick durations from FinishMesh: the total, plus the Compact and ComputeNormals parts.
    /// </summary>
    private struct MeshFinishStats
    {
        public long TotalTicks;
        public long CompactTicks;
        public long NormalsTicks;
    }
}
