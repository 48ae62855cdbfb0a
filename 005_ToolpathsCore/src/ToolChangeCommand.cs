namespace Toolpaths.Core;

/// <summary>
/// Represents a tool change (e.g., T1 M6)
/// </summary>
public class ToolChangeCommand : ICommand
{
    /// <summary>
    /// Tool number for the change
    /// </summary>
    public int ToolNumber { get; set; }

    /// <summary>
    /// Optional description
    /// </summary>
    public string Description { get; set; }

    public ToolChangeCommand(int toolNumber, string description = "")
    {
        // No range check; whether zero or a negative number is valid is left to the consumer.
        ToolNumber = toolNumber;
        Description = description;
    }
}
