/*
 * Enumerates three worker modes; Auto, valued zero, is the enum's default.
 */
namespace Toolpaths.Fdm.Components
{
    internal enum FdmProcessorWorkerKind
    {
        Auto = 0,
        LightweightPreview = 1,
        FullSimulation = 2
    }
}
