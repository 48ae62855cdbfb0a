/*
 * Grasshopper parameter that carries one CncSimulationDataGoo per item under Toolpaths >
 * Parameters, and its fixed ComponentGuid lets saved definitions find it again.
 */
using Grasshopper.Kernel;
using System;
using Toolpaths.Cnc.Goo;

namespace Toolpaths.Cnc.Parameters
{
    public class CncSimulationDataParameter : GH_Param<CncSimulationDataGoo>
    {
        public CncSimulationDataParameter()
            : base("Simulation Data", "SimData", "CNC Simulation Data", "Toolpaths", "Parameters", GH_ParamAccess.item)
        {
        }
        public override Guid ComponentGuid => new Guid("c9d9f3a2-1f8a-4b7c-8e3e-7e5b8b4b1b2a");
    }
}
