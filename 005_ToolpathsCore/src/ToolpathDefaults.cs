/*
 * Compile-time constants that set defaults for shared, FDM and CNC toolpath settings, plus the
 * absolute or relative coordinate mode used for extrusion. Because these are const, their values
 * are copied into the code that uses them, so changing one requires rebuilding that code too.
 */
namespace Toolpaths.Core
{
    public static class ToolpathDefaults
    {
        public const double ZSafeHeight = 20.0;

        public const string BedMesh = "";
        public const int BedMeshSubdivisions = 3;

        public const double FdmFeedrate = 100.0;
        public const double FdmRapidSpeed = 200.0;
        public const double FdmZAxisSpeed = 6.0;
        public const double FdmSegmentLength = 0.3;
        public const double FdmZHop = 0.0;
        public const double FdmRetractionSpeed = 30.0;
        public const double FdmRetractionExtraRestart = 0.0;
        public const EPosMode FdmExtrusionCoordinateMode = EPosMode.Absolute;

        public const double CncFeedrate = 6000.0;
        public const double CncRapidSpeed = 12000.0;
        public const double CncSegmentLength = 0.1;
        public const double CncToolDiameter = 4.0;

        public const int MinPointsPerTile = 3;

    }

    /// <summary>
    /// Absolute is explicitly 0, so default(EPosMode) is Absolute.
    /// </summary>
    public enum EPosMode
    {
        Absolute = 0,
        Relative = 1
    }
}
