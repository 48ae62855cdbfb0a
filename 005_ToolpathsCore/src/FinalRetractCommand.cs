namespace Toolpaths.Core;
/// <summary>
/// Represents a final retract action to lift the toolpose to a specified height
/// </summary>
public class FinalRetractCommand : ICommand
{
    /// <summary>
    /// The height to retract to
    /// </summary>
    public double RetractHeight { get; }

    /// <summary>
    /// Optional metadata about this operation
    /// </summary>
    public string Description { get; set; }

    public FinalRetractCommand(double retractHeight, string description = "")
    {
        // An absolute height value, stored as given; it is not compared with the current position.
        RetractHeight = retractHeight;
        Description = description;
    }
}
