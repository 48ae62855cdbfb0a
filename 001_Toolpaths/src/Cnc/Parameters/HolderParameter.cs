/*
 * Grasshopper parameter that holds one HolderGoo per item under Toolpaths > Parameters, and
 * changing its ComponentGuid would break saved definitions.
 */
using Grasshopper.Kernel;
using System;
using Toolpaths.Cnc.Goo;

namespace Toolpaths.Cnc.Parameters
{
    public class HolderParameter : GH_Param<HolderGoo>
    {
        public HolderParameter()
            : base("Holder", "Holder", "Represents a tool holder.", "Toolpaths", "Parameters", GH_ParamAccess.item)
        {
        }

        public override Guid ComponentGuid => new Guid("3d8b2b5f-3c1e-4a9a-8f1e-7a8b9c0d1e3a");
    }
}
