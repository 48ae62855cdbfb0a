/*
 * Wraps FdmSimulationData as Grasshopper goo so it can travel between components; a wrapper counts
 * as valid only while it holds a non-null value.
 */
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Geometry;
using Toolpaths.Fdm.Core;

namespace Toolpaths.Fdm.Goo
{
    public class FdmSimulationDataGoo : GH_Goo<FdmSimulationData>
    {
        public FdmSimulationDataGoo()
        {
            Value = null;
        }
        public FdmSimulationDataGoo(FdmSimulationData native_data)
        {
          Value = native_data;
        }


        public override bool IsValid => Value != null;
        public override string TypeName => "FdmSimulationData";
        public override string TypeDescription => "FDM Simulation Data";
        /// <summary>
        /// Passes the current Value to a new wrapper without duplicating it here.
        /// </summary>
        public override IGH_Goo Duplicate() => new FdmSimulationDataGoo(Value);
        public override string ToString() => "FDM Simulation Data";
    }
}
