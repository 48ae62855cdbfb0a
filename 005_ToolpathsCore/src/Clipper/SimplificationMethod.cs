/*
 * Chooses PolylineSimplifier's algorithm; the Simplify member is handled by ClipperOps.Simplify.
 */
namespace Toolpaths.Core.Clipper
{
    public enum SimplificationMethod
    {
        RamerDouglasPeucker,
        ArcDecimate,
        ArcResample,
        Simplify
    }
}
