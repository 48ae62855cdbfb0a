/*
 * Path elements refer to samples by index into a shared SampleBuffer rather than holding copies,
 * and each accessor skips or rejects indices outside the buffer. The two concrete kinds differ
 * only in the MeshPartKind they report, and corners also record neighbouring segment indices.
 */
using System.Collections.Generic;
using Rhino.Geometry;

namespace Toolpaths.Core
{
    /// <summary>
    /// Base path element for mesh building. Derived classes define shape/structure.
    /// </summary>
    public abstract class PathElement
    {
        public List<int> SampleIndices { get; set; } = new();
        /// <summary>
        /// Defaults to -1, as do the corner neighbour indices.
        /// </summary>
        public int OriginalSegmentIndex { get; set; } = -1;

        public IEnumerable<Sample> GetSamples(SampleBuffer sampleBuffer)
        {
            foreach (int idx in SampleIndices)
            {
                // Out-of-range indices are skipped silently, so the sequence can be shorter than
                // SampleIndices.
                if (idx >= 0 && idx < sampleBuffer.Count)
                {
                    yield return sampleBuffer.Get(idx);
                }
            }
        }

        public Vector3d StartTangent(SampleBuffer sampleBuffer)
        {
            if (SampleIndices.Count > 0)
            {
                int idx = SampleIndices[0];
                if (idx >= 0 && idx < sampleBuffer.Count)
                    return sampleBuffer.Tangents[idx];
            }
            // Vector3d.Unset is returned when there are no indices or the first index is out of
            // range.
            return Vector3d.Unset;
        }

        public Vector3d EndTangent(SampleBuffer sampleBuffer)
        {
            if (SampleIndices.Count > 0)
            {
                // ^1 takes the last index, so an element with one sample has equal start and end
                // tangents.
                int idx = SampleIndices[^1];
                if (idx >= 0 && idx < sampleBuffer.Count)
                    return sampleBuffer.Tangents[idx];
            }
            return Vector3d.Unset;
        }

        public abstract MeshPartKind Kind { get; }
    }

    public class RegularSegmentElement : PathElement
    {
        public override MeshPartKind Kind => MeshPartKind.Segment;
    }

    public class CornerElement : PathElement
    {
        public int PrevSegmentIndex { get; set; } = -1;
        public int NextSegmentIndex { get; set; } = -1;
        public override MeshPartKind Kind => MeshPartKind.Corner;
    }
}
