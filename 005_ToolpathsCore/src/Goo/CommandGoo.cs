/*
 * Wraps a list of machine commands as Grasshopper data with an optional display label. It can be
 * filled from text, either a plain string or a Grasshopper string. Each non-blank line of that
 * text becomes its own custom-code command.
 */
namespace Toolpaths.Core.Goo;


using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

/// <summary>
/// Grasshopper wrapper for a bundle of machine commands.
/// </summary>
public class CommandGoo : GH_Goo<List<ICommand>>
{
    public string Label { get; set; }

    public CommandGoo()
    {
        this.Value = new List<ICommand>();
    }

    public CommandGoo(List<ICommand> commands, string label = null)
    {
        // A null list is replaced by an empty one, so Value stays non-null and IsValid holds.
        this.Value = commands ?? [];
        this.Label = label;
    }

    public override bool IsValid => this.Value is not null;

    public override string TypeName => "CommandBundle";

    public override string TypeDescription => "A bundle of machine commands";

    /// <summary>
    /// The copy gets a new list, but the ICommand objects in it are the same instances as in the
    /// original.
    /// </summary>
    public override IGH_Goo Duplicate() => new CommandGoo([.. this.Value], this.Label);

    public override bool CastFrom(object source)
    {
        if (source is null)
            return false;

        string text = null;
        if (source is string str)
            text = str;
        else if (source is GH_String gh_s)
            text = gh_s.Value;

        if (text is not null)
        {
            List<ICommand> cmds = [];
            // Removing carriage returns first means CRLF and LF text split the same way, with no
            // stray '\r' left at line ends.
            string[] lines = text.Replace("\r", "").Split('\n');
            foreach (string line in lines)
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    // Each line is kept verbatim, with no parsing, as one command built with the
                    // fixed arguments "FDM" and "".
                    cmds.Add(new CustomCodeCommand(line, "FDM", ""));
                }
            }
            // This replaces any commands already held rather than appending. Text with only blank
            // lines still succeeds, leaving an empty list.
            this.Value = cmds;
            return true;
        }

        return false;
    }

    public override string ToString()
    {
        string label = string.IsNullOrWhiteSpace(this.Label) ? string.Empty : $" '{this.Label}'";
        return $"Commands{label} [{this.Value?.Count ?? 0}]";
    }
}
