/*
 * Names the three parts of a cutter: flute, shoulder and shaft.
 */
namespace Toolpaths.Core
{
    public enum CutterPartType { Flute, Shoulder, Shaft }
}
