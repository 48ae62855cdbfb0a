/*
 * Two-member selector for the tool library format; default(ToolLibraryType) is the first listed
 * member.
 */
namespace Toolpaths.Core
{
    public enum ToolLibraryType
    {
        LinuxCNC,
        Fusion360
    }
}
