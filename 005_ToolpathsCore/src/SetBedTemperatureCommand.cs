namespace Toolpaths.Core;
/// <summary>
/// Represents a command to set the heated bed (hotplate) temperature
/// Emitted as M140 (set) and optionally M190 (wait)
/// </summary>
public class SetBedTemperatureCommand : ICommand
{
    /// <summary>
    /// Target bed temperature in degrees C
    /// </summary>
    public double Temperature { get; }

    /// <summary>
    /// Whether to wait until the target is reached (M190)
    /// </summary>
    public bool WaitForTarget { get; }

    /// <summary>
    /// Optional metadata about this operation
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// Both properties are read-only after construction, so changing the wait behaviour means
    /// building a new command.
    /// </summary>
    public SetBedTemperatureCommand(double temperature, string description = "", bool waitForTarget = true)
    {
        // The target is stored as given; limits are left to whoever consumes the command.
        Temperature = temperature;
        Description = description;
        // Defaults to true, which means the bed is waited on unless the caller passes false.
        WaitForTarget = waitForTarget;
    }
}
