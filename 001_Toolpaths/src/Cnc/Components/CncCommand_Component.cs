/*
 * Grasshopper component that turns up to five optional inputs into one `CommandGoo` bundle of CNC
 * commands. The inputs are declared in a static array that the base class reads through
 * `AllParameters`, and each input is read only when a parameter with that name is currently on the
 * component. Commands are always added in the same order (comment, spindle on, spindle off, pause,
 * custom code), whatever order the inputs appear in. When nothing usable is given, the bundle is
 * empty.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Toolpaths.Core.Goo;
using Toolpaths.Core;
using Toolpaths.Core.Parameters;
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper;
using Toolpaths.Core.Components.Base;

namespace Toolpaths.Cnc.Components
{
    /// <summary>
    /// Creates CNC-specific commands inferred from optional inputs (spindle, pause, comment, custom gcode).
    /// </summary>
    public class CncCommand_Component : AutoValueListInput
    {
        public CncCommand_Component() : base("CNC Command", "CncCmd", "Creates CNC-specific commands inferred from optional inputs.", "Toolpaths", "CNC") { }

        protected override Grasshopper.Kernel.IGH_Param[] AllParameters => _allParameters;

        protected override int FirstMutableInputParamIndex => 0; // no static params; all optional

        /// <summary>
        /// The names here must match the strings looked up in `SolveInstance`, because inputs are
        /// found by name, not by index.
        /// </summary>
        private static readonly IGH_Param[] _allParameters = new IGH_Param[]
        {
            new Param_Number { Name = "Spindle RPM", NickName = "RPM", Description = "If present and > 0, turns spindle on with given RPM.", Optional = true },
            new Param_Boolean { Name = "Spindle Off", NickName = "Off", Description = "If present and true, turns spindle off.", Optional = true },
            new Param_Number { Name = "Pause Seconds", NickName = "Pause", Description = "Pause duration in seconds (G4).", Optional = true },
            new Param_String { Name = "Comment", NickName = "Comment", Description = "Inline comment.", Optional = true },
            new Param_String { Name = "Custom G-code", NickName = "G", Description = "Raw G-code to pass through.", Optional = true }
        };

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // No-op: inputs are provided declaratively via AllParameters
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // This is the only output, at index 0, which `SetData(0, ...)` writes to.
            pManager.AddParameter(new CommandParameter(), "Command", "Cmd", "Command bundle", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var commands = new List<ICommand>();

            // `tmp` is set back to null before each read so that a failed `GetData` cannot leave
            // the previous input's value in place.
            object? tmp = null;
            // Inputs arrive as goo (GH_Number, GH_String, ...): the checks below read its plain value.
            object? Plain(object? goo) => (goo as Grasshopper.Kernel.Types.IGH_Goo)?.ScriptVariable() ?? goo;

            // Comment
            if (Params.Input.Any(p => p.Name == "Comment") && DA.GetData("Comment", ref tmp))
            {
                // Null, non-string and whitespace-only comments add no command.
                if (Plain(tmp) is string comment && !string.IsNullOrWhiteSpace(comment))
                {
                    commands.Add(new CommentCommand(comment));
                }
            }

            // Spindle On
            tmp = null;
            // The value must unwrap to a double, and zero or negative values add nothing;
            // `Math.Round` rounds half to even, so 1199.6 gives 1200 and 2.5 gives 2.
            if (Params.Input.Any(p => p.Name == "Spindle RPM") && DA.GetData("Spindle RPM", ref tmp) && Plain(tmp) is double rpm)
            {
                if (rpm > 0)
                {
                    commands.Add(new SetSpindleCommand(true, (int)Math.Round(rpm), "Spindle On"));
                }
            }

            // Spindle Off
            tmp = null;
            // If both RPM and Off are given, both commands are emitted, spindle on first and then
            // off.
            if (Params.Input.Any(p => p.Name == "Spindle Off") && DA.GetData("Spindle Off", ref tmp) && Plain(tmp) is bool off && off)
            {
                commands.Add(new SetSpindleCommand(false, 0, "Spindle Off"));
            }

            // Pause
            tmp = null;
            // A pause of zero or less adds no command.
            if (Params.Input.Any(p => p.Name == "Pause Seconds") && DA.GetData("Pause Seconds", ref tmp) && Plain(tmp) is double sec)
            {
                if (sec > 0) commands.Add(new PauseCommand(sec, "Pause"));
            }

            // Custom G-code
            tmp = null;
            if (Params.Input.Any(p => p.Name == "Custom G-code") && DA.GetData("Custom G-code", ref tmp))
            {
                if (Plain(tmp) is string code && !string.IsNullOrWhiteSpace(code))
                {
                    // The code is passed on unchanged; the compiler later splits and trims it line
                    // by line.
                    commands.Add(new CustomCodeCommand(code, "CNC"));
                }
            }

            // Output is always set, even with an empty list.
            DA.SetData(0, new CommandGoo(commands, "CNC"));
        }

        protected override Dictionary<string, List<GH_ValueListItem>> GetValueListItems()
        {
            // No value lists; all inputs are optional and inferred.
            return new Dictionary<string, List<GH_ValueListItem>>();
        }

        protected override System.Drawing.Bitmap Icon => Toolpaths.Cnc.Properties.Resources.CNC_command_icon;
        /// <summary>
        /// Grasshopper identifies saved instances of this component by this GUID, so it must stay
        /// the same.
        /// </summary>
        public override Guid ComponentGuid => new Guid("0b3f5a6d-5e4b-4b5a-a5a8-1a2c3d4e5f60");
        public override GH_Exposure Exposure => GH_Exposure.primary;
    }
}
