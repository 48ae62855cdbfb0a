/*
 * Pairs a description string with a list of Rhino Brep objects; the constructor stores both
 * arguments as given, with no checks.
 */
using Rhino.Geometry;
using System.Collections.Generic;

namespace Toolpaths.Core
{
    public class HolderData
    {
        public string Description { get; set; }
        public List<Brep> HolderBreps { get; set; }

        public HolderData(string description, List<Brep> holderBreps)
        {
            Description = description;
            HolderBreps = holderBreps;
        }
    }
}
