/*
 * Builds an FDM machine settings object from optional inputs that the user turns on and off
 * through the component's right-click menu, and emits it wrapped as a single SettingsGoo. The
 * constructor fixes a menu catalogue of parameters grouped into sections, and the menu shows each
 * entry checked when an input with that name is registered. Toggling an entry registers or
 * unregisters the input and re-solves the component. SolveInstance collects whatever inputs exist
 * into a dictionary keyed by parameter name, and falls back to a hard-coded default for every
 * setting that is absent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using System.Windows.Forms;
using Toolpaths.Core.Goo;
using Toolpaths.Core.Parameters;

namespace Toolpaths.Fdm.Components
{
    /// <summary>
    /// The input side starts empty and changes only through the context menu, never through the
    /// zoomable-UI insert and remove buttons.
    /// </summary>
    public class FdmDefaults_Component : GH_Component, IGH_VariableParameterComponent
    {
        /// <summary>
        /// Holds the menu entries in display order, which also sets the order in which toggled-on
        /// inputs are placed on the component. Each entry keeps one parameter instance that is
        /// registered again every time it is switched on.
        /// </summary>
        private readonly MenuParameterDescriptor[] _menuParameters;

        public FdmDefaults_Component()
            : base("FDM Defaults", "FdmDefaults", "Defines global default settings for an FDM machine.", "Toolpaths", "FDM")
        {
            // Section numbers only control where menu separators fall, so entries sharing a number
            // must stay next to each other in the array.
            _menuParameters = new[]
            {
                new MenuParameterDescriptor(new Param_Integer { Name = "EMode", NickName = "EMode", Description = "Default extrusion mode (0=Standard, 1=Auto, 2=Auto Ratio, 3=Static, 4=No Extrusion).", Optional = true }, section: 0),

                new MenuParameterDescriptor(new Param_Number { Name = "Init Z Height", NickName = "initZ", Description = "The global safe Z height for initial and final moves.", Optional = true }, section: 1),
                new MenuParameterDescriptor(new Param_Number { Name = "Z-Hop Height", NickName = "ZHop", Description = "The height for Z-hop moves between toolpaths.", Optional = true }, section: 1),
                new MenuParameterDescriptor(new Param_Number { Name = "Min Z-Hop Height", NickName = "ZHopMin", Description = "Absolute minimum Z height (mm) that Z-hop moves should reach.", Optional = true }, section: 1),
                new MenuParameterDescriptor(new Param_Number { Name = "Max Z-Hop Height", NickName = "ZHopMax", Description = "Absolute maximum Z height (mm) that Z-hop moves should reach.", Optional = true }, section: 1),

                new MenuParameterDescriptor(new Param_Number { Name = "Speed", NickName = "Speed", Description = "Default printing speed for extrusion moves (mm/s).", Optional = true }, section: 2),
                new MenuParameterDescriptor(new Param_Number { Name = "Rapid Speed", NickName = "RapidSpeed", Description = "The speed for rapid (G0) moves (mm/s).", Optional = true }, section: 2),
                new MenuParameterDescriptor(new Param_Number { Name = "Z Axis Speed", NickName = "ZAxisSpeed", Description = "The speed for Z-hop travel moves (mm/s).", Optional = true }, section: 2),

                new MenuParameterDescriptor(new Param_Number { Name = "Extruder Temperature", NickName = "Temp", Description = "The target temperature for the extruder.", Optional = true }, section: 3),
                new MenuParameterDescriptor(new Param_Number { Name = "Bed Temperature", NickName = "BedTemp", Description = "The target temperature for the bed.", Optional = true }, section: 3),

                new MenuParameterDescriptor(new Param_Number { Name = "Filament Diameter", NickName = "FilamentDia", Description = "The diameter of the FDM filament (mm).", Optional = true }, section: 4),
                new MenuParameterDescriptor(new Param_Number { Name = "Nozzle Diameter", NickName = "NozzleDia", Description = "The diameter of the nozzle (mm).", Optional = true }, section: 4),

                new MenuParameterDescriptor(new Param_Number { Name = "Heightfield Resolution", NickName = "HFRes", Description = "Cell size (mm) for adaptive heightfield sampling.", Optional = true }, section: 5),
                new MenuParameterDescriptor(new Param_Number { Name = "Meshing Resolution", NickName = "MeshRes", Description = "Resolution for meshing intermediate samples.", Optional = true }, section: 5),
                new MenuParameterDescriptor(new Param_Number { Name = "Min Layer Height", NickName = "Hmin", Description = "Absolute minimum layer height (mm). Samples below this are degenerate (no extrusion in minimal policy). 0 = use default (Nozzle A- factor).", Optional = true }, section: 5),
                new MenuParameterDescriptor(new Param_Number { Name = "Max Layer Height", NickName = "Hmax", Description = "Absolute maximum layer height (mm). In Auto mode, extrusion is limited to achieve this height. 0 = use default (~2.5A- nozzle).", Optional = true }, section: 5),

                new MenuParameterDescriptor(new Param_Boolean { Name = "Allow Flip Curves", NickName = "AllowFlip", Description = "Allow flipping curve directions during sorting for path optimization.", Optional = true }, section: 6),
                new MenuParameterDescriptor(new Param_Boolean { Name = "Sort Curves", NickName = "SortCurves", Description = "Sort toolpaths within each operation to minimize travel moves.", Optional = true }, section: 6),

                new MenuParameterDescriptor(new Param_String { Name = "Start G-code", NickName = "StartG", Description = "G-code to prepend at the very start of the file.", Optional = true }, section: 7),
                new MenuParameterDescriptor(new Param_String { Name = "End G-code", NickName = "EndG", Description = "G-code to append at the very end of the file.", Optional = true }, section: 7),

                new MenuParameterDescriptor(new Param_Boolean { Name = "Home Before Print", NickName = "Home", Description = "If true, home all axes (G28) before printing.", Optional = true }, section: 8),
                new MenuParameterDescriptor(new Param_Integer { Name = "E Pos (Abs/Rel)", NickName = "EPos", Description = "Extruder E-axis mode (0=M82 Absolute, 1=M83 Relative).", Optional = true }, section: 8),
                new MenuParameterDescriptor(new Param_Number { Name = "Retraction", NickName = "Retraction", Description = "Default retraction distance (mm).", Optional = true }, section: 9),
                new MenuParameterDescriptor(new Param_Number { Name = "Retraction Extra Restart", NickName = "RetExtra", Description = "Extra filament to push on unretract (mm).", Optional = true }, section: 9),
                new MenuParameterDescriptor(new Param_Number { Name = "Retraction Speed", NickName = "RetSpeed", Description = "Retraction speed (mm/s).", Optional = true }, section: 9),
                new MenuParameterDescriptor(new Param_Number { Name = "Unretraction Speed", NickName = "UnretSpeed", Description = "Unretraction speed (mm/s). Uses retraction speed if not provided.", Optional = true }, section: 9),

            };
        }

        /// <summary>
        /// No inputs are registered here, so a new component has none until the user checks menu
        /// entries.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager) { }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new SettingsParameter(), "Defaults", "Defaults", "The FDM machine default settings.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Inputs are looked up by their Name, which must match the string keys used further down
        /// exactly, apart from letter case.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Keys ignore case, so a lookup such as "speed" finds the "Speed" input. Inputs that
            // are not registered, or that receive no data, leave no key, and their setting falls
            // back to its default.
            var data = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);

            foreach (var p in Params.Input)
            {
                // Only the Start and End G-code inputs are switched to list access, and
                // AddRemoveParameter does that when it registers them. Each of them is therefore
                // stored as a List<string> of lines.
                if (p.Access == GH_ParamAccess.list)
                {
                    var list = new List<string>();
                    DA.GetDataList(p.Name, list);
                    data[p.Name] = list;
                }
                else
                {
                    // For item inputs the value is unwrapped from its goo through ScriptVariable,
                    // so the dictionary holds plain values such as a double, int, bool or string
                    // rather than Grasshopper wrappers.
                    object individual = null;
                    if (DA.GetData(p.Name, ref individual))
                    {
                        if (individual is IGH_Goo goo)
                            data[p.Name] = goo.ScriptVariable();
                        else
                            data[p.Name] = individual;
                    }
                }
            }

            // Every lookup below uses the same pattern: the registered value if present, otherwise
            // the literal default. Each unboxing cast requires the stored object to be exactly
            // that type, so an int reaching a double setting would throw here.
            double rapidSpeed = data.TryGetValue("Rapid Speed", out var vRapid) ? (double)vRapid : 200.0;
            double speed = data.TryGetValue("Speed", out var vSpeed) ? (double)vSpeed : 100.0;
            double initZHeight = data.TryGetValue("Init Z Height", out var vInitZ) ? (double)vInitZ : 20.0;
            double temp = data.TryGetValue("Extruder Temperature", out var vTemp) ? (double)vTemp : 0.0;
            double bedTemp = data.TryGetValue("Bed Temperature", out var vBed) ? (double)vBed : 0.0;
            double zHopHeight = data.TryGetValue("Z-Hop Height", out var vZHop) ? (double)vZHop : 0.0;
            double zHopMin    = data.TryGetValue("Min Z-Hop Height", out var vZHopMin) ? (double)vZHopMin : 0.0;
            double zHopMax    = data.TryGetValue("Max Z-Hop Height", out var vZHopMax) ? (double)vZHopMax : 0.0;
            // Prefers the "Z Axis Speed" input. Failing that, it reads an input named "Z-Hop
            // Speed", which the menu never creates. Failing both, it uses 6.0.
            double zAxisSpeed = data.TryGetValue("Z Axis Speed", out var vZAxis) ? (double)vZAxis
                              : data.TryGetValue("Z-Hop Speed", out var vZHopLegacy) ? (double)vZHopLegacy
                              : 6.0;
            double filamentDiameter = data.TryGetValue("Filament Diameter", out var vFD) ? (double)vFD : 1.75;
            double nozzleDiameter = data.TryGetValue("Nozzle Diameter", out var vND) ? (double)vND : 0.4;
            int eMode = data.TryGetValue("EMode", out var vEMode) ? (int)vEMode : 0;
            int ePos = data.TryGetValue("E Pos (Abs/Rel)", out var vEPos) ? (int)vEPos : 0;
            double heightfieldResolution = data.TryGetValue("Heightfield Resolution", out var vHF) ? (double)vHF : 1.0;
            double meshingResolution = data.TryGetValue("Meshing Resolution", out var vMR) ? (double)vMR : 1.0;
            double hmin = data.TryGetValue("Min Layer Height", out var vHmin) ? (double)vHmin : 0.0;
            double hmax = data.TryGetValue("Max Layer Height", out var vHmax) ? (double)vHmax : 0.0;
            // A missing input and a value that is not a List<string> both give an empty list, so
            // the settings always receive a non-null G-code list.
            var startGCode = data.TryGetValue("Start G-code", out var vStart) ? vStart as List<string> ?? new List<string>() : new List<string>();
            var endGCode = data.TryGetValue("End G-code", out var vEnd) ? vEnd as List<string> ?? new List<string>() : new List<string>();
            bool allowFlipCurves = data.TryGetValue("Allow Flip Curves", out var vFlip) ? (bool)vFlip : true;
            bool sortCurves = data.TryGetValue("Sort Curves", out var vSort) ? (bool)vSort : true;
            bool homeBeforePrint = data.TryGetValue("Home Before Print", out var vHome) ? (bool)vHome : false;
            double retractDistanceMm = data.TryGetValue("Retraction", out var vRetract) ? (double)vRetract : 0.0;
            double unretractExtraMm  = data.TryGetValue("Retraction Extra Restart", out var vUnretExtra) ? (double)vUnretExtra : 0.0;
            double retractionSpeed = data.TryGetValue("Retraction Speed", out var vRetSpeed) ? (double)vRetSpeed : 30.0;
            double unretractionSpeed = data.TryGetValue("Unretraction Speed", out var vUnretSpeed) ? (double)vUnretSpeed : 0.0;

            // Only 0 and 1 are valid E-axis modes, so any other value, for example 3 or -1, is
            // reset to 0 before it is cast to EPosMode.
            if (ePos < 0 || ePos > 1) ePos = 0;

            // The fixed-literal arguments here (the extrusion ratio of one seventh, the length
            // factor of 4, the ZHop keyword and the zero-valued retract fields) are not exposed as
            // inputs. The user-controlled retraction, flip and sort values go in through the
            // retractDistanceMm, unretractExtraMm, retractionSpeed, unretractionSpeed, allowFlip
            // and sort arguments.
            var fdmDefaults = new Toolpaths.Core.FdmSettingsData(
                kRapidSpeed: rapidSpeed,
                kSpeed: speed,
                initZHeight: initZHeight,
                temp: temp,
                bedTemp: bedTemp,
                safeZHeight: zHopHeight,
                kZAxisSpeed: zAxisSpeed,
                filamentDiameter: filamentDiameter,
                nozzleDiameter: nozzleDiameter,
                eMode: eMode,
                zHopMode: "ZHop",
                zHopKeyword: "ZHop",
                heightfieldResolution: heightfieldResolution,
                layerHeightAdjustment: 0.0,
                allowFlipCurves: true,
                sortCurves: true,
                extrusionRatio: 1.0 / 7.0,
                extrusionLengthFactor: 4.0,
                specificSpeedActive: true,
                retractDistance: 0.0,
                unretractExtra: 0.0,
                retractSpeed: 0.0,
                unretractSpeed: 0.0,
                startGCode: startGCode,
                endGCode: endGCode,
                allowFlip: allowFlipCurves,
                sort: sortCurves,
                ePos: (Toolpaths.Core.EPosMode)ePos,
                retractDistanceMm: retractDistanceMm,
                unretractExtraMm: unretractExtraMm,
                retractionSpeed: retractionSpeed,
                unretractionSpeed: unretractionSpeed,
                zHopMin: zHopMin,
                zHopMax: zHopMax,
                homeBeforePrint: homeBeforePrint,
                minLayerHeightMm: hmin,
                maxLayerHeightMm: hmax,
                meshingResolutionMm: meshingResolution);

            // Also writes the meshing resolution directly onto the property after construction.
            fdmDefaults.MeshingResolutionMm = meshingResolution;

            // Output index 0 is the single Defaults parameter registered in RegisterOutputParams.
            DA.SetData(0, new SettingsGoo(fdmDefaults));
        }

        protected override Bitmap Icon => Properties.Resources.FDM_Defaults_icon;
        public override Guid ComponentGuid => new Guid("a1d5a8a0-a8b1-4f33-8a1a-2b3b4b5b6b8e");
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        // --- IGH_VariableParameterComponent (menu only; parameters are not user-variable) ---

        public bool CanInsertParameter(GH_ParameterSide side, int index) => false;
        /// <summary>
        /// Returning false for both sides keeps the input list fixed except through
        /// AddRemoveParameter.
        /// </summary>
        public bool CanRemoveParameter(GH_ParameterSide side, int index) => false;
        public IGH_Param CreateParameter(GH_ParameterSide side, int index) => null;
        public bool DestroyParameter(GH_ParameterSide side, int index) => false;
        /// <summary>
        /// Nothing needs re-syncing here, since the inputs are the menu's own parameter instances
        /// with their names and nicknames already set.
        /// </summary>
        public void VariableParameterMaintenance() { }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            // Separates the base component items from the parameter toggles.
            Menu_AppendSeparator(menu);

            // A value of -1 means no entry has been appended yet, so no separator goes before the
            // first toggle.
            int currentSection = -1;
            foreach (var menuParam in _menuParameters)
            {
                // A separator is added whenever the section number changes between consecutive
                // entries. With sections 0, 1, 1 this gives one separator, between the first and
                // second items.
                if (currentSection != -1 && menuParam.Section != currentSection)
                {
                    Menu_AppendSeparator(menu);
                }
                var param = menuParam.Parameter;
                // The checkmark reflects whether an input with the same name is currently
                // registered, so it stays correct after the document is reloaded as well.
                bool isChecked = Params.Input.Any(p => p.Name == param.Name);
                // The lambda captures this iteration's param, so each menu item toggles its own
                // parameter.
                Menu_AppendItem(menu, param.Name, (s, e) => { AddRemoveParameter(param); }, true, isChecked);
                currentSection = menuParam.Section;
            }
        }

        /// <summary>
        /// Toggles one menu parameter. If it is registered it is unregistered; otherwise it is
        /// inserted at a position that keeps the inputs in the same relative order as
        /// _menuParameters. Either way the solution is expired so the output is rebuilt.
        /// </summary>
        private void AddRemoveParameter(IGH_Param paramToAddRemove)
        {
            if (Params.Input.Any(p => p.Name == paramToAddRemove.Name))
            {
                // Matches by name rather than by reference, so whichever registered input carries
                // that name is the one removed.
                Params.UnregisterInputParameter(Params.Input.First(p => p.Name == paramToAddRemove.Name), true);
            }
            else
            {
                // Falls back to appending at the end if the name is not found in the menu
                // catalogue.
                int registerPos = Params.Input.Count;
                for (int i = 0; i < _menuParameters.Length; i++)
                {
                    if (_menuParameters[i].Parameter.Name == paramToAddRemove.Name)
                    {
                        // Find the first preceding parameter that is actually in the list.
                        int precedingIndexInInput = -1;
                        // Walks backwards through the catalogue to find the nearest earlier entry
                        // that is currently an input. Example: with the catalogue EMode, Init Z
                        // Height, Z-Hop Height and the inputs [EMode, Z-Hop Height], adding Init Z
                        // Height finds EMode at input index 0, so it is inserted at 1.
                        for (int j = i - 1; j >= 0; j--)
                        {
                            var precedingParam = _menuParameters[j].Parameter;
                            int idx = Params.Input.FindIndex(p => p.Name == precedingParam.Name);
                            if (idx != -1)
                            {
                                precedingIndexInInput = idx;
                                break;
                            }
                        }
                        registerPos = precedingIndexInInput + 1;
                        // Reached when no earlier catalogue entry is registered, in which case the
                        // insert position is 1 rather than 0.
                        if (registerPos == 0)
                        {
                            registerPos = 1;
                        }
                        break;
                    }
                }

                // Allow list input for G-code params so users can pipe file lines (Start G-code / End G-code).
                if (paramToAddRemove.Name == "Start G-code" || paramToAddRemove.Name == "End G-code")
                {
                    // The access change is made on the shared instance, so it stays in place on
                    // every later re-registration of that parameter.
                    paramToAddRemove.Access = GH_ParamAccess.list;
                }

                Params.RegisterInputParam(paramToAddRemove, registerPos);
            }
            // Notifies Grasshopper that the input layout changed before the new solution is
            // requested.
            Params.OnParametersChanged();
            ExpireSolution(true);
        }

        /// <summary>
        /// Pairs a prototype parameter with the menu section it is grouped under.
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
    }
}
