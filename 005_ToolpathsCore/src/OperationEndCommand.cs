namespace Toolpaths.Core;

/// <summary>
/// Represents the end of a named operation/segment in the toolpath
/// Marks the completion of a continuous cutting/scanning motion
/// </summary>
public class OperationEndCommand : ICommand
{
    /// <summary>
    /// The name/identifier for this operation (should match the OperationStart)
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Optional description or metadata about this operation
    /// </summary>
    public string Description { get; set; }

    public OperationEndCommand(string name, string description = "")
    {
        // This must equal the OperationStartCommand name for the pair to match; nothing here
        // enforces that or checks for null.
        Name = name;
        Description = description;
    }
}
