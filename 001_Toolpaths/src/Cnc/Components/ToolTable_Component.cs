/*
 * Loads a tool library file with the parser chosen by the Type input and lists its tools. It
 * outputs the library object, one text label per tool sorted by tool number, cutter breps and
 * holder breps. An empty path, an unknown type or a library with no tools ends the solve with a
 * message and no outputs. Cutter geometry is produced only for Fusion360 libraries, from each
 * tool's CutterParts. Holder breps are gathered from library.Holders for either type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Toolpaths.Cnc.Goo;
using Toolpaths.Core;

namespace Toolpaths.Cnc.Components
{
    public class ToolTable_Component : GH_Component
    {
        public ToolTable_Component()
          : base("Import Tool Table", "Import Tools",
              "Loads a tool definition file from disk. Supports LinuxCNC (.tbl) and Fusion360 (.json) formats.",
              "Toolpaths", "CNC tools")
        {
        }

        protected override System.Drawing.Bitmap Icon => Toolpaths.Cnc.Properties.Resources.CNC_command_icon;

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        public override Guid ComponentGuid => new Guid("b57c8e8f-53ba-4567-a5b4-2a6a3c77b1d1");

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("File Path", "Path", "Path to the tool definition file.", GH_ParamAccess.item);

            // Add ToolLibraryType as an integer with named values
            pManager.AddIntegerParameter("Type", "Type", "Tool Library Type", GH_ParamAccess.item, (int)ToolLibraryType.LinuxCNC);
            // The named values give the integer input a right-click menu of the two library types.
            // The as-cast and null check skip this if the parameter is not a Param_Integer.
            var p = pManager[1] as Param_Integer;
            if (p != null)
            {
                p.AddNamedValue("LinuxCNC", (int)ToolLibraryType.LinuxCNC);
                p.AddNamedValue("Fusion360", (int)ToolLibraryType.Fusion360);
            }
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Parameters.ToolLibraryParameter(), "Tool Library", "ToolLib", "An object representing the parsed tool library.", GH_ParamAccess.item);
            pManager.AddTextParameter("Tools", "TT", "The tools listed in the library.", GH_ParamAccess.list);
            pManager.AddBrepParameter("Cutter Geometry", "CG", "The geometry of the cutters.", GH_ParamAccess.list);
            pManager.AddBrepParameter("Holder Geometry", "HG", "The geometry of the tool holders.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string path = null;
            if (!DA.GetData("File Path", ref path)) return;

            int typeInt = 0;
            if (!DA.GetData("Type", ref typeInt)) return;

            // Any integer casts to the enum, so a number that names neither type reaches the
            // default branch of the switch and reports an error.
            var type = (ToolLibraryType)typeInt;

            if (string.IsNullOrEmpty(path))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "File path is empty.");
                return;
            }

            ToolLibrary library = null;

            // Select parser based on the selected type
            switch (type)
            {
                case ToolLibraryType.LinuxCNC:
                    library = ToolTableParser.Parse(path);
                    break;
                case ToolLibraryType.Fusion360:
                    library = FusionToolParser.Parse(path);
                    break;
                default:
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Unknown tool library type.");
                    return;
            }

            // A null library and one with no tools are handled the same way: a warning and no
            // outputs.
            if (library == null || library.Tools.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No tools parsed from file. Check file format and type selection.");
                return;
            }

            // Tools are sorted by Number regardless of file order, so numbers 12, 1 and 3 are
            // listed as T1, T3, T12.
            var tools = library.Tools.Values.OrderBy(t => t.Number).ToList();

            // Each label shows the number, the diameter to three decimals and the description, for
            // example "T1: Ø6.000 - Flat endmill".
            var messages = tools.Select(t => $"T{t.Number}: Ø{t.Diameter:F3} - {t.Description}").ToList();

            // Generate geometry
            var cutterBreps = new List<Grasshopper.Kernel.Types.GH_Brep>();
            var holderBreps = new List<Grasshopper.Kernel.Types.GH_Brep>();

            // For Fusion360 we have specific cutter geometry
            if (type == ToolLibraryType.Fusion360)
            {
                foreach (var t in tools)
                {
                    if (t.CutterParts != null && t.CutterParts.Count > 0)
                    {
                        // Union of all parts for the Cutter output
                        var union = Rhino.Geometry.Brep.CreateBooleanUnion(t.CutterParts.Values, 0.001);
                        if (union != null && union.Length > 0)
                        {
                            cutterBreps.Add(new Grasshopper.Kernel.Types.GH_Brep(union[0]));
                        }
                    }
                }
            }

            // The holders the file defines (Fusion360 only) make the holder geometry output.
            foreach (var holder in library.Holders) holderBreps.AddRange(holder.HolderBreps.Select(b => new Grasshopper.Kernel.Types.GH_Brep(b)));

            // The output indices follow the registration order in RegisterOutputParams: library,
            // labels, cutters, holders.
            DA.SetData(0, new ToolLibraryGoo(library));
            DA.SetDataList(1, messages);
            DA.SetDataList(2, cutterBreps);
            DA.SetDataList(3, holderBreps);
        }
    }
}
