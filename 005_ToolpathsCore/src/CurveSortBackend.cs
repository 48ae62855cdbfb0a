/*
 * Selects between two curve-ordering backends; the default value is AdvancedTsp.
 */
namespace Toolpaths.Core
{
    public enum CurveSortBackend
    {
        AdvancedTsp,
        LegacyNearest2Opt,
    }
}
