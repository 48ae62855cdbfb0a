/*
 * Builds one CNC operation from a list of toolpaths, a required tool number and whichever optional
 * inputs are currently on the component. The _allParameters catalogue lists every possible input.
 * In SolveInstance, each optional entry whose Name matches a present input is read into a
 * case-insensitive settings dictionary keyed by that Name, with Grasshopper goo unwrapped to plain
 * values. WorkOffset defaults to 54, and non-positive feedrates produce warnings that do not block
 * output. The toolpaths and settings are wrapped as OperationData inside an OperationGoo.
 * GetValueListItems supplies fixed choices for the Entry and Exit inputs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Toolpaths.Cnc.Components.Base;
using Toolpaths.Core.Goo;
using Toolpaths.Core.Parameters;

namespace Toolpaths.Cnc.Components
{
    /// <summary>
    /// Creates a CNC operation that groups toolpaths by tool number and settings.
    /// </summary>
    public class CncOperation_Component : VariableParameterComponent
    {
        /// <summary>
        /// Each Name here becomes the settings key its value is stored under, so renaming an entry
        /// changes the key in the operation. Tool Number is the only non-optional entry and is read
        /// separately in SolveInstance.
        /// </summary>
        private readonly IGH_Param[] _allParameters = new IGH_Param[]
        {
            new Param_Integer { Name = "Tool Number", NickName = "ToolNum", Description = "The number of the tool to use for this operation.", Optional = false },
            new Param_String { Name = "Entry", NickName = "Entry", Description = "Default entry strategy for all toolpaths in this operation.", Optional = true },
            new Param_String { Name = "Exit", NickName = "Exit", Description = "Default exit strategy for all toolpaths in this operation.", Optional = true },
            new Param_Integer { Name = "Holder Index", NickName = "HolderIdx", Description = "Index of the holder to use from the Tool Library. 0 for no holder.", Optional = true },
            new Param_Integer { Name = "WorkOffset", NickName = "WorkOffset", Description = "The work offset number (e.g., 54 for G54). Defaults to 54.", Optional = true },
            new Param_Point { Name = "Work Offset Point", NickName = "WorkOffsetPt", Description = "The point location for the work offset (G54, etc.).", Optional = true },
            new Param_Number { Name = "SpindleSpeed", NickName = "Spindle", Description = "Spindle speed (RPM).", Optional = true },
            new Param_String { Name = "Name", NickName = "Name", Description = "Name for this operation.", Optional = true },
            new Param_Number { Name = "Feedrate", NickName = "Feedrate", Description = "Feedrate for all toolpaths in this operation (mm/min).", Optional = true },
            new Param_Number { Name = "EntryFeedrate", NickName = "EntryFeedrate", Description = "Feedrate for entry moves in this operation (mm/min).", Optional = true },
            new Param_Point { Name = "Retract Reference", NickName = "RetractRef", Description = "An absolute reference point defining a minimum Z height for linking moves.", Optional = true },
            new Param_Number { Name = "RampAngle", NickName = "RampAngle", Description = "Default angle for entry/exit ramps in degrees.", Optional = true },
            new Param_Number { Name = "RampLength", NickName = "RampLength", Description = "Default length for entry/exit ramps.", Optional = true },
            new Param_Boolean { Name = "Sort Curves", NickName = "Sort", Description = "Sort curves to minimize travel distance.", Optional = true },
            new Param_Number { Name = "ExtendAtStart", NickName = "ExtendStart", Description = "Distance to extend the toolpath at the start.", Optional = true },
            new Param_Number { Name = "ExtendAtEnd", NickName = "ExtendEnd", Description = "Distance to extend the toolpath at the end.", Optional = true }
        };

        protected override IGH_Param[] AllParameters => _allParameters;
        /// <summary>
        /// Inputs 0 and 1 are Toolpaths and Tool Number, registered below; 2 is the position just
        /// after them.
        /// </summary>
        protected override int FirstMutableInputParamIndex => 2;

        public CncOperation_Component()
            : base("CNC Operation", "CNC Operation", "Groups toolpaths into a single operation with a specific tool.", "Toolpaths", "CNC")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new ToolpathParameter(), "Toolpaths", "T", "A list of CNC toolpaths to include in the operation.", GH_ParamAccess.list);
            pManager.AddIntegerParameter("Tool Number", "ToolNum", "The number of the tool to use for this operation.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new OperationParameter(), "Operation", "O", "The created CNC operation.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var toolpathGoos = new List<ToolpathGoo>();
            // A missing or empty toolpath list produces a warning and no Operation output.
            if (!DA.GetDataList("Toolpaths", toolpathGoos) || toolpathGoos.Count == 0)
            {
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No toolpaths provided for this operation.");
                return;
            }

            // Keys are case-insensitive, so later lookups such as "workoffset" still find the
            // "WorkOffset" entry.
            var settings = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
            
            int toolNum = -1;
            if (DA.GetData("Tool Number", ref toolNum))
            {
                settings["Tool Number"] = toolNum;
            }
            else
            {
                // Without a tool number no operation is output.
                this.AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tool Number is required for an operation.");
                return;
            }

            // Read optional parameters that are currently present as inputs
            foreach (var param in AllParameters)
            {
                // Inputs are matched by Name, not NickName. An optional input that is present but
                // has no data adds no key, so its setting stays absent rather than null.
                if (param.Optional && Params.Input.Any(x => x.Name == param.Name))
                {
                    object value = null;
                    if (DA.GetData(param.Name, ref value))
                    {
                        // If it is a Goo, unwrap it properly
                        if (value is IGH_Goo goo)
                        {
                            // ScriptVariable unwraps the goo to its underlying value, for example
                            // GH_Number to double and GH_Point to Point3d. The double checks for
                            // the feedrates below depend on this unwrapping.
                            settings[param.Name] = goo.ScriptVariable();
                        }
                        else
                        {
                            settings[param.Name] = value;
                        }
                    }
                }
            }
            
            // Ensure WorkOffset has a default
            if (!settings.ContainsKey("WorkOffset"))
            {
                // 54 stands for G54, as the WorkOffset input describes. With that input absent or
                // empty, settings["WorkOffset"] is set to 54.
                settings["WorkOffset"] = 54;
            }

            var warnings = new List<string>();
            // A feedrate is checked only when it is stored as a double. For example, Feedrate 0 or
            // EntryFeedrate -5 adds a warning, but the operation is still output with the value
            // unchanged.
            if (settings.TryGetValue("EntryFeedrate", out var efObj) && efObj is double ef)
            {
                if (ef <= 0.0) warnings.Add("EntryFeedrate <= 0; using default feedrate during entry.");
            }
            if (settings.TryGetValue("Feedrate", out var fObj) && fObj is double f)
            {
                if (f <= 0.0) warnings.Add("Feedrate <= 0; builder will fallback to defaults.");
            }
            foreach (var msg in warnings) this.AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, msg);

            var operationData = new OperationData(toolpathGoos, settings);
            var operationGoo = new OperationGoo(operationData);
            DA.SetData("Operation", operationGoo);
        }

        protected override Bitmap Icon => global::Toolpaths.Cnc.Properties.Resources.CNC_operation_icon;

        /// <summary>
        /// Each item pairs a display name with a quoted string expression. The keys match the Entry
        /// and Exit parameter Names, and lookups ignore case.
        /// </summary>
        protected override Dictionary<string, List<GH_ValueListItem>> GetValueListItems()
        {
            return new Dictionary<string, List<GH_ValueListItem>>(StringComparer.InvariantCultureIgnoreCase)
            {
                { "Entry", new List<GH_ValueListItem> { new GH_ValueListItem("Plunge", "\"Plunge\""), new GH_ValueListItem("Ramp", "\"Ramp\"") } },
                { "Exit", new List<GH_ValueListItem> { new GH_ValueListItem("None", "\"None\""), new GH_ValueListItem("Ramp", "\"Ramp\"") } }
            };
        }

        /// <summary>
        /// Grasshopper uses this GUID to match saved definitions to the component, so changing it
        /// breaks existing files.
        /// </summary>
        public override System.Guid ComponentGuid => new System.Guid("e6d3b7a0-a8c1-4f33-8a1a-2b3b4b5b6b7c");
        public override GH_Exposure Exposure => GH_Exposure.primary;
    }
}
