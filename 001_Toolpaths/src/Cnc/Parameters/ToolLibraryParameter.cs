/*
 * Grasshopper parameter that holds one ToolLibraryGoo per item under Toolpaths > Parameters, and
 * its returned Guid must stay fixed so saved definitions can still resolve it.
 */
using Grasshopper.Kernel;
using System;
using Toolpaths.Cnc.Goo;

namespace Toolpaths.Cnc.Parameters
{
    public class ToolLibraryParameter : GH_Param<ToolLibraryGoo>
    {
        public ToolLibraryParameter()
            : base("Tool Library", "ToolLib", "Container for a CNC tool library", "Toolpaths", "Parameters", GH_ParamAccess.item)
        {
        }

        public override Guid ComponentGuid
        {
            get { return new Guid("1e53e2df-4c29-4a7a-8e3a-0e5a9b3b3d1e"); }
        }
    }
}
