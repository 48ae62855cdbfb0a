using Toolpaths.Core.Goo;

namespace Toolpaths.Core;
/// <summary>
/// Order is preserved: commands come out in the order the input enumerates them.
/// </summary>
public static class CommandUtils
{
    /// <summary>
    /// Expands any supported command input into a flat list of ICommand.
    /// Supports:
    /// - ICommand
    /// - CommandGoo
    /// - IEnumerable of either (one level deep)
    /// Returns empty list for null/unsupported input.
    /// </summary>
    public static List<ICommand> Expand(object obj)
    {
        var results = new List<ICommand>();
        if (obj == null)
            return results;

        if (obj is ICommand ic)
        {
            results.Add(ic);
            return results;
        }

        // A CommandGoo whose Value is null does not match this branch and falls through to the
        // IEnumerable check.
        if (obj is CommandGoo gooAll && gooAll.Value != null)
        {
            // Null entries inside the goo are dropped, so the result never holds a null from this
            // path.
            results.AddRange(gooAll.Value.Where(c => c != null));
            return results;
        }

        if (obj is System.Collections.IEnumerable enumerable)
        {
            // Flattening goes only one level deep; nested lists of lists are skipped silently.
            foreach (var item in enumerable)
            {
                switch (item)
                {
                    // Null items never match a type pattern, so they fall to default and are
                    // ignored.
                    case ICommand nested:
                        results.Add(nested);
                        break;
                    case CommandGoo gooOne when gooOne.Value != null:
                        results.AddRange(gooOne.Value.Where(c => c != null));
                        break;
                    default:
                        // ignore non-command items
                        break;
                }
            }
            return results;
        }

        // Unsupported type -> empty list
        return results;
    }
}
