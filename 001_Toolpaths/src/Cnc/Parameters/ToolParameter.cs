/*
 * Grasshopper parameter that holds one ToolGoo per item under Toolpaths > Parameters, identified
 * by a fixed ComponentGuid.
 */
using Grasshopper.Kernel;
using System;
using Toolpaths.Cnc.Goo;

namespace Toolpaths.Cnc.Parameters
{
    public class ToolParameter : GH_Param<ToolGoo>
    {
        public ToolParameter()
            : base("Tool", "Tool", "Represents a tool definition.", "Toolpaths", "Parameters", GH_ParamAccess.item)
        {
        }

        public override Guid ComponentGuid => new Guid("5d8b2b5f-3c1e-4a9a-8f1e-7a8b9c0d1e3c");
    }
}
