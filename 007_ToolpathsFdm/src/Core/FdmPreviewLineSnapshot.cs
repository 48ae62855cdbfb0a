/*
 * Immutable preview data made of line batches, each with an optional colour, plus overall bounds
 * and a total line count worked out once in the constructor. Null arrays are replaced with shared
 * empty arrays, so consumers never receive a null list.
 */
using System.Collections.Generic;
using System.Drawing;
using Rhino.Geometry;

namespace Toolpaths.Fdm.Core
{
    public sealed class FdmPreviewLineSnapshot
    {
        private static readonly FdmPreviewLineBatch[] EmptyBatches = System.Array.Empty<FdmPreviewLineBatch>();

        /// <summary>
        /// Shared instance with no batches and unset bounds.
        /// </summary>
        public static FdmPreviewLineSnapshot Empty { get; } =
            new FdmPreviewLineSnapshot(EmptyBatches, BoundingBox.Unset);

        public FdmPreviewLineSnapshot(FdmPreviewLineBatch[] batches, BoundingBox bounds)
        {
            Batches = batches ?? EmptyBatches;
            Bounds = bounds;

            var total = 0;
            for (var i = 0; i < Batches.Count; i++)
            {
                // Null batches inside the array count as zero lines.
                total += Batches[i]?.LineCount ?? 0;
            }

            LineCount = total;
        }

        public IReadOnlyList<FdmPreviewLineBatch> Batches { get; }
        public BoundingBox Bounds { get; }
        public int LineCount { get; }
    }

    public sealed class FdmPreviewLineBatch
    {
        private static readonly Line[] EmptyLines = System.Array.Empty<Line>();

        public FdmPreviewLineBatch(
            Line[] lines,
            System.Drawing.Color? color = null)
        {
            // The array is stored as given rather than copied.
            Lines = lines ?? EmptyLines;
            Color = color;
        }

        public IReadOnlyList<Line> Lines { get; }
        public System.Drawing.Color? Color { get; }
        public int LineCount => Lines.Count;
    }
}
