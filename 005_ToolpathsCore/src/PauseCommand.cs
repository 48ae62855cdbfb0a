namespace Toolpaths.Core;

/// <summary>
/// Represents a pause command with an explicit duration in seconds.
/// </summary>
public class PauseCommand : ICommand
{
    /// <summary>
    /// The pause duration in seconds
    /// </summary>
    public double DurationSeconds { get; }

    /// <summary>
    /// Optional description or metadata about this operation
    /// </summary>
    public string? Description { get; set; }

    public PauseCommand(double durationSeconds, string description = "")
    {
        // Zero or negative durations are stored unchanged, and no check is made here.
        DurationSeconds = durationSeconds;
        Description = description;
    }
}
