using System;
using Grasshopper.Kernel;
using Toolpaths.Core.Goo;

namespace Toolpaths.Core.Parameters
{
    /// <summary>
    /// Grasshopper parameter that accepts, stores, and emits command containers
    /// as "CommandGoo".
    /// </summary>
    public class CommandParameter : GH_Param<CommandGoo>
    {
        public CommandParameter()
            : base("Command", "Cmd", "Bundle of machine commands", "Toolpaths", "Params", GH_ParamAccess.item)
        { }

        /// <summary>
        /// Grasshopper identifies this parameter by this GUID in saved definitions, so changing it
        /// breaks files that already contain it.
        /// </summary>
        public override Guid ComponentGuid => new("F8E51D4F-6A6E-4B0E-9BB4-2F3D4B1B9B10");
    }
}
