namespace Toolpaths.Core;
/// <summary>
/// Represents a comment/message to be output in the g-code file
/// Useful for annotations, notes, or markers during toolpath generation
/// </summary>
public class CommentCommand : ICommand
{
    /// <summary>
    /// The comment text to output in the g-code file
    /// </summary>
    public string Text { get; }

    /// <summary>
    /// Optional description or metadata about this operation
    /// </summary>
    public string? Description { get; set; }

    public CommentCommand(string text, string description = "")
    {
        // A null text becomes an empty string, so Text is never null and consumers can skip null
        // checks.
        Text = text ?? string.Empty;
        Description = description;
    }
}
