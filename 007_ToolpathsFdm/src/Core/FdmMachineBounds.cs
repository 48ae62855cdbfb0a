/*
 * Copies a toolpath list, optionally shifts it in XY so that the centre of its bounding box sits
 * on the centre of the machine build volume, and then checks the final bounds against that volume.
 * Prepare drives the whole sequence: GetBounds measures the input, TryGetCenteringTransform
 * decides whether a move is needed, translated copies replace the moved toolpaths, the bounds are
 * measured again, and Validate fills in per-axis overflow flags and error text. Every step writes
 * into one shared FdmMachineBoundsResult, which Prepare returns. BoundsTolerance serves as both
 * the minimum move worth making and the slack allowed at the volume edges.
 */
using System.Collections.Generic;
using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Core.Goo;

namespace Toolpaths.Fdm.Core
{
    /// <summary>
    /// Result of Prepare, holding the list to use downstream, its bounds, the overflow flags and
    /// any messages.
    /// </summary>
    internal sealed class FdmMachineBoundsResult
    {
        /// <summary>
        /// Get-only and initialised here, so callers can read it without a null check; Validate
        /// adds at most two messages.
        /// </summary>
        public List<string> Errors { get; } = new List<string>();
        public List<ToolpathGoo> Toolpaths { get; set; }
        public BoundingBox Bounds { get; set; }
        /// <summary>
        /// The six flags stay false when Validate exits early because the bounds or the build
        /// volume are invalid.
        /// </summary>
        public bool ExceedMinX { get; set; }
        public bool ExceedMaxX { get; set; }
        public bool ExceedMinY { get; set; }
        public bool ExceedMaxY { get; set; }
        public bool ExceedMinZ { get; set; }
        public bool ExceedMaxZ { get; set; }
    }

    internal static class FdmMachineBounds
    {
        /// <summary>
        /// Used squared as the smallest translation worth applying, and as slack so that bounds
        /// touching a volume face are not reported.
        /// </summary>
        private const double BoundsTolerance = 1e-6;

        public static FdmMachineBoundsResult Prepare(
            IReadOnlyList<ToolpathGoo> source,
            FdmMachineData machine)
        {
            // A null source gives an empty list; otherwise a new list holds the same items, so the
            // caller's list object itself is not changed.
            var result = new FdmMachineBoundsResult
            {
                Toolpaths = source != null
                    ? new List<ToolpathGoo>(source)
                    : new List<ToolpathGoo>()
            };

            result.Bounds = GetBounds(result.Toolpaths);
            if (TryGetCenteringTransform(machine, result.Bounds, out var transform))
            {
                var translated = new List<ToolpathGoo>(result.Toolpaths.Count);
                foreach (var source_tp in result.Toolpaths)
                {
                    // Null entries and entries without geometry keep their place and are passed
                    // through untranslated.
                    if (source_tp?.Value?.PathGeometry == null)
                    {
                        translated.Add(source_tp);
                        continue;
                    }

                    var tp = new ToolpathGoo(source_tp);
                    tp.Value.PathGeometry.Transform(transform);
                    // The path geometry has just moved, so any cached polyline built from the old
                    // geometry has to be dropped.
                    tp.Value.InvalidateCachedPolyline();
                    translated.Add(tp);
                }

                result.Toolpaths = translated;
                // Bounds are measured again so that Validate checks the moved position; only X and
                // Y change, because the translation has no Z component.
                result.Bounds = GetBounds(result.Toolpaths);
            }

            // Runs whether or not centering took place.
            Validate(result, machine);
            return result;
        }

        /// <summary>
        /// Returns false with an identity transform when the machine is null, centering is off, or
        /// either box is invalid. Example: toolpath centre (10,20,5) and volume centre
        /// (110,110,100) give a translation of (100,90,0).
        /// </summary>
        public static bool TryGetCenteringTransform(
            FdmMachineData machine,
            BoundingBox toolpathsBounds,
            out Transform transform)
        {
            transform = Transform.Identity;

            if (machine == null
                || !machine.CenterPrintXY
                || !machine.BuildVolume.IsValid
                || !toolpathsBounds.IsValid)
            {
                return false;
            }

            var toolpathsCenter = toolpathsBounds.Center;
            var volumeCenter = machine.BuildVolume.Center;
            var translation = new Vector3d(
                volumeCenter.X - toolpathsCenter.X,
                volumeCenter.Y - toolpathsCenter.Y,
                0.0);

            // Comparing squared lengths avoids a square root; a shift within 1e-6 counts as
            // already centred and returns false.
            if (translation.SquareLength <= BoundsTolerance * BoundsTolerance)
            {
                return false;
            }

            transform = Transform.Translation(translation);
            return true;
        }

        private static BoundingBox GetBounds(IEnumerable<ToolpathGoo> toolpaths)
        {
            // BoundingBox.Empty is invalid, so an empty list or a list of only invalid curves
            // gives invalid bounds, which turns off both centering and validation.
            var bounds = BoundingBox.Empty;
            if (toolpaths == null) return bounds;

            foreach (var toolpath in toolpaths)
            {
                var curve = toolpath?.Value?.PathGeometry;
                if (curve == null || !curve.IsValid) continue;
                bounds.Union(curve.GetBoundingBox(true));
            }

            return bounds;
        }

        private static void Validate(
            FdmMachineBoundsResult result,
            FdmMachineData machine)
        {
            if (result == null
                || machine == null
                || !result.Bounds.IsValid
                || !machine.BuildVolume.IsValid)
            {
                return;
            }

            var tpBounds = result.Bounds;
            var volume = machine.BuildVolume;

            // Example: with a volume maximum X of 200, a toolpath maximum of 200.0000005 is not
            // flagged, but 200.01 is.
            result.ExceedMinX = tpBounds.Min.X < volume.Min.X - BoundsTolerance;
            result.ExceedMaxX = tpBounds.Max.X > volume.Max.X + BoundsTolerance;
            result.ExceedMinY = tpBounds.Min.Y < volume.Min.Y - BoundsTolerance;
            result.ExceedMaxY = tpBounds.Max.Y > volume.Max.Y + BoundsTolerance;
            result.ExceedMinZ = tpBounds.Min.Z < volume.Min.Z - BoundsTolerance;
            result.ExceedMaxZ = tpBounds.Max.Z > volume.Max.Z + BoundsTolerance;

            // All four XY flags produce a single message and both Z flags produce another, with
            // values printed to two decimals.
            if (result.ExceedMinX || result.ExceedMaxX
                || result.ExceedMinY || result.ExceedMaxY)
            {
                result.Errors.Add(
                    "Toolpaths exceed machine bounds in XY. " +
                    $"Bounds XY: min=({tpBounds.Min.X:F2},{tpBounds.Min.Y:F2}) " +
                    $"max=({tpBounds.Max.X:F2},{tpBounds.Max.Y:F2}) " +
                    $"machine min=({volume.Min.X:F2},{volume.Min.Y:F2}) " +
                    $"max=({volume.Max.X:F2},{volume.Max.Y:F2}).");
            }

            if (result.ExceedMinZ || result.ExceedMaxZ)
            {
                result.Errors.Add(
                    "Toolpaths exceed machine bounds in Z. " +
                    $"Bounds Z: min={tpBounds.Min.Z:F2} max={tpBounds.Max.Z:F2} " +
                    $"machine min={volume.Min.Z:F2} max={volume.Max.Z:F2}.");
            }
        }
    }
}
