/*
 * Chooses between CNC and FDM toolpath kinds; the default value is Cnc.
 */
namespace Toolpaths.Core
{
    public enum ToolpathType
    {
        Cnc,
        FDM
    }
}
