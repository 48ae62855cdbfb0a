/*
 * Builds a CNC tool definition from dimensions typed into Grasshopper inputs and outputs it
 * wrapped in a ToolGoo. SolveInstance reads and checks the inputs in a fixed order. Each missing
 * or invalid required value stops the solve with an error and no output, while questionable
 * proportions only add a warning. The checked values go onto a ToolData, and
 * CreateCutterGeometryParts turns the same numbers into stacked capped cylinders along world Z,
 * stored per part in CutterParts.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Toolpaths.Cnc.Goo;
using Toolpaths.Core;
using Rhino.Geometry;

namespace Toolpaths.Cnc.Components
{
    public class CreateTool_Component : GH_Component
    {
        public CreateTool_Component()
          : base("Create Tool", "Create Tool",
              "Creates a tool from a cutter definition.",
              "Toolpaths", "CNC tools")
        {
        }

        protected override System.Drawing.Bitmap Icon => Toolpaths.Cnc.Properties.Resources.CNC_command_icon;
        public override GH_Exposure Exposure => GH_Exposure.primary;

        public override Guid ComponentGuid => new Guid("6d8b2b5f-3c1e-4a9a-8f1e-7a8b9c0d1e3c");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddIntegerParameter("Tool Number", "Num", "The number of the tool.", GH_ParamAccess.item);
            pManager.AddTextParameter("Description", "Desc", "A description for the tool.", GH_ParamAccess.item, "New Tool");
            pManager.AddNumberParameter("Diameter", "Diam", "The cutting diameter of the tool.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Shaft Diameter", "ShaftDiam", "The diameter of the tool's shaft. Defaults to the cutting diameter.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Flute Length", "FluteLen", "The length of the cutting flutes.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Shoulder Length", "ShoulderLen", "The length from the tip to the end of the shoulder.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Body Length", "BodyLen", "The length of the tool below the holder.", GH_ParamAccess.item);
            // Index 3 is Shaft Diameter, the only optional input, and SolveInstance falls back to
            // the cutting diameter when it is absent; Description is filled by its "New Tool"
            // default instead.
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Parameters.ToolParameter(), "Tool", "Tool", "The created tool definition.", GH_ParamAccess.item);
        }

        /// <summary>
        /// The order of the checks matters: Diameter is validated before the shaft fallback copies
        /// it, so a shaft value is never derived from a zero or negative diameter.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            int number = 0;
            string description = "New Tool";
            double diameter = 0.0;
            double shaftDiameter = 0.0;
            double fluteLength = 0.0;
            double shoulderLength = 0.0;
            double bodyLength = 0.0;

            if (!DA.GetData("Tool Number", ref number))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tool Number is required.");
                return;
            }

            DA.GetData("Description", ref description);

            if (!DA.GetData("Diameter", ref diameter))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Diameter is required.");
                return;
            }

            if (diameter <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Diameter must be greater than 0.");
                return;
            }

            if (!DA.GetData("Shaft Diameter", ref shaftDiameter))
            {
                shaftDiameter = diameter;
            }

            // Only a warning: the tool is still built, and the shaft cylinder is simply drawn
            // narrower than the flute.
            if (shaftDiameter < diameter)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Shaft diameter is smaller than cutter diameter; this is unusual.");
            }

            if (!DA.GetData("Flute Length", ref fluteLength))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Flute Length is required.");
                return;
            }

            if (fluteLength <= 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Flute Length must be greater than 0.");
                return;
            }

            // Shoulder Length has no sign or range check. A value at or below Flute Length just
            // leaves the shoulder part out of the geometry.
            if (!DA.GetData("Shoulder Length", ref shoulderLength))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Shoulder Length is required.");
                return;
            }

            if (!DA.GetData("Body Length", ref bodyLength))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Body Length is required.");
                return;
            }

            // Also only a warning; when bodyLength is not greater than shoulderLength,
            // CreateCutterGeometryParts adds no shaft part at all.
            if (bodyLength < shoulderLength)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Body Length is shorter than Shoulder Length; geometry may overlap.");
            }

            // The geometry is built from the same validated values stored on the ToolData, so the
            // dimensions and CutterParts agree.
            var tool = new ToolData(number, diameter, description)
            {
                ShaftDiameter = shaftDiameter,
                FluteLength = fluteLength,
                ShoulderLength = shoulderLength,
                LengthBelowHolder = bodyLength,
                CutterParts = CreateCutterGeometryParts(diameter, shaftDiameter, fluteLength, shoulderLength, bodyLength)
            };

            DA.SetData(0, new ToolGoo(tool));
        }

        /// <summary>
        /// Stacks up to three cylinders from the tip at the world origin upward along +Z, each
        /// starting where the previous one ends. For example, diameter 6, shaft 8, flute 20,
        /// shoulder 25 and body 40 give a flute from z 0 to 20 at radius 3, a shoulder from 20 to
        /// 25 at radius 3, and a shaft from 25 to 40 at radius 4.
        /// </summary>
        private Dictionary<CutterPartType, Brep> CreateCutterGeometryParts(double diameter, double shaftDiameter, double fluteLength, double shoulderLength, double bodyLength)
        {
            var parts = new Dictionary<CutterPartType, Brep>();
            Plane basePlane = Plane.WorldXY;

            // Default generation: 3 primitives (stacked)
            // 1. Flute
            if (fluteLength > 0)
            {
                var fluteCircle = new Circle(basePlane, diameter / 2.0);
                var fluteCyl = new Cylinder(fluteCircle, fluteLength);
                parts[CutterPartType.Flute] = fluteCyl.ToBrep(true, true);
            }

            // 2. Shoulder (from flute end to shoulder end)
            if (shoulderLength > fluteLength)
            {
                var shoulderHeight = shoulderLength - fluteLength;
                // The shoulder begins at the flute's top, z = fluteLength. It uses the cutting
                // radius, not the shaft radius.
                var shoulderCircle = new Circle(new Plane(new Point3d(0, 0, fluteLength), Vector3d.ZAxis), diameter / 2.0);
                var shoulderCyl = new Cylinder(shoulderCircle, shoulderHeight);
                parts[CutterPartType.Shoulder] = shoulderCyl.ToBrep(true, true);
            }

            // 3. Shaft (from shoulder end to body end)
            if (bodyLength > shoulderLength)
            {
                var shaftHeight = bodyLength - shoulderLength;
                // Only the shaft uses shaftDiameter, so the step between cutting and shaft
                // diameter falls at the shoulder end.
                var shaftCircle = new Circle(new Plane(new Point3d(0, 0, shoulderLength), Vector3d.ZAxis), shaftDiameter / 2.0);
                var shaftCyl = new Cylinder(shaftCircle, shaftHeight);
                parts[CutterPartType.Shaft] = shaftCyl.ToBrep(true, true);
            }

            // Any part whose computed height is zero or negative is absent from the dictionary
            // rather than stored as an empty brep, so callers must not assume all three keys
            // exist.
            return parts;
        }
    }
}
