/*
 * Passes SettingsGoo values between components as a plain Grasshopper parameter with item access,
 * and its fixed ComponentGuid lets saved definitions find it again.
 */
using System;
using Grasshopper.Kernel;
using Toolpaths.Core.Goo;

namespace Toolpaths.Core.Parameters
{
    public class SettingsParameter : GH_Param<SettingsGoo>
    {
        public SettingsParameter()
            : base("CNC Settings", "Settings", "Container for global CNC settings", "Toolpaths", "Parameters", GH_ParamAccess.item)
        {
        }

        public override Guid ComponentGuid => new Guid("2F64F3E0-5D3A-4B8B-9F4A-1F6B0C4C4E2F");
    }
}
