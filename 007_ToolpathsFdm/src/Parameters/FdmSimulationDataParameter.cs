/*
 * Declares the Grasshopper parameter that carries FdmSimulationDataGoo items, listed under
 * Toolpaths > Parameters with item access.
 */
using System;
using Grasshopper.Kernel;
using Toolpaths.Fdm.Core;
using Toolpaths.Fdm.Goo;

namespace Toolpaths.Fdm.Parameters
{
    public class FdmSimulationDataParameter : GH_Param<FdmSimulationDataGoo>
    {
        public FdmSimulationDataParameter() : base("FDM Simulation Data", "FdmSimData", "FDM Simulation Data", "Toolpaths", "Parameters", GH_ParamAccess.item) { }

        /// <summary>
        /// Grasshopper uses this fixed GUID to identify the parameter type in saved definitions.
        /// </summary>
        public override Guid ComponentGuid =>
            new Guid("c9a4e2a0-6b2e-4c8a-b0b7-0e8e7a5b2e1a");
    }
}
