/*
 * Options for vase pitch (per layer, angle-based or global constant) and for sampling (by angle or
 * by global length).
 */
namespace Toolpaths.Core.Slicing
{
    public enum FdmVasePitchMode
    {
        ConstantPerLayer,
        AngleBased,
        GlobalConstant
    }

    public enum FdmVaseSamplingMode
    {
        Angle,
        LengthGlobal
    }
}
