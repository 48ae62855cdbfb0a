/*
 * Packs an extruder number, nozzle diameter, filament diameter and display colour into
 * FdmExtruderData and outputs it wrapped in FdmExtruderDataGoo.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Toolpaths.Core;
using Toolpaths.Fdm.Goo;

namespace Toolpaths.Fdm.Components
{
    public class FdmExtruder_Component : GH_Component
    {
        public FdmExtruder_Component()
            : base(
                "FDM Extruder",
                "Extruder",
                "Defines one FDM extruder including nozzle, filament, and material color.",
                "Toolpaths",
                "FDM")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddIntegerParameter("Extruder Number", "Extruder", "Extruder/tool number used in G-code (for example T0/T1).", GH_ParamAccess.item, 0);
            pManager.AddNumberParameter("Nozzle Diameter", "NozzleDia", "Nozzle diameter (mm).", GH_ParamAccess.item, 0.4);
            pManager.AddNumberParameter("Filament Diameter", "FilamentDia", "Filament diameter (mm).", GH_ParamAccess.item, 1.75);
            pManager.AddColourParameter("Print Material", "Material", "Display color for the extruder material.", GH_ParamAccess.item, Color.CornflowerBlue);

            // Every input is optional, so unconnected ones fall back to their registered defaults.
            for (var i = 0; i < pManager.ParamCount; i++)
            {
                pManager[i].Optional = true;
            }
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Extruder", "E", "The FDM extruder data.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Local defaults match the registered ones; GetData return values are ignored, so a
            // value stays at its default when no data arrives.
            var extruderNumber = 0;
            var nozzleDiameter = 0.4;
            var filamentDiameter = 1.75;
            var printMaterialColor = Color.CornflowerBlue;

            DA.GetData(0, ref extruderNumber);
            DA.GetData(1, ref nozzleDiameter);
            DA.GetData(2, ref filamentDiameter);
            DA.GetData(3, ref printMaterialColor);

            // No range checks run here: a negative or zero diameter reaches FdmExtruderData
            // unchanged.
            var extruderData = new FdmExtruderData(
                extruderNumber,
                nozzleDiameter,
                filamentDiameter,
                printMaterialColor);

            DA.SetData(0, new FdmExtruderDataGoo(extruderData));
        }

        protected override System.Drawing.Bitmap Icon => Properties.Resources.FDM_Extruder_icon;
        public override Guid ComponentGuid => new Guid("2BE6F5E9-4A4A-4E9E-906A-711F097213EA");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
    }
}
