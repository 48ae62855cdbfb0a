namespace Toolpaths.Core;

/// <summary>
/// Represents an extruder-only move (moving the filament drive without XYZ movement)
/// </summary>
public class ExtruderMoveCommand : ICommand
{
    /// <summary>
    /// The distance to move the extruder
    /// </summary>
    public double Distance { get; }

    /// <summary>
    /// The speed of the extruder move
    /// </summary>
    public double Speed { get; }

    /// <summary>
    /// Optional metadata about this operation
    /// </summary>
    public string Description { get; set; }

    public ExtruderMoveCommand(double distance, double speed, string description = "")
    {
        // Stored as given, with no sign or range check; the sign of the distance is the only thing
        // that tells a retract from a prime.
        Distance = distance;
        // Speed is stored without validation, so zero or negative values reach the formatter
        // unchanged.
        Speed = speed;
        Description = description;
    }
}
