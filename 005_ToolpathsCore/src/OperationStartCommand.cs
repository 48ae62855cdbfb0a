namespace Toolpaths.Core;

/// <summary>
/// Represents the start of a named operation/segment in the toolpath.
/// Marks the beginning of continuous cutting/scanning motion (e.g., one perimeter).
/// </summary>
public class OperationStartCommand : ICommand
{
    /// <summary>
    /// The name/identifier for this operation
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Optional description or metadata about this operation
    /// </summary>
    public string Description { get; set; }

    public OperationStartCommand(string name, string description = "")
    {
        // The name is not checked for null or uniqueness; pairing with the matching
        // OperationEndCommand relies only on equal names.
        Name = name;
        Description = description;
    }
}
