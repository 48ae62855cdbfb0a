/*
 * Builds a single FDM command bundle from whichever optional inputs are present. No inputs are
 * registered here. The five possible parameters are offered through AllParameters to the
 * AutoValueListInput base, and SolveInstance looks each one up by name, since any may be missing.
 * Each present, valid value adds one command, in the order extruder temperature, bed temperature,
 * pause, comment, custom G-code. The resulting list is wrapped in a CommandGoo tagged "FDM", even
 * when it is empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Toolpaths;
using Toolpaths.Core.Goo;

namespace Toolpaths.Fdm.Components
{
    public class FdmCommand_Component : Toolpaths.Core.Components.Base.AutoValueListInput
    {
        /// <summary>
        /// Static parameter instances describing every possible input. Their Name strings must
        /// match the names SolveInstance queries exactly, or that input is silently ignored.
        /// </summary>
        private static readonly IGH_Param[] _allParameters = new IGH_Param[]
        {
            new Param_Number { Name = "Extruder Temperature", NickName = "T", Description = "Extruder temperature (°C). If present, issues a wait-for-temp command.", Optional = true },
            new Param_Number { Name = "Bed Temperature", NickName = "BedT", Description = "Bed temperature (°C). If present, issues a wait-for-bed-temp command.", Optional = true },
            new Param_Number { Name = "Pause Seconds", NickName = "Pause", Description = "Pause duration in seconds (G4).", Optional = true },
            new Param_String { Name = "Comment", NickName = "Comment", Description = "Inline comment.", Optional = true },
            new Param_String { Name = "Custom G-code", NickName = "G", Description = "Raw G-code to pass through.", Optional = true }
        };

        protected override IGH_Param[] AllParameters => _allParameters;
        protected override int FirstMutableInputParamIndex => 0;

        public FdmCommand_Component()
            : base(name: "FDM Command", nickname: "FdmCmd",
                  description: "Creates FDM-specific commands inferred from optional inputs.",
                  category: "Toolpaths", subCategory: "FDM")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // The only output is a single command bundle carried by the Core CommandParameter
            // type.
            pManager.AddParameter(new Toolpaths.Core.Parameters.CommandParameter(), "Command", "Cmd", "Command bundle", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Build commands based on provided params
            var commands = new List<Toolpaths.Core.ICommand>();

            // Extruder Temperature
            object inputValue = null;
            // The name check comes first, so GetData is only asked for an input that is currently
            // on the component.
            if (Params.Input.Any(p => p.Name == "Extruder Temperature") && DA.GetData("Extruder Temperature", ref inputValue))
            {
                // GetData into an object gives the goo itself; its plain value is what is tested below.
                if (inputValue is IGH_Goo goo) inputValue = goo.ScriptVariable();
                // Values of zero or below, or values that are not doubles after unwrapping, add no
                // command. A temperature of 0 is therefore skipped.
                if (inputValue is double temp && temp > 0)
                {
                    commands.Add(new Toolpaths.Core.SetTemperatureCommand(temp, "Extruder Temp", true));
                }
            }

            inputValue = null;
            if (Params.Input.Any(p => p.Name == "Bed Temperature") && DA.GetData("Bed Temperature", ref inputValue))
            {
                if (inputValue is IGH_Goo goo) inputValue = goo.ScriptVariable();
                // Same rule as the extruder: only a positive double adds a bed temperature
                // command.
                if (inputValue is double bedTemp && bedTemp > 0)
                {
                    commands.Add(new Toolpaths.Core.SetBedTemperatureCommand(bedTemp, "Bed Temp", true));
                }
            }

            // Pause
            inputValue = null;
            if (Params.Input.Any(p => p.Name == "Pause Seconds") && DA.GetData("Pause Seconds", ref inputValue))
            {
                if (inputValue is IGH_Goo goo) inputValue = goo.ScriptVariable();
                // A pause of 0 seconds or less adds no pause command.
                if (inputValue is double pauseSeconds && pauseSeconds > 0)
                {
                    commands.Add(new Toolpaths.Core.PauseCommand(pauseSeconds, "Pause"));
                }
            }

            // Comment
            inputValue = null;
            if (Params.Input.Any(p => p.Name == "Comment") && DA.GetData("Comment", ref inputValue))
            {
                if (inputValue is IGH_Goo goo) inputValue = goo.ScriptVariable();
                // Empty or whitespace-only comments are skipped.
                if (inputValue is string comment && !string.IsNullOrWhiteSpace(comment))
                {
                    commands.Add(new Toolpaths.Core.CommentCommand(comment, ""));
                }
            }

            // Custom G-code
            inputValue = null;
            if (Params.Input.Any(p => p.Name == "Custom G-code") && DA.GetData("Custom G-code", ref inputValue))
            {
                if (inputValue is IGH_Goo goo) inputValue = goo.ScriptVariable();
                // Blank G-code text is skipped. Otherwise the text is wrapped unchanged in a
                // CustomCodeCommand tagged "FDM".
                if (inputValue is string gcode && !string.IsNullOrWhiteSpace(gcode))
                {
                    commands.Add(new Toolpaths.Core.CustomCodeCommand(gcode, "FDM", ""));
                }
            }

            // Set even when no input produced a command, so downstream components receive an empty
            // bundle rather than nothing.
            DA.SetData(0, new Toolpaths.Core.Goo.CommandGoo(commands, "FDM"));
        }

        protected override System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<GH_ValueListItem>> GetValueListItems()
        {
            // No ValueList inputs; return empty mapping
            return new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<GH_ValueListItem>>();
        }

        protected override Bitmap Icon => Toolpaths.Fdm.Properties.Resources.FDM_command_icon;
        public override Guid ComponentGuid => new Guid("1c32a9d0-3b3f-4d51-9a3a-b0f4a2c6f413");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
    }
}
