using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Rhino;

namespace Toolpaths.Core.Components.Base
{
    /// <summary>
    /// An abstract base class for Grasshopper components that provides the functionality
    /// to dynamically add and remove optional inputs, and to automatically create
    /// and connect value lists to them.
    /// </summary>
    public abstract class AutoValueListInput : GH_Component, IGH_VariableParameterComponent
    {
        #region Abstract Members
        /// <summary>
        /// Provides the definitive list of all possible optional input parameters for the component.
        /// This is used to populate the right-click context menu. Each param must have its `Optional` property set to true.
        /// Subclasses must implement this property.
        /// </summary>
        protected abstract IGH_Param[] AllParameters { get; }

        /// <summary>
        /// The index below which parameters are considered not safe to remove via right-click.
        /// E.g. if required params always occupy indices 0..(N-1), this should be >= N so the user cannot delete them
        /// through the menu. This also defines where to start looking when inserting new params so that optional
        /// parameters land after the required block instead of inside it.
        /// Subclasses must implement this property.
        /// </summary>
        protected abstract int FirstMutableInputParamIndex { get; }

        /// <summary>
        /// Returns a dictionary where the key is the name of an optional parameter
        /// and the value is a list of GH_ValueListItem objects to populate a new value list.
        /// Subclasses must implement this method.
        /// </summary>
        /// <returns>A dictionary of value list items.</returns>
        protected abstract Dictionary<string, List<GH_ValueListItem>> GetValueListItems();
        #endregion

        #region Constructor
        protected AutoValueListInput(
            string name,
            string nickname,
            string description,
            string category,
            string subCategory)
            : base(name, nickname, description, category, subCategory)
        {
        }
        #endregion

        #region IGH_VariableParameterComponent Implementation
        // These are not used for this implementation but are required by the interface.
        public virtual bool CanInsertParameter(GH_ParameterSide side, int index) => false;
        /// <summary>
        /// Refusing these keeps the zoomable interface from adding or removing inputs, so optional
        /// inputs change only through the menu toggle.
        /// </summary>
        public virtual bool CanRemoveParameter(GH_ParameterSide side, int index) => false;
        public virtual IGH_Param CreateParameter(GH_ParameterSide side, int index) => null;
        public virtual bool DestroyParameter(GH_ParameterSide side, int index) => false;
        public virtual void VariableParameterMaintenance() { }
        #endregion

        #region UI and Parameter Logic
        /// <summary>
        /// Hooks into the component's right-click context menu to add the dynamic parameters.
        /// </summary>
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            menu.Items.Add(new ToolStripSeparator());

            // Only optional templates get a toggle. An item is ticked when an input with the same
            // Name exists, so names must be unique across all inputs.
            foreach (var param in AllParameters)
            {
                if (param.Optional)
                {
                    var item = new ToolStripMenuItem(param.Name)
                    {
                        Checked = Params.Input.Any(p => p.Name == param.Name),
                        Enabled = true,
                        Tag = param,
                        ToolTipText = param.Description
                    };
                    item.Click += MenuItem_Click;
                    menu.Items.Add(item);
                }
            }
        }

        /// <summary>
        /// Handles the click event from the right-click menu toggle.
        /// </summary>
        private void MenuItem_Click(object? sender, EventArgs e)
        {
            if (sender is ToolStripMenuItem item && item.Tag is IGH_Param paramToAddRemove)
            {
                AddRemoveParameter(paramToAddRemove);
            }
        }

        /// <summary>
        /// The core logic for adding or removing a parameter and its value list.
        /// </summary>
        protected void AddRemoveParameter(IGH_Param paramToAddRemove)
        {
            //clear Global Debugger
            GlobalDebugger.Clear();
            var paramName = paramToAddRemove.Name;
            GlobalDebugger.Log("AddRemoveParameter called for: " + paramName);

            // Logic to remove the parameter
            if (Params.Input.Any(p => p.Name == paramName))
            {
                // Inputs are matched by Name alone; the first input with that name is the one
                // removed.
                Params.UnregisterInputParameter(Params.Input.First(p => p.Name == paramName), true);
                GlobalDebugger.Log("Parameter " + paramName + " removed.");
            }
            // Logic to add the parameter
            else
            {
                int insertIndex = FindInsertIndex(paramName);
                // A fresh instance keeps the AllParameters template off the component, unless
                // creating the instance fails.
                var newParam = CreateParamInstance(paramToAddRemove);
                Params.RegisterInputParam(newParam, insertIndex);
                GlobalDebugger.Log($"Parameter {paramName} added at index {insertIndex}.");

                // GetValueListItems is called again when the list is built, so it must report the
                // same keys on both calls.
                if (GetValueListItems().ContainsKey(paramName))
                {
                    // Properly re-fetch the live parameter from the component's collection
                    var newParamInstance = Params.Input.FirstOrDefault(p => p.Name == paramName);

                    // Defer all UI operations (attribute modification) to the main UI thread.
                    if (newParamInstance is not null)
                    {
                        // List creation is posted to the UI thread because it edits canvas
                        // attributes and the active document.
                        RhinoApp.InvokeOnUiThread(() =>
                        {
                            CreateAndConnectValueList(newParamInstance);
                        });
                    }
                }
            }
            // Announce the changed input layout, then recompute with the new input set.
            Params.OnParametersChanged();
            ExpireSolution(true);
        }

        /// <summary>
        /// Creates a fresh param instance using the given template, preserving Name/NickName/Access/Optional.
        /// This avoids corrupting the AllParameters template objects when the param object is added back.
        /// </summary>
        private static IGH_Param? CreateParamInstance(IGH_Param template)
        {
            if (template is null) return null;
            try
            {
                // Needs a public parameterless constructor. Only Name, NickName, Description,
                // Optional and Access are copied; other settings keep the type's defaults.
                var newInstance = Activator.CreateInstance(template.GetType()) as IGH_Param;
                if (newInstance is not null)
                {
                    newInstance.Name = template.Name;
                    newInstance.NickName = template.NickName;
                    newInstance.Description = template.Description;
                    newInstance.Optional = template.Optional;
                    newInstance.Access = template.Access;
                    return newInstance;
                }
            }
            catch { }
            // On failure the template object itself is registered, making that AllParameters entry
            // a live input of this component.
            return template; // fallback: use the template directly
        }

        /// <summary>
        /// Calculates the correct index to insert a new parameter.
        /// </summary>
        private int FindInsertIndex(string paramName)
        {
            // Places the input right after the nearest earlier AllParameters entry already
            // present, keeping template order. Example: templates [A, B, C],
            // FirstMutableInputParamIndex 2, inputs [r0, r1, A, C]. Adding B finds A at 2 and
            // returns 3.
            for (int i = 0; i < AllParameters.Length; i++)
            {
                if (AllParameters[i].Name == paramName)
                {
                    // With no earlier template present, the result is FirstMutableInputParamIndex,
                    // just after the required block.
                    int insertIndex = FirstMutableInputParamIndex - 1;

                    for (int j = i - 1; j >= 0; j--)
                    {
                        var precedingParam = AllParameters[j];
                        int existingIndex = Params.Input.FindIndex(p => p.Name == precedingParam.Name);
                        if (existingIndex != -1)
                        {
                            insertIndex = existingIndex;
                            break;
                        }
                    }
                    return insertIndex + 1;
                }
            }
            // A name not found in AllParameters is appended at the end.
            return Params.Input.Count;
        }

        /// <summary>
        /// Creates a new value list and connects it to the parameter.
        /// </summary>
        private void CreateAndConnectValueList(IGH_Param param)
        {

            var paramName = param.Name;
            GlobalDebugger.Log("CreateAndConnectValueList entered for: " + paramName);

            if (param is null)
            {
                GlobalDebugger.Log("Parameter not found. Aborting.");
                return;
            }

            GlobalDebugger.Log($"Parameter found. Attributes: Pivot=({param.Attributes.Pivot.X}, {param.Attributes.Pivot.Y}), InputGrip=({param.Attributes.InputGrip.X}, {param.Attributes.InputGrip.Y})");


            var valueList = new GH_ValueList
            {
                Name = param.NickName,
                NickName = param.NickName,
                Description = "Selector for " + param.NickName
            };

            valueList.CreateAttributes();

            var parentComponentPivot = this.Attributes.Pivot;
            var verticalOffset = 22f;
            // The input's position in the list is used as its row.
            var existingInputsCount = Params.Input.IndexOf(param);
            // Each input row is taken as 22 units tall, and the list is centred on its row.
            // Example: pivot Y 200 and index 2 give 200 + 44 + 11 = 255.
            var valueListTargetY = parentComponentPivot.Y + (existingInputsCount * verticalOffset) + (verticalOffset / 2f);
            // The list's right edge sits 50 units left of the component's pivot.
            var valueListTargetX = parentComponentPivot.X - valueList.Attributes.Bounds.Width - 50f;


            GlobalDebugger.Log($"Calculated ValueList position (Manual): ({valueListTargetX}, {valueListTargetY})");

            valueList.Attributes.Pivot = new PointF(valueListTargetX, valueListTargetY);

            GlobalDebugger.Log($"ValueList Pivot AFTER AddObject: ({valueList.Attributes.Pivot.X}, {valueList.Attributes.Pivot.Y})");


            GlobalDebugger.Log($"ValueList.ListItems count before clearing: {valueList.ListItems.Count}");
            // Clearing first means the list holds only the items supplied by GetValueListItems.
            valueList.ListItems.Clear();
            GlobalDebugger.Log($"ValueList.ListItems count after clearing: {valueList.ListItems.Count}");


            var allValueListItems = GetValueListItems();

            GlobalDebugger.Log($"GetValueListItems() returned for '{paramName}': {allValueListItems.ContainsKey(paramName)}");

            if (allValueListItems.ContainsKey(paramName))
            {
                GlobalDebugger.Log($"Items to add for '{paramName}': " + string.Join(", ", allValueListItems[paramName].Select(item => item.Name)));

                foreach (var listItem in allValueListItems[paramName])
                {
                    valueList.ListItems.Add(listItem);
                }
            }

            GlobalDebugger.Log($"ValueList.ListItems count after adding items: {valueList.ListItems.Count}");

            GlobalDebugger.Log("Adding ValueList to document.");
            // Requires an open canvas; the list is added to the canvas's current document.
            Instances.ActiveCanvas.Document.AddObject(valueList, false, int.MaxValue);

            GlobalDebugger.Log($"ValueList Pivot AFTER AddObject: ({valueList.Attributes.Pivot.X}, {valueList.Attributes.Pivot.Y})");
            GlobalDebugger.Log($"ValueList Bounds AFTER AddObject: {valueList.Attributes.Bounds}");
            // Layout is recomputed after the items are added so the bounds match the content.
            valueList.Attributes.ExpireLayout();
            valueList.Attributes.PerformLayout();

            param.AddSource(valueList);
            GlobalDebugger.Log($"param.Sources count after AddSource: {param.Sources.Count}");

            GlobalDebugger.Log("ValueList added and connected.");
            // Redraw so the new list and its wire appear.
            Instances.ActiveCanvas.Invalidate(true);
            GlobalDebugger.Log("CreateAndConnectValueList exited for: " + paramName);
        }
        #endregion
    }
}
