/*
 * Builds an FDM operation from a list of toolpaths plus a dictionary of optional override values,
 * as a Grasshopper component. The optional inputs come from a fixed descriptor table and are added
 * or removed through the context menu, where they keep the table's relative order. SolveInstance
 * reads every input after the toolpaths by name and unwraps Grasshopper values into plain .NET
 * values. It then renames keys into the forms the operation builder reads, flattens the command
 * lists, and outputs the toolpath list and dictionary wrapped as an operation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Core.Goo;
using Toolpaths.Core.Parameters;
using Toolpaths.Fdm.Properties;

namespace Toolpaths.Fdm.Components;

public class FdmOperation_Component : GH_Component, IGH_VariableParameterComponent
{
    /// <summary>
    /// Table of every optional input the menu can offer, in menu and insertion order. Each
    /// parameter instance is created once per component and is the same object that gets registered
    /// and unregistered on each toggle. Section is a group number; a change between neighbouring
    /// entries draws a menu separator.
    /// </summary>
    private readonly MenuParameterDescriptor[] _menuParameters;

    public FdmOperation_Component()
      : base("FDM Operation", "FDM Operation",
          "Combines FDM toolpaths into a single operation with override parameters.",
          "Toolpaths", "FDM")
    {
        // Sections run from 0 to 7: name, extrusion, retraction/hop, speeds, extension, commands,
        // temperatures, then sorting and TCP offset.
        _menuParameters = new[]
        {
            new MenuParameterDescriptor(
                new Param_String
                {
                    Name = "Op-Name",
                    NickName = "Name",
                    Description = "Name for this operation.",
                    Optional = true
                }, 0),
            new MenuParameterDescriptor(
                new Param_Integer
                {
                    Name = "EMode",
                    NickName = "EMode",
                    Description = "Extrusion mode.",
                    Optional = true
                }, 1),
            new MenuParameterDescriptor(
                new Param_Number
                {
                    Name = "E cross-section",
                    NickName = "Area",
                    Description = "Cross-sectional area of the bead for 'Crossection Area' mode (mm?).",
                    Optional = true
                }, 1),
            new MenuParameterDescriptor(
                new Param_Number
                {
                    Name = "E width",
                    NickName = "Width",
                    Description = "Extrusion width for 'Auto Width' and 'Static' modes (mm).",
                    Optional = true
                }, 1),
            new MenuParameterDescriptor(
                new Param_Number
                {
                    Name = "E height",
                    NickName = "Height",
                    Description = "Extrusion height for 'Static' mode (mm).",
                    Optional = true
                }, 1),
            new MenuParameterDescriptor(
                new Param_Number
                {
                    Name = "E ratio",
                    NickName = "Ratio",
                    Description = "Width-to-height ratio for 'Auto Ratio' mode.",
                    Optional = true
                }, 1),
            new MenuParameterDescriptor(
                new Param_Number
                {
                    Name = "Flow",
                    NickName = "Flow",
                    Description = "Extrusion multiplier.",
                    Optional = true
                }, 1),
            new MenuParameterDescriptor(
                new Param_Number
                {
                    Name = "Retraction",
                    NickName = "Retract",
                    Description = "Retraction distance to apply after each extruding toolpath in this operation (mm).",
                    Optional = true
                }, 2),
            new MenuParameterDescriptor(
                new Param_Number
                {
                    Name = "ZHop",
                    NickName = "ZHop",
                    Description = "Z Hop distance for travel moves.",
                    Optional = true
                }, 2),
            new MenuParameterDescriptor(
                new Param_Number
                {
                    Name = "Speed",
                    NickName = "Speed",
                    Description = "Speed for all toolpaths in this operation (mm/s).",
                    Optional = true
                }, 3),
            new MenuParameterDescriptor(
                new Param_Number
                {
                    Name = "Z Axis Speed",
                    NickName = "ZAxisSpeed",
                    Description = "Speed for Z-axis travel moves (mm/s).",
                    Optional = true
                }, 3),
            new MenuParameterDescriptor(
                new Param_Number
                {
                    Name = "ExtendAtStart",
                    NickName = "ExtendStart",
                    Description = "Distance to extend the toolpaths at the start (mm).",
                    Optional = true
                }, 4),
            new MenuParameterDescriptor(
                new Param_Number
                {
                    Name = "ExtendAtEnd",
                    NickName = "ExtendEnd",
                    Description = "Distance to extend the toolpaths at the end (mm).",
                    Optional = true
                }, 4),
            new MenuParameterDescriptor(
                new CommandParameter
                {
                    Name = "Commands Pre",
                    NickName = "CmdPre",
                    Description = "Commands to emit before this operation.",
                    Optional = true,
                    Access = GH_ParamAccess.list
                }, 5),
            new MenuParameterDescriptor(
                new CommandParameter
                {
                    Name = "Commands Post",
                    NickName = "CmdPost",
                    Description = "Commands to emit after this operation.",
                    Optional = true,
                    Access = GH_ParamAccess.list
                }, 5),
            new MenuParameterDescriptor(
                new Param_Number
                {
                    Name = "Extruder Temperature",
                    NickName = "ExTemp",
                    Description = "Extruder temperature for this operation.",
                    Optional = true
                }, 6),
            new MenuParameterDescriptor(
                new Param_Number
                {
                    Name = "Bed Temperature",
                    NickName = "BedTemp",
                    Description = "Bed temperature for this operation.",
                    Optional = true
                }, 6),
            new MenuParameterDescriptor(
                new Param_Boolean
                {
                    Name = "Sort Curves",
                    NickName = "Sort",
                    Description = "Sort curves to minimize travel distance.",
                    Optional = true
                }, 7),
            new MenuParameterDescriptor(
                new Param_Vector
                {
                    Name = "TCP Offset",
                    NickName = "TCPOfs",
                    Description = "Manual TCP (tool center) XY offset applied like previous nozzle offset.",
                    Optional = true
                }, 7)
        };
    }

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        // This input stays at index 0. SolveInstance skips index 0 when collecting overrides, and
        // AddRemoveParameter never inserts before it.
        pManager.AddParameter(new ToolpathParameter(), "Toolpaths", "T", "A list of FDM toolpaths to include in the operation.", GH_ParamAccess.list);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(new OperationParameter(), "Operation", "O", "The created FDM operation.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        List<ToolpathGoo> toolpaths = new List<ToolpathGoo>();
        // With no toolpaths the component returns without setting output or adding a message, so
        // downstream sees no operation.
        if (!DA.GetDataList(0, toolpaths) || toolpaths.Count == 0)
        {
            return;
        }

        // Keys are the input Names, compared case-insensitively, so "speed" and "Speed" would be
        // the same entry.
        Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
        // This only records that the TCP Offset input is present; whether it carries a value is
        // tracked separately in tcpOffsetProvided.
        bool hasTcpOffsetInput = Params.Input.Any(p => p.Name == "TCP Offset");
        bool tcpOffsetProvided = false;

        // Collect parameters from inputs (skip first input which is toolpaths)
        for (int i = 1; i < Params.Input.Count; i++)
        {
            IGH_Param input = Params.Input[i];
            object value = null;
            // Inputs are fetched by name because menu toggles shift their indices. An input with
            // no data adds no key, so the builder's own default applies.
            if (DA.GetData(input.Name, ref value))
            {
                // Convert Grasshopper Goo types to .NET types
                if (value is Grasshopper.Kernel.Types.IGH_Goo goo)
                {
                    // ScriptVariable unwraps the goo to its underlying value, for example a
                    // GH_Number to a double and a GH_Vector to a Vector3d, so the builder sees
                    // plain types.
                    parameters[input.Name] = goo.ScriptVariable();
                }
                else
                {
                    parameters[input.Name] = value;
                }

                if (input.Name == "TCP Offset")
                {
                    // Used below so that a TCP Offset input with nothing connected still defaults
                    // to zero.
                    tcpOffsetProvided = true;
                }
            }
        }

        // Normalize name
        if (parameters.TryGetValue("Op-Name", out object nameVal))
        {
            // "Op-Name" is kept as well, so the dictionary ends up holding both keys.
            parameters["Name"] = nameVal;
        }

        // The builder reads the speed as "Feedrate", the key the FDM Toolpath component stores it under.
        if (parameters.TryGetValue("Speed", out object speedVal))
        {
            parameters["Feedrate"] = speedVal;
            // Removing "Speed" leaves the value under a single key, "Feedrate".
            parameters.Remove("Speed");
        }

        // Collect individual command parameters
        List<CommandGoo> preCommandGoos = new List<CommandGoo>();
        List<CommandGoo> postCommandGoos = new List<CommandGoo>();

        int preIndex = -1;
        int postIndex = -1;
        
        // The command inputs are found by scanning names, because their positions depend on which
        // menu inputs are present. An index stays -1 when that input has not been added.
        for(int i=0; i<Params.Input.Count; i++)
        {
            string name = Params.Input[i].Name;
            if (name == "Commands Pre") preIndex = i;
            else if (name == "Commands Post") postIndex = i;
        }

        if (preIndex >= 0)
        {
            DA.GetDataList(preIndex, preCommandGoos);
        }

        if (postIndex >= 0)
        {
            DA.GetDataList(postIndex, postCommandGoos);
        }

        // Collect all command goos and flatten them into a single list
        List<ICommand> collectedPreCommands = new List<ICommand>();
        // Each goo holds a collection of commands, and goos with a null Value are skipped. Order
        // is preserved. Example: goos holding [A, B] and [C] flatten to [A, B, C].
        foreach (CommandGoo goo in preCommandGoos)
        {
            if (goo?.Value != null)
            {
                collectedPreCommands.AddRange(goo.Value);
            }
        }

        List<ICommand> collectedPostCommands = new List<ICommand>();
        foreach (CommandGoo goo in postCommandGoos)
        {
            if (goo?.Value != null)
            {
                collectedPostCommands.AddRange(goo.Value);
            }
        }

        // Store collected commands in parameters dictionary
        if (collectedPreCommands.Count > 0)
        {
            // These keys are set only when at least one command was collected, so an empty or
            // unconnected input adds nothing.
            parameters["CommandsPre"] = collectedPreCommands;
        }

        if (collectedPostCommands.Count > 0)
        {
            parameters["CommandsPost"] = collectedPostCommands;
        }

        // Normalize TCP Offset to bedmesh.tcpOffset
        if (parameters.TryGetValue("TCP Offset", out object tcpOfsVal) && tcpOfsVal is Vector3d tcpVec && tcpVec.Length > 1e-9)
        {
            parameters["bedmesh.tcpOffset"] = tcpVec;
        }
        else if (parameters.TryGetValue("Nozzle Offset", out object nozzleOfsVal) && nozzleOfsVal is Vector3d nozzleVec && nozzleVec.Length > 1e-9)
        {
            parameters["bedmesh.tcpOffset"] = nozzleVec;
        }
        else if (hasTcpOffsetInput && !tcpOffsetProvided)
        {
            // If input exists but no value provided, default to Zero
            parameters["TCP Offset"] = Vector3d.Zero;
            // Both keys are set to zero only when the input exists but received no data.
            parameters["bedmesh.tcpOffset"] = Vector3d.Zero;
        }

        // Check for Z Axis Speed or alias Z-Hop Speed, normalize to "ZAxisSpeed"
        object zSpeed = null;
        // "Z Axis Speed" takes precedence over the "Z-Hop Speed" alias. Only the key that was used
        // is removed, so when both are present "Z-Hop Speed" stays in the dictionary.
        if (parameters.TryGetValue("Z Axis Speed", out object zVal))
        {
            zSpeed = zVal;
            parameters.Remove("Z Axis Speed");
        }
        else if (parameters.TryGetValue("Z-Hop Speed", out object hopVal))
        {
            zSpeed = hopVal;
            parameters.Remove("Z-Hop Speed");
        }

        if (zSpeed != null)
        {
            // Both branches store the same value under "ZAxisSpeed"; the double case simply
            // unboxes it and boxes it again.
            if (zSpeed is double d)
            {
                parameters["ZAxisSpeed"] = d;
            }
            else
            {
                parameters["ZAxisSpeed"] = zSpeed;
            }
        }

        // The operation receives the ToolpathGoo list and the dictionary as built here, carrying
        // every renamed and untouched key.
        OperationGoo operationGoo = new OperationGoo(new OperationData(toolpaths, parameters));
        DA.SetData(0, operationGoo);
    }

    protected override Bitmap Icon => Resources.FDM_operation_icon;

    /// <summary>
    /// Grasshopper identifies this component type by this GUID when loading saved documents, so
    /// changing it breaks existing definitions.
    /// </summary>
    public override Guid ComponentGuid => new Guid("f2a258f0-8a1b-4c3b-a2f3-8d9f1b2b3b4b");

    public override GH_Exposure Exposure => GH_Exposure.secondary;

    /// <summary>
    /// Returning false disables the zoomable-UI add and remove buttons, so inputs change only
    /// through the context menu.
    /// </summary>
    public bool CanInsertParameter(GH_ParameterSide side, int index) => false;
    public bool CanRemoveParameter(GH_ParameterSide side, int index) => false;
    public IGH_Param CreateParameter(GH_ParameterSide side, int index) => null;
    public bool DestroyParameter(GH_ParameterSide side, int index) => false;
    public void VariableParameterMaintenance() { }

    /// <summary>
    /// Each table entry becomes a checked or unchecked menu item showing whether that input is
    /// present. Clicking an item toggles the input through AddRemoveParameter.
    /// </summary>
    protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        Menu_AppendSeparator(menu);

        // Starting at -1 suppresses a separator before the first item; the separator after the
        // base items already divides the menu.
        int lastSection = -1;
        foreach (MenuParameterDescriptor descriptor in _menuParameters)
        {
            if (lastSection != -1 && descriptor.Section != lastSection)
            {
                Menu_AppendSeparator(menu);
            }

            IGH_Param paramToToggle = descriptor.Parameter;
            // Presence is matched by Name, not by instance, which is the same test
            // AddRemoveParameter uses.
            bool isAdded = Params.Input.Any(p => p.Name == paramToToggle.Name);

            // The lambda captures paramToToggle, a fresh local on each loop pass, so each item
            // toggles its own parameter.
            Menu_AppendItem(menu, paramToToggle.Name, (s, e) => AddRemoveParameter(paramToToggle), true, isAdded);
            lastSection = descriptor.Section;
        }
    }

    private void AddRemoveParameter(IGH_Param paramToAddRemove)
    {
        if (Params.Input.Any(p => p.Name == paramToAddRemove.Name))
        {
            // Removal finds the registered input by name, so an input matching the descriptor's
            // name is removed even if it is a different object.
            IGH_Param paramToRemove = Params.Input.First(p => p.Name == paramToAddRemove.Name);
            Params.UnregisterInputParameter(paramToRemove, true);
        }
        else
        {
            // This default (append at the end) is kept only if the parameter is not found in the
            // table.
            int insertIndex = Params.Input.Count;
            for (int i = 0; i < _menuParameters.Length; i++)
            {
                if (_menuParameters[i].Parameter.Name == paramToAddRemove.Name)
                {
                    // Walks backwards through the table to the nearest earlier entry that is
                    // currently an input, then inserts right after it. Example: inputs [Toolpaths,
                    // EMode, Flow] and adding "E width" (table index 3). "E cross-section" is
                    // absent and "EMode" is at index 1, so the insert goes at 2, giving
                    // [Toolpaths, EMode, E width, Flow].
                    int foundPrecedingIndex = -1;
                    for (int j = i - 1; j >= 0; j--)
                    {
                        IGH_Param precedingParam = _menuParameters[j].Parameter;
                        int index = Params.Input.FindIndex(p => p.Name == precedingParam.Name);
                        if (index != -1)
                        {
                            foundPrecedingIndex = index;
                            break;
                        }
                    }

                    insertIndex = foundPrecedingIndex + 1;
                    // When no earlier entry is present, -1 + 1 gives 0. This is bumped to 1 so the
                    // new input lands after Toolpaths and index 0 stays the toolpath input.
                    if (insertIndex == 0)
                    {
                        insertIndex = 1;
                    }

                    break;
                }
            }

            Params.RegisterInputParam(paramToAddRemove, insertIndex);
        }

        // OnParametersChanged refreshes the component's layout for the changed inputs.
        // ExpireSolution(true) recomputes so the output reflects the new input set.
        Params.OnParametersChanged();
        ExpireSolution(true);
    }

    /// <summary>
    /// An immutable pairing of a parameter instance with its menu section number, used only by the
    /// table above.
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
