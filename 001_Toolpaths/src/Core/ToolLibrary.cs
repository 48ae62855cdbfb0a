/*
 * Indexes tools by Number and keeps holders as a list, turning null inputs into empty collections.
 * ToDictionary throws if two tools share a number.
 */
using System.Collections.Generic;
using System.Linq;

namespace Toolpaths.Core
{
    public class ToolLibrary
    {
        public IReadOnlyDictionary<int, ToolData> Tools { get; }
        public IReadOnlyList<HolderData> Holders { get; }

        public ToolLibrary(List<ToolData> tools, List<HolderData> holders = null)
        {
            Tools = tools?.ToDictionary(t => t.Number) ?? new Dictionary<int, ToolData>();
            Holders = holders ?? new List<HolderData>();
        }
    }

}
