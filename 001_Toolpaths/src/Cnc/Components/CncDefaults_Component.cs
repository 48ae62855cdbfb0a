/*
 * Gathers machine-level settings and default operation settings into one CncSettingsData object
 * and outputs it wrapped in SettingsGoo. Four fixed inputs are always registered: rapid speed,
 * safe Z, start G-code and end G-code. The seven entries of _allParameters are optional variable
 * inputs. SolveInstance reads each variable input by its Name only when that input is currently
 * present, so any setting without an input keeps a hard-coded default. GetValueListItems supplies
 * the choices for the two strategy inputs.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using System;
using Toolpaths.Cnc.Components.Base;
using Toolpaths.Cnc.Properties;
using Toolpaths.Core;
using Toolpaths.Core.Goo;
using Toolpaths.Core.Parameters;
using Toolpaths.Licensing;
using System.Linq;
using System.Collections.Generic;
using Grasshopper.Kernel.Special;

namespace Toolpaths.Cnc.Components
{
    public class CncDefaults_Component : VariableParameterComponent
    {
        /// <summary>
        /// SolveInstance finds these inputs by their Name strings. If you rename an entry here
        /// without changing the matching string there, that setting silently stays at its default.
        /// </summary>
        private readonly IGH_Param[] _allParameters = new IGH_Param[]
        {
            new Param_Number { Name = "Entry Feedrate", NickName = "EntryFeedrate", Description = "The default feedrate for entry moves (plunge, ramp, etc.) (mm/min).", Optional = true },
            new Param_String { Name = "Entry Strategy", NickName = "Entry", Description = "Default entry strategy for all operations.", Optional = true },
            new Param_String { Name = "Exit Strategy", NickName = "Exit", Description = "Default exit strategy for all operations.", Optional = true },
            new Param_Number { Name = "Extend At Start", NickName = "ExtendStart", Description = "Distance to extend the toolpath at the start.", Optional = true },
            new Param_Number { Name = "Extend At End", NickName = "ExtendEnd", Description = "Distance to extend the toolpath at the end.", Optional = true },
            new Param_Boolean { Name = "Allow Flip Curves", NickName = "AllowFlip", Description = "Allow flipping curve directions during sorting for path optimization.", Optional = true },
            new Param_Boolean { Name = "Sort Curves", NickName = "SortCurves", Description = "Default value for sorting curves within operations.", Optional = true }
        };

        protected override IGH_Param[] AllParameters => _allParameters;

        // Override to specify where mutable parameters start (after Rapid Speed, Safe Z Height, Start G-code and End G-code)
        protected override int FirstMutableInputParamIndex => 4;

        public CncDefaults_Component()
            : base("CNC Defaults", "CNC Defaults", "Defines global settings for a CNC machine.", "Toolpaths", "CNC")
        {
        }

        /// <summary>
        /// Registration order matters. These four inputs take indices 0 to 3, which
        /// FirstMutableInputParamIndex counts, so adding another fixed input means raising that
        /// value too.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Fixed parameters - machine-level settings only
            pManager.AddNumberParameter("Rapid Speed", "RapidSpeed", "The speed for G0 travel moves (mm/min).", GH_ParamAccess.item);
            pManager.AddNumberParameter("Safe Z Height", "SafeZ", "Default safe Z height for travel moves (mm).", GH_ParamAccess.item);
            // Start and End G-code are list inputs, so several text items can be supplied for
            // each.
            pManager.AddTextParameter("Start G-code", "StartG", "G-code to prepend at the very start (default preamble).", GH_ParamAccess.list);
            pManager.AddTextParameter("End G-code", "EndG", "G-code to append at the end of the program.", GH_ParamAccess.list);
            // All four fixed inputs are optional. When one has no data, SolveInstance keeps its
            // ToolpathDefaults value or its preset list.
            pManager[0].Optional = true;
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;

            // Note: Additional parameters like Entry Feedrate, Entry Strategy, etc. are mutable/variable parameters
            // They are not registered here as they're managed by VariableParameterComponent
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Outputs one settings object per solve as an item. Its contents are fixed by the
            // CncSettingsData constructor call in SolveInstance.
            pManager.AddParameter(new SettingsParameter(), "Defaults", "Defaults", "A container for global default settings.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // GetData leaves the ref variable unchanged when the input carries no data, so these
            // values start from ToolpathDefaults and stay that way when nothing is connected.
            double rapidSpeed = ToolpathDefaults.CncRapidSpeed; DA.GetData("Rapid Speed", ref rapidSpeed);
            double safeZ = ToolpathDefaults.ZSafeHeight; DA.GetData("Safe Z Height", ref safeZ);

            // Default feedrate (from variable parameters, or default)
            double defaultFeedrate = 6000.0;
            // Params.Input is checked first because a variable input may not exist on the
            // component. The match is exact and case-sensitive on Name. Without the input, the
            // feedrate stays 6000.
            if (Params.Input.Any(x => x.Name == "Entry Feedrate")) DA.GetData("Entry Feedrate", ref defaultFeedrate);

            // Default strategies
            string defaultEntryStrategy = "Plunge";
            if (Params.Input.Any(x => x.Name == "Entry Strategy")) DA.GetData("Entry Strategy", ref defaultEntryStrategy);

            // Without an Exit Strategy input the value is "None". Without an Entry Strategy input
            // it is "Plunge". Both are the first choice in the matching value list.
            string defaultExitStrategy = "None";
            if (Params.Input.Any(x => x.Name == "Exit Strategy")) DA.GetData("Exit Strategy", ref defaultExitStrategy);

            // Default geometry operations
            double defaultExtendStart = 0.0;
            // Both extend distances default to 0, so the toolpath is not lengthened unless a value
            // is supplied.
            if (Params.Input.Any(x => x.Name == "Extend At Start")) DA.GetData("Extend At Start", ref defaultExtendStart);

            double defaultExtendEnd = 0.0;
            if (Params.Input.Any(x => x.Name == "Extend At End")) DA.GetData("Extend At End", ref defaultExtendEnd);

            // Machine-level settings
            var startGCode = new List<string> { "G17 G21 G90 G40 G49 G80" };
            var endGCode = new List<string> { };
            // These lists are passed to GetDataList to be filled from the list inputs. Before
            // that, the start list holds one preamble line and the end list is empty.
            DA.GetDataList("Start G-code", startGCode);
            DA.GetDataList("End G-code", endGCode);

            // Curve flipping defaults to allowed, while the default for Sort Curves is off.
            bool allowFlipCurves = true;
            if (Params.Input.Any(x => x.Name == "Allow Flip Curves")) DA.GetData("Allow Flip Curves", ref allowFlipCurves);

            // Default value for sorting
            bool defaultSortCurves = false;
            if (Params.Input.Any(x => x.Name == "Sort Curves")) DA.GetData("Sort Curves", ref defaultSortCurves);

            // CncGcodeOutput_Component rebuilds these same defaults (6000, Plunge, None, 0, 0,
            // true, false) when its simulation data has no settings. A change here should be
            // matched there.
            var settingsData = new CncSettingsData(
                rapidSpeed, safeZ, defaultFeedrate,
                defaultEntryStrategy, defaultExitStrategy,
                defaultExtendStart, defaultExtendEnd,
                startGCode, endGCode, allowFlipCurves, defaultSortCurves);

            DA.SetData(0, new SettingsGoo(settingsData));
        }

        protected override Dictionary<string, List<GH_ValueListItem>> GetValueListItems()
        {
            // Keys are input Names, looked up case-insensitively. Each item's second argument is a
            // quoted string expression, so the selected item yields the plain strategy text that
            // SolveInstance passes on unchanged.
            return new Dictionary<string, List<GH_ValueListItem>>(StringComparer.InvariantCultureIgnoreCase)
            {
                {
                    "Entry Strategy",new List<GH_ValueListItem>
                    {
                        new GH_ValueListItem("Plunge", "\"Plunge\""),
                        new GH_ValueListItem("Ramp", "\"Ramp\"")
                    }
                },
                {
                    "Exit Strategy",new List<GH_ValueListItem>
                    {
                        new GH_ValueListItem("None", "\"None\""),
                        new GH_ValueListItem("Ramp", "\"Ramp\"")
                    }
                }
            };
        }

        protected override System.Drawing.Bitmap Icon => Resources.CNC_Defaults_icon;
        /// <summary>
        /// Grasshopper saves this GUID in definition files to identify the component. Changing it
        /// breaks documents that already use the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("a2d5a8a0-a8b1-4f33-8a1a-2b3b4b5b6b7d");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
    }
}
