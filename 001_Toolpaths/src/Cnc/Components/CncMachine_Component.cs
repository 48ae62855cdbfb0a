/*
 * Turns a set of operations plus a tool library, optional global defaults and optional stock
 * geometry into a simulation data package. Stock is converted to a Brep first, then to a Mesh, and
 * left null if neither works. The operations, settings and tool library go to
 * CncProgramBuilder.Build. Its error and warning lists become runtime messages and outputs. Any
 * error ends the solve before simulation data is produced. Otherwise the program, tool library,
 * stock and settings are bundled into one CncSimulationData.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Toolpaths.Cnc.Goo;
using Toolpaths.Cnc.Parameters;
using Toolpaths.Core;
using Toolpaths.Core.Goo;
using Toolpaths.Core.Parameters;

namespace Toolpaths.Cnc.Components
{
    public class CncMachine_Component : GH_Component
    {
        public CncMachine_Component()
            : base("CNC Machine", "CNC Machine", "The central orchestrator. It takes operations and all settings, then runs the internal builder to generate the final, abstract machine program.", "Toolpaths", "CNC")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new OperationParameter(), "Operations", "O", "The operations to be processed.", GH_ParamAccess.list);
            pManager.AddParameter(new ToolLibraryParameter(), "Tool Library", "ToolLib", "The tool library from the CreateToolTable component.", GH_ParamAccess.item);
            pManager.AddParameter(new SettingsParameter(), "Defaults", "Defaults", "The global defaults from the CncDefaults component.", GH_ParamAccess.item);
            pManager.AddGeometryParameter("Stock", "Stock", "The stock geometry (Brep or Mesh).", GH_ParamAccess.item);
            // Indices 2 and 3 are Defaults and Stock, so only Operations and Tool Library are
            // marked required here.
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new CncSimulationDataParameter(), "Simulation Data", "D", "The generated data package, ready for simulation.", GH_ParamAccess.item);
            pManager.AddTextParameter("Errors", "E", "Critical errors encountered during program generation.", GH_ParamAccess.list);
            pManager.AddTextParameter("Warnings", "W", "Warnings encountered during program generation.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var operationGoos = new List<OperationGoo>();
            DA.GetDataList("Operations", operationGoos);
            
            ToolLibraryGoo toolLibGoo = null;
            // Without a tool library the solve ends here, and all three outputs stay unset.
            if (!DA.GetData("Tool Library", ref toolLibGoo)) return;

            SettingsGoo defaultsGoo = null;
            DA.GetData("Defaults", ref defaultsGoo); // Optional

            IGH_GeometricGoo stockGoo = null;
            DA.GetData("Stock", ref stockGoo); // Optional

            GeometryBase stockGeo = null;
            if (stockGoo != null)
            {
                Brep brep = null;
                // Brep is tried before Mesh, so a Box or Extrusion input ends up as a Brep;
                // GH_Conversion.Both permits both primary and secondary conversions.
                if (GH_Convert.ToBrep(stockGoo, ref brep, GH_Conversion.Both))
                {
                    stockGeo = brep;
                }
                else
                {
                    Mesh mesh = null;
                    if (GH_Convert.ToMesh(stockGoo, ref mesh, GH_Conversion.Both))
                    {
                        stockGeo = mesh;
                    }
                    else
                    {
                        // The solve continues with stockGeo still null, so the program is built
                        // and packaged without stock.
                        this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Could not convert stock to a Brep or a Mesh. Please use a Brep, Mesh, Box, or Extrusion.");
                    }
                }
            }

            // If Defaults is absent or holds something other than CncSettingsData, the builder and
            // the simulation data both receive null settings.
            var settingsData = defaultsGoo?.Value as CncSettingsData;
            var toolLibrary = toolLibGoo?.Value;
            var builder = new CncProgramBuilder(settingsData, toolLibrary);
            var program = builder.Build(operationGoos, stockGeo);

            // On any error only the Errors output is filled; Simulation Data and Warnings are left
            // unset by the early return.
            if (program.Errors.Any())
            {
                foreach (var error in program.Errors) this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
                DA.SetDataList("Errors", program.Errors);
                return;
            }

            if (program.Warnings.Any())
            {
                 foreach (var warning in program.Warnings) this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);
                 DA.SetDataList("Warnings", program.Warnings);
            }
            else
            {
                // An explicit empty list keeps the Warnings output populated even when there is
                // nothing to report.
                DA.SetDataList("Warnings", new List<string>());
            }

            // An empty program is only a warning; simulation data is still produced from it below.
            if (!program.Commands.Any())
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Program generated no commands. Check inputs.");
            }

            var simulationData = new CncSimulationData(program, toolLibrary, stockGeo, settingsData);
            DA.SetData("Simulation Data", new CncSimulationDataGoo(simulationData));
            
            // This point is reached only when there were no errors, so the Errors output receives
            // an empty list.
            if (!program.Errors.Any())
            {
                DA.SetDataList("Errors", new List<string>());
            }
        }

        protected override Bitmap Icon => global::Toolpaths.Cnc.Properties.Resources.CNC_Machine_icon;

        /// <summary>
        /// Grasshopper uses this GUID to match saved definitions to the component, so changing it
        /// breaks existing files.
        /// </summary>
        public override System.Guid ComponentGuid => new System.Guid("a9b8c7d6-e5f4-4321-b0a1-b2c3d4e5f6a7");

        public override GH_Exposure Exposure => GH_Exposure.secondary;
    }
}
