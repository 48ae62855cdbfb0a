using System.Linq;
using System.Collections.Generic;

namespace Toolpaths.Core;

/// <summary>
/// A container for a collection of ToolData and HolderData objects,
/// representing an entire cutter library configuration.
/// </summary>
public class ToolLibrary
{
    public IReadOnlyDictionary<int, ToolData> Tools { get; }
    public IReadOnlyList<HolderData> Holders { get; }

    public ToolLibrary(List<ToolData> tools, List<HolderData> holders = null)
    {
        // A later tool with the same Number overwrites an earlier one; a null list gives an empty
        // library.
        Tools = tools?.GroupBy(t => t.Number).ToDictionary(g => g.Key, g => g.Last()) ?? new Dictionary<int, ToolData>();
        Holders = holders ?? new List<HolderData>();
    }
}
