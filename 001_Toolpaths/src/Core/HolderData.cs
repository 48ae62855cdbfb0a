using Rhino.Geometry;
using System.Collections.Generic;

namespace Toolpaths.Core
{
    /// <summary>
    /// A pure data class to hold parsed information about a tool holder, makes the RhinoCommon Breps for it.
    /// Contains no Grasshopper dependencies.
    /// </summary>
    public class HolderData
    {
        /// <summary>
        /// Only the description and solids are kept here; the holder's Guid is used during parsing
        /// to skip duplicates and is not stored.
        /// </summary>
        public string Description { get; set; }
        public List<Brep> HolderBreps { get; set; }

        public HolderData(string description, List<Brep> holderBreps)
        {
            this.Description = description;
            this.HolderBreps = holderBreps;
        }
    }
}
