/*
 * Turns a curve and a user-chosen set of optional settings into one FDM toolpath object. Every
 * optional input and its context-menu grouping live in two static arrays shared by all instances.
 * Ticking a menu item calls the base class's AddRemoveParameter to add or remove that input.
 * SolveInstance reads the curve, gathers whichever optional inputs are present into a dictionary
 * keyed by parameter name, and renames some keys. It also flattens the command inputs into plain
 * lists, then wraps the curve and dictionary in a ToolpathGoo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Core.Components.Base;
using Toolpaths.Core.Goo;
using Toolpaths.Core.Parameters;

namespace Toolpaths.Fdm.Components
{
    public class FdmToolpath_Component : AutoValueListInput
    {
        /// <summary>
        /// Pairs a shared parameter with a menu section number; the menu builder puts a separator
        /// wherever the section changes between neighbouring entries.
        /// </summary>
        private readonly struct MenuParameterDescriptor
        {
            public MenuParameterDescriptor(IGH_Param parameter, int section)
            {
                Parameter = parameter;
                Section = section;
            }

            public IGH_Param Parameter { get; }
            public int Section { get; }
        }

        /// <summary>
        /// Built once in the static constructor. The same parameter objects are handed to every
        /// instance. _menuParameters refers to them by position, so reordering this array changes
        /// the menu.
        /// </summary>
        private static readonly IGH_Param[] _allParameters;
        /// <summary>
        /// Array order is the menu order, which differs from _allParameters order: index 8 (ZHop)
        /// comes before index 7 (Speed).
        /// </summary>
        private static readonly MenuParameterDescriptor[] _menuParameters;

        protected override IGH_Param[] AllParameters => _allParameters;

        protected override int FirstMutableInputParamIndex => 1; // skip geometry

        public FdmToolpath_Component()
            : base(
                name: "FDM Toolpath",
                nickname: "FDM Toolpath",
                description: "Creates a toolpath for FDM printing from a curve and parameters.",
                category: "Toolpaths",
                subCategory: "FDM")
        {
        }

        /// <summary>
        /// Keys are matched ignoring case, and "EMode" must match the EMode parameter's Name. Each
        /// item's value is the integer code the Param_Integer receives; for example, choosing
        /// "Static" sends 3.
        /// </summary>
        protected override Dictionary<string, List<GH_ValueListItem>> GetValueListItems()
        {
            return new Dictionary<string, List<GH_ValueListItem>>(StringComparer.InvariantCultureIgnoreCase)
            {
                {
                    "EMode", new List<GH_ValueListItem>()
                    {
                        new GH_ValueListItem("Cross-section Area", "0"),
                        new GH_ValueListItem("Auto Width", "1"),
                        new GH_ValueListItem("Auto Ratio", "2"),
                        new GH_ValueListItem("Static", "3"),
                        new GH_ValueListItem("No Extrusion", "4")
                    }
                },
            };
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Only the curve exists at construction, at index 0; the optional inputs are added
            // after it through the menu.
            pManager.AddCurveParameter("Curve", "Curve", "The geometry of the toolpath.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(
                item: new ToolpathParameter(),
                name: "Toolpath",
                nickname: "T",
                description: "The created toolpath.",
                access: GH_ParamAccess.item
            );
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Curve geometry = null;
            // Without a curve, nothing is output for this iteration.
            if (!DA.GetData(0, ref geometry))
                return;

            // Case-insensitive keys, so "Feedrate" and "feedrate" would name the same entry.
            var parameters = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);

            // Process regular parameters (use Names for dictionary keys)
            foreach (var param in AllParameters)
            {
                // Only inputs currently on the component are read. Presence is tested by exact
                // Name, because inputs come and go and their positions shift.
                if (Params.Input.Any(p => p.Name == param.Name))
                {
                    object input = null;
                    if (DA.GetData(param.Name, ref input)) // Uses Parameter Name for GetData
                    {
                        // Goo is unwrapped with ScriptVariable so the dictionary holds plain
                        // values, such as a double from a Param_Number; the `is double` tests
                        // below depend on this.
                        if (input is IGH_Goo goo)
                            parameters[param.Name] = goo.ScriptVariable();
                        else
                            parameters[param.Name] = input;
                    }
                }
            }

            // Handle Speed -> Feedrate mapping
            if (parameters.TryGetValue("Speed", out object speedValue) && speedValue is double speed)
            {
                // Validate positive speed
                if (speed > 1e-6)
                {
                    // The value moves from "Speed" to "Feedrate"; for example, Speed 30 becomes
                    // Feedrate 30. Zero and negative speeds fail the 1e-6 threshold.
                    parameters["Feedrate"] = speed;
                }
                else
                {
                    // No Feedrate key is written in this branch.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Speed must be positive. Using default value.");
                }
                // "Speed" is removed in both branches, so that key never reaches ToolpathData.
                parameters.Remove("Speed");
            }

            object zAxisSpeed = null;
            // "Z Axis Speed" is checked first; "Z-Hop Speed" is only consulted when it is absent.
            if (parameters.TryGetValue("Z Axis Speed", out object zAxis))
            {
                zAxisSpeed = zAxis;
                parameters.Remove("Z Axis Speed");
            }
            else if (parameters.TryGetValue("Z-Hop Speed", out object zHop))
            {
                zAxisSpeed = zHop;
                parameters.Remove("Z-Hop Speed");
            }

            // Whatever its type, the chosen value ends up under the single key "ZAxisSpeed".
            if (zAxisSpeed != null)
            {
                if (zAxisSpeed is double zHopSpeed)
                {
                    parameters["ZAxisSpeed"] = zHopSpeed;
                }
                else
                {
                    parameters["ZAxisSpeed"] = zAxisSpeed;
                }
            }

            var commandsPre = new List<CommandGoo>();
            var commandsPost = new List<CommandGoo>();

            // Find parameter indices by Name
            int cmdPreIndex = -1;
            // Both indices stay -1 when their input is not on the component. They are found by
            // Name because input positions change as the menu adds or removes inputs.
            int cmdPostIndex = -1;

            for (int i = 0; i < Params.Input.Count; i++)
            {
                string paramName = Params.Input[i].Name;
                if (paramName == "Commands Pre") cmdPreIndex = i;
                else if (paramName == "Commands Post") cmdPostIndex = i;
            }

            if (cmdPreIndex >= 0)
            {
                // Gathers every CommandGoo item on the "Commands Pre" input, in input order.
                DA.GetDataList(cmdPreIndex, commandsPre);
            }
            if (cmdPostIndex >= 0)
            {
                DA.GetDataList(cmdPostIndex, commandsPost);
            }

            // Collect and flatten commands into single lists (support lists from component outputs)
            var commandsPreList = new List<ICommand>();
            // Each CommandGoo holds a collection of commands, and these are concatenated; for
            // example, items holding 2 and 3 commands give a list of 5. Null items and null values
            // are skipped.
            foreach (var commandGoo in commandsPre)
            {
                if (commandGoo?.Value != null)
                {
                    commandsPreList.AddRange(commandGoo.Value);
                }
            }

            var commandsPostList = new List<ICommand>();
            // Same flattening for the commands that follow the path.
            foreach (var commandGoo in commandsPost)
            {
                if (commandGoo?.Value != null)
                {
                    commandsPostList.AddRange(commandGoo.Value);
                }
            }

            // Store in parameters dictionary as flat lists for later extraction
            if (commandsPreList.Count > 0)
                parameters["CommandsPre"] = commandsPreList;
            // A key is written only for a non-empty list, so an unconnected or empty input leaves
            // no "CommandsPre" or "CommandsPost" entry.
            if (commandsPostList.Count > 0)
                parameters["CommandsPost"] = commandsPostList;

            // The curve and the assembled settings are wrapped as an FDM toolpath and sent to the
            // single output.
            var path = new ToolpathGoo(new ToolpathData(geometry, parameters, ToolpathType.FDM, 0, false));
            DA.SetData(0, path);
        }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            // Leading separator between the standard menu items and the parameter toggles.
            Menu_AppendSeparator(menu);

            // Null until the first entry, so no separator is added before the first toggle.
            int? currentSection = null;
            foreach (var descriptor in _menuParameters)
            {
                // With sections 0,0,…,1,1,2,2,…,5,5 this yields six groups with five separators
                // between them.
                if (currentSection.HasValue && descriptor.Section != currentSection.Value)
                {
                    Menu_AppendSeparator(menu);
                }

                var param = descriptor.Parameter;
                // The item shows as checked when an input with this parameter's Name is present.
                bool isChecked = Params.Input.Any(p => p.Name == param.Name);
                // `param` is declared inside the loop, so each click handler toggles its own
                // shared parameter object.
                Menu_AppendItem(menu, param.Name, (s, e) => AddRemoveParameter(param), true, isChecked);

                currentSection = descriptor.Section;
            }
        }

        protected override Bitmap Icon => Properties.Resources.FDM_toolpath_icon;

        /// <summary>
        /// Grasshopper identifies saved components by this GUID, so it must not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("e4a8db13-db14-4a66-bd4d-5e6e7e8e8e0d");

        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// Runs once, before the first instance is created, and builds both shared arrays. The menu
        /// descriptors reference the same parameter objects by index.
        /// </summary>
        static FdmToolpath_Component()
        {
            _allParameters = new IGH_Param[]
            {
                new Param_Integer
                {
                    // Names act as dictionary keys and lookup keys in SolveInstance and
                    // GetValueListItems. "EMode", "Speed", "Z Axis Speed", "Commands Pre" and
                    // "Commands Post" are matched literally there.
                    Name = "EMode",
                    NickName = "EMode",
                    Description = "Extrusion mode.",
                    Optional = true,
                },
                new Param_Number
                {
                    Name = "E cross-section",
                    NickName = "Area",
                    Description = "Cross-sectional area of the bead for 'Crossection Area' mode (mmÂ²).",
                    Optional = true,
                },
                new Param_Number
                {
                    Name = "E width",
                    NickName = "Width",
                    Description = "Extrusion width for 'Auto Width' and 'Static' modes (mm).",
                    Optional = true,
                },
                new Param_Number
                {
                    Name = "E height",
                    NickName = "Height",
                    Description = "Extrusion height for 'Static' mode (mm).",
                    Optional = true,
                },
                new Param_Number
                {
                    Name = "E ratio",
                    NickName = "Ratio",
                    Description = "Width-to-height ratio for 'Auto Ratio' mode.",
                    Optional = true,
                },
                new Param_Number
                {
                    Name = "Flow",
                    NickName = "Flow",
                    Description = "Extrusion multiplier.",
                    Optional = true,
                },
                new Param_Number
                {
                    Name = "Retraction",
                    NickName = "Retract",
                    Description = "Retraction distance to apply after this toolpath (mm).",
                    Optional = true,
                },
                new Param_Number
                {
                    Name = "Speed",
                    NickName = "Speed",
                    Description = "Movement speed for the toolpath (mm/s).",
                    Optional = true,
                },
                new Param_Number
                {
                    Name = "ZHop",
                    NickName = "ZHop",
                    Description = "Z Hop distance for travel moves.",
                    Optional = true,
                },
                new Param_Number
                {
                    Name = "Z Axis Speed",
                    NickName = "ZAxisSpeed",
                    Description = "Speed for Z-axis travel moves (mm/s).",
                    Optional = true,
                },
                new Param_Number
                {
                    Name = "ExtendAtStart",
                    NickName = "ExtendStart",
                    Description = "Distance to extend the toolpath at the start (mm).",
                    Optional = true,
                },
                new Param_Number
                {
                    Name = "ExtendAtEnd",
                    NickName = "ExtendEnd",
                    Description = "Distance to extend the toolpath at the end (mm).",
                    Optional = true,
                },
                new CommandParameter
                {
                    Name = "Commands Pre",
                    NickName = "CmdPre",
                    Description = "Commands to emit before this path.",
                    Optional = true,
                    Access = GH_ParamAccess.list
                },
                new CommandParameter
                {
                    Name = "Commands Post",
                    NickName = "CmdPost",
                    Description = "Commands to emit after this path.",
                    Optional = true,
                    Access = GH_ParamAccess.list
                },
                new Param_Number
                {
                    Name = "Extruder Temperature",
                    NickName = "ExTemp",
                    Description = "Extruder temperature for this toolpath.",
                    Optional = true,
                },
                new Param_Number
                {
                    Name = "Bed Temperature",
                    NickName = "BedTemp",
                    Description = "Bed temperature for this toolpath.",
                    Optional = true,
                },
            };

            // Sections group the toggles: 0 for EMode through Flow, 1 for Retraction and ZHop, 2
            // for Speed and Z Axis Speed, 3 for the extends, 4 for the commands, 5 for the
            // temperatures.
            _menuParameters = new MenuParameterDescriptor[]
            {
                new MenuParameterDescriptor(_allParameters[0], 0),
                new MenuParameterDescriptor(_allParameters[1], 0),
                new MenuParameterDescriptor(_allParameters[2], 0),
                new MenuParameterDescriptor(_allParameters[3], 0),
                new MenuParameterDescriptor(_allParameters[4], 0),
                new MenuParameterDescriptor(_allParameters[5], 0),
                new MenuParameterDescriptor(_allParameters[6], 1),
                new MenuParameterDescriptor(_allParameters[8], 1),
                new MenuParameterDescriptor(_allParameters[7], 2),
                new MenuParameterDescriptor(_allParameters[9], 2),
                new MenuParameterDescriptor(_allParameters[10], 3),
                new MenuParameterDescriptor(_allParameters[11], 3),
                new MenuParameterDescriptor(_allParameters[12], 4),
                new MenuParameterDescriptor(_allParameters[13], 4),
                new MenuParameterDescriptor(_allParameters[14], 5),
                new MenuParameterDescriptor(_allParameters[15], 5),
            };
        }
    }
}
