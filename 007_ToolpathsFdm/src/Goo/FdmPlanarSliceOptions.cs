/*
 * Tunable numbers for the planar slicing algorithm, each with a default value, and a way to copy
 * them so that one consumer's edits do not leak into another's.
 */
namespace Toolpaths.Fdm.Goo
{
    /// <summary>
    /// Runtime options consumed by the FDM planar slice algorithm.
    /// </summary>
    public sealed class FdmPlanarSliceOptions
    {
        public double MaxSegmentLength { get; set; } = 0.3;
        public double MinLayerHeightClamp { get; set; } = 0.01;
        public double JoinTolerance { get; set; } = 0.001;
        public double SimplifyTolerance { get; set; } = 0.0;

        /// <summary>
        /// Every property is a value type, so copying them one by one gives a fully independent
        /// instance.
        /// </summary>
        public FdmPlanarSliceOptions Duplicate()
        {
            return new FdmPlanarSliceOptions
            {
                MaxSegmentLength = MaxSegmentLength,
                MinLayerHeightClamp = MinLayerHeightClamp,
                JoinTolerance = JoinTolerance,
                SimplifyTolerance = SimplifyTolerance
            };
        }
    }
}
