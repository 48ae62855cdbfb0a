namespace Toolpaths.Core;
/// <summary>
/// Injects raw G-code verbatim to the output! use with caution
/// </summary>
public class CustomCodeCommand : ICommand
{
    /// <summary>
    /// The custom G-code to be emitted.
    /// </summary>
    public string Code { get; }

    /// <summary>
    /// Optional metadata about this operation
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Optional hint for where to place the code (e.g., "Start", "End", "Toolpath", "Any").
    /// This is advisory; formatters may ignore it.
    /// </summary>
    public string TargetHint { get; }

    public CustomCodeCommand(string code, string targetHint = "Any", string description = "")
    {
        // A null code is normalised to empty, so Code is never null.
        Code = code ?? string.Empty;
        // Null, empty or whitespace-only hints all fall back to "Any", so TargetHint always holds
        // a non-blank value.
        TargetHint = string.IsNullOrWhiteSpace(targetHint) ? "Any" : targetHint;
        Description = description;
    }
}
