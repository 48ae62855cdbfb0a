namespace Toolpaths.Core;

/// <summary>
/// Marks the start of a logical toolpath section and snapshots parameters
/// Post-processors may emit a labeled header comment using provided keys
/// </summary>
public class ToolpathStartCommand : ICommand
{
    /// <summary>
    /// Parameter snapshot as jobOptions at the time of the toolpath
    /// </summary>
    public Dictionary<string, object> Parameters { get; }

    /// <summary>
    /// Optional description or metadata about this marker
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// The values are typed object, so anything that reads them has to cope with arbitrary types.
    /// </summary>
    public ToolpathStartCommand(
        Dictionary<string, object> parameters,
        string description = "")
    {
        // The dictionary reference is kept as is, so later changes by the caller show up in this
        // snapshot; null is accepted.
        this.Parameters = parameters;
        Description = description;
    }
}

/// <summary>
/// Marks the end of a logical toolpath section
/// </summary>
public class ToolpathEndCommand : ICommand
{
    /// <summary>
    /// Optional description or metadata about this marker
    /// </summary>
    public string Description { get; set; }

    public ToolpathEndCommand(string description = "")
    {
        // The end marker carries no name and no parameters, so pairing with a start depends only
        // on order in the list.
        Description = description;
    }
}
