/*
 * Data command for a feed move along a curve, carrying its parameters (feedrate, tool diameter and
 * more) and holder index. The dictionary reference is stored directly, not copied.
 */
using Rhino.Geometry;
using System.Collections.Generic;

namespace Toolpaths.Core
{
    public class ToolpathCommand : ICommand
    {
        public Curve Geometry { get; }
        public Dictionary<string, object> Parameters { get; }
        public int HolderIndex { get; }
        public string Description { get; set; }

        public ToolpathCommand(Curve geometry, Dictionary<string, object> parameters, int holderIndex, string description = "")
        {
            Geometry = geometry;
            Parameters = parameters;
            HolderIndex = holderIndex;
            Description = description;
        }
    }
}
