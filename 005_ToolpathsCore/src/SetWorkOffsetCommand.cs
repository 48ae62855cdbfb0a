using Rhino.Geometry;

namespace Toolpaths.Core;
/// <summary>
/// Represents a command to set the work coordinate system (WCS) offset (e.g., G54, G55, G56)
/// </summary>
public class SetWorkOffsetCommand : ICommand
{
    /// <summary>
    /// Offset number
    /// </summary>
    public int OffsetNumber { get; }

    /// <summary>
    /// Offset coordinates
    /// </summary>
    public Point3d OffsetPoint { get; }

    /// <summary>
    /// Optional description
    /// </summary>
    public string Description { get; set; }

    public SetWorkOffsetCommand(int offsetNumber, Point3d offsetPoint, string description = "")
    {
        // The offset number is stored without checking it against any set of valid work offsets.
        OffsetNumber = offsetNumber;
        // Point3d is a struct, so the stored point is a copy that the caller cannot change
        // afterwards.
        OffsetPoint = offsetPoint;
        Description = description;
    }
}
