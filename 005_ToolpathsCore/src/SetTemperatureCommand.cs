namespace Toolpaths.Core;

/// <summary>
/// Represents a command to set the extruder temperature
/// </summary>
public class SetTemperatureCommand : ICommand
{
    /// <summary>
    /// The target temperature in degrees Celsius
    /// </summary>
    public double Temperature { get; set; }

    /// <summary>
    /// There is no XML summary; it defaults to true in the constructor, so callers must opt out of
    /// blocking explicitly.
    /// </summary>
    public bool WaitForTarget { get; }

    /// <summary>
    /// Optional metadata about this operation
    /// </summary>
    public string Description { get; set; }

    public SetTemperatureCommand(double temperature, string description = "", bool waitForTarget = true)
    {
        // Temperature is not range-checked here, and it stays settable after construction, unlike
        // WaitForTarget.
        Temperature = temperature;
        Description = description;
        WaitForTarget = waitForTarget;
    }
}
