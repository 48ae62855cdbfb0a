/*
 * Builds a ColorSettings object from whichever colour inputs the user has switched on in the
 * context menu. The _allInputs catalog drives everything: the menu entries, ToggleInput's creation
 * of inputs, VariableParameterMaintenance's restamping of metadata, and the loop in SolveInstance.
 * Inputs are matched to catalog entries by parameter Name, and ApplyColorSetting maps that same
 * name to a property. The strings in the catalog and in the switch must therefore match exactly. A
 * colour whose input is absent or empty keeps the value ColorSettings starts with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using System.Drawing;
using Rhino.Geometry;
using Grasshopper.Kernel.Parameters;
using Toolpaths.Core.Goo; // For ColorSettingsGoo
using System.Windows.Forms; // For ToolStrip
using Toolpaths.Properties;

namespace Toolpaths.Components
{
    public class Colors_Component : GH_Component, IGH_VariableParameterComponent
    {
        public Colors_Component()
            : base(
                "Colors",
                "Colors",
                "Defines all colors and materials for the FDM and CNC simulators.",
                "Toolpaths",
                "Utils"
            )
        {
        }

        /// <summary>
        /// Holds everything needed to create or restore one optional input. Constructor is a
        /// factory, so each toggle gets a fresh parameter instance instead of sharing one.
        /// </summary>
        private class InputDescriptor
        {
            public string Name { get; }
            public string NickName { get; }
            public string Description { get; }
            public GH_ParamAccess Access { get; }
            public Func<IGH_Param> Constructor { get; }

            public InputDescriptor(string name, string nickName, string description, GH_ParamAccess access, Func<IGH_Param> constructor)
            {
                Name = name;
                NickName = nickName;
                Description = description;
                Access = access;
                Constructor = constructor;
            }
        }

        /// <summary>
        /// Catalog order sets the order of the menu entries only. Inputs are appended as they are
        /// toggled on, so their order on the component follows the user's clicks.
        /// </summary>
        private static readonly List<InputDescriptor> _allInputs = new List<InputDescriptor>
        {
            // FDM Colors
            new InputDescriptor("FDM Extrusion Override", "FdmExt", "Override color for rendered FDM extrusion meshes.", GH_ParamAccess.item, () => new Param_Colour()),
            new InputDescriptor("FDM Extruder 0 Override", "FdmE0", "Override color for rendered meshes assigned to extruder 0.", GH_ParamAccess.item, () => new Param_Colour()),
            new InputDescriptor("FDM Extruder 1 Override", "FdmE1", "Override color for rendered meshes assigned to extruder 1.", GH_ParamAccess.item, () => new Param_Colour()),
            new InputDescriptor("FDM Extruder 2 Override", "FdmE2", "Override color for rendered meshes assigned to extruder 2.", GH_ParamAccess.item, () => new Param_Colour()),
            new InputDescriptor("FDM Extruder 3 Override", "FdmE3", "Override color for rendered meshes assigned to extruder 3.", GH_ParamAccess.item, () => new Param_Colour()),
            new InputDescriptor("FDM Travel", "FdmTrav", "Color of FDM travel moves.", GH_ParamAccess.item, () => new Param_Colour()),
            new InputDescriptor("FDM Dry Run", "FdmDry", "Color of FDM 'no extrusion' paths.", GH_ParamAccess.item, () => new Param_Colour()),
            new InputDescriptor("FDM Tool", "FdmTool", "Color of the FDM tool position indicator.", GH_ParamAccess.item, () => new Param_Colour()),

            // CNC Colors
            new InputDescriptor("CNC Stock", "CncStock", "Color of the CNC stock material.", GH_ParamAccess.item, () => new Param_Colour()),
            new InputDescriptor("CNC Tool Flute", "CncFlute", "Color of the CNC tool's flute.", GH_ParamAccess.item, () => new Param_Colour()),
            new InputDescriptor("CNC Tool Shaft", "CncShaft", "Color of the CNC tool's shaft.", GH_ParamAccess.item, () => new Param_Colour()),
            new InputDescriptor("CNC Tool Holder", "CncHolder", "Color of the CNC tool's holder.", GH_ParamAccess.item, () => new Param_Colour()),
            new InputDescriptor("CNC Travel", "CncTrav", "Color of CNC rapid/travel moves.", GH_ParamAccess.item, () => new Param_Colour()),
            new InputDescriptor("CNC Cutting", "CncCut", "Color of CNC cutting moves.", GH_ParamAccess.item, () => new Param_Colour()),
            new InputDescriptor("CNC Entry", "CncEntry", "Color of CNC entry moves.", GH_ParamAccess.item, () => new Param_Colour()),
            new InputDescriptor("CNC Exit", "CncExit", "Color of CNC exit moves.", GH_ParamAccess.item, () => new Param_Colour()),
            new InputDescriptor("CNC Plunge", "CncPlunge", "Color of CNC plunge moves.", GH_ParamAccess.item, () => new Param_Colour()),
        };

        /// <summary>
        /// A new component starts with no inputs and outputs a ColorSettings holding only its
        /// initial values.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // No default inputs. All are added via the context menu.
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Toolpaths.Core.Parameters.ColorSettingsParameter(), "Colors", "C", "The color settings object.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var settings = new Toolpaths.Core.ColorSettings();

            // Only catalog entries drive the loop, so an input whose name is not in the catalog is
            // never read.
            foreach (var desc in _allInputs)
            {
                // The lookup is by name because indices shift as inputs are added or removed in
                // any order. For example, with only "CNC Stock" enabled, that input sits at index
                // 0.
                int index = Params.Input.FindIndex(p => p.Name == desc.Name);
                if (index == -1) continue; // Parameter is not visible/registered, so skip it.

                Color colorVal = Color.Empty;
                // GetData is false when an enabled input has no data, and the property is then
                // left untouched.
                if (DA.GetData(index, ref colorVal))
                {
                    ApplyColorSetting(settings, desc.Name, colorVal);
                }
            }

            DA.SetData(0, new ColorSettingsGoo(settings));
        }

        /// <summary>
        /// A name with no case falls through and changes nothing. A new catalog entry therefore
        /// needs a matching case here, or its colour is silently dropped.
        /// </summary>
        private void ApplyColorSetting(Toolpaths.Core.ColorSettings settings, string paramName, Color color)
        {
            switch (paramName)
            {
                // Some labels map to differently named properties: "Extrusion Override" sets the
                // material colour, and "Travel" sets the rapid-path colour.
                case "FDM Extrusion Override": settings.FdmExtrusionMaterial = color; break;
                case "FDM Extruder 0 Override": settings.FdmExtruder0Override = color; break;
                case "FDM Extruder 1 Override": settings.FdmExtruder1Override = color; break;
                case "FDM Extruder 2 Override": settings.FdmExtruder2Override = color; break;
                case "FDM Extruder 3 Override": settings.FdmExtruder3Override = color; break;
                case "FDM Travel": settings.FdmRapidPath = color; break;
                case "FDM Dry Run": settings.FdmDryRunPath = color; break;
                case "FDM Tool": settings.FdmToolPosition = color; break;
                case "CNC Stock": settings.CncStockMaterial = color; break;
                case "CNC Tool Flute": settings.CncToolFlute = color; break;
                case "CNC Tool Shaft": settings.CncToolShaft = color; break;
                case "CNC Tool Holder": settings.CncToolHolder = color; break;
                case "CNC Travel": settings.CncRapidPath = color; break;
                case "CNC Cutting": settings.CncCuttingPath = color; break;
                case "CNC Entry": settings.CncEntryPath = color; break;
                case "CNC Exit": settings.CncExitPath = color; break;
                case "CNC Plunge": settings.CncPlungePath = color; break;
            }
        }

        #region IGH_VariableParameterComponent
        /// <summary>
        /// Grasshopper's built-in add and remove controls are refused, so the context menu, via
        /// ToggleInput, is the only way to change inputs.
        /// </summary>
        public bool CanInsertParameter(GH_ParameterSide side, int index) => false;
        public bool CanRemoveParameter(GH_ParameterSide side, int index) => false;
        public IGH_Param CreateParameter(GH_ParameterSide side, int index) => null;
        public bool DestroyParameter(GH_ParameterSide side, int index) => false;

        /// <summary>
        /// Re-applies the nickname, description and access to each input whose Name is in the
        /// catalog, marks it optional and locks its nickname. ToggleInput does not set that lock,
        /// so this is where it is applied. Inputs with names not in the catalog are left unchanged.
        /// </summary>
        public void VariableParameterMaintenance()
        {
            foreach (var param in Params.Input)
            {
                var desc = _allInputs.FirstOrDefault(d => d.Name == param.Name);
                if (desc != null)
                {
                    param.NickName = desc.NickName;
                    param.Description = desc.Description;
                    param.Access = desc.Access;
                    param.Optional = true;
                    param.MutableNickName = false;
                }
            }
        }
        #endregion

        /// <summary>
        /// Adds one checkable item per catalog entry after a separator. The check mark shows
        /// whether an input with that name currently exists.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendSeparator(menu);

            foreach (var desc in _allInputs)
            {
                bool isChecked = Params.Input.Any(p => p.Name == desc.Name);
                // Since C# 5, each foreach iteration has its own desc variable, so every menu item
                // toggles its own entry.
                Menu_AppendItem(menu, desc.Name, (s, e) => ToggleInput(desc), enabled: true, isChecked);
            }
        }

        private void ToggleInput(InputDescriptor desc)
{
    // The undo event is recorded before the inputs change, so undo can restore the earlier set.
    RecordUndoEvent($"Toggle {desc.Name}");
    var existingParam = Params.Input.FirstOrDefault(p => p.Name == desc.Name);

    if (existingParam != null)
    {
        // Unregistering the input also drops any wires connected to it.
        Params.UnregisterInputParameter(existingParam);
    }
    else
    {
        // The catalog fields are copied onto the new parameter so that SolveInstance's name lookup
        // and ApplyColorSetting can recognise it.
        IGH_Param newParam = desc.Constructor();
        newParam.Name = desc.Name;
        newParam.NickName = desc.NickName;
        newParam.Description = desc.Description;
        newParam.Access = desc.Access;
        newParam.Optional = true;
        // The new input is appended after the existing ones.
        Params.RegisterInputParam(newParam);
    }

    // Layout is refreshed first, then the solution is expired so the output reflects the new set
    // of inputs.
    Params.OnParametersChanged();
    ExpireSolution(true);
}

        
        protected override Bitmap Icon => Toolpaths.Properties.Resources.Core_Colors_icon;
        public override Guid ComponentGuid => new Guid("c4a8db13-db14-4a66-bd4d-5e6e7e8e8e0d");
    }
}
