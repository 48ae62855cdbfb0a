/*
 * Lets a Grasshopper component show or hide optional input parameters from its context menu, and
 * attach a preset value list to some of them. Derived classes supply three things: the full
 * ordered parameter list, the index where toggleable inputs begin, and a map from parameter name
 * to value-list items. Each optional parameter's menu item carries that parameter in its Tag.
 * Clicking the item calls AddRemoveParameter, which toggles the input by name and uses
 * FindInsertIndex to keep inputs in the order of AllParameters. For mapped names it schedules
 * CreateAndConnectValueList on the UI thread, then recomputes the solution.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino;
using Toolpaths.Core;
using System.Linq;
using System.Drawing;

namespace Toolpaths.Cnc.Components.Base
{
    /// <summary>
    /// A base component that allows the user to add other pre-defined parameters.
    /// Menu items carry their parameter in the Tag property.
    /// </summary>
    public abstract class VariableParameterComponent : GH_Component, IGH_VariableParameterComponent
    {
        /// <summary>
        /// Master ordered list of parameters. Only entries with Optional set get a menu item, and
        /// the list's order decides where an added input is inserted.
        /// </summary>
        protected abstract IGH_Param[] AllParameters { get; }
        /// <summary>
        /// Input index where toggleable parameters start. FindInsertIndex inserts here when no
        /// earlier entry from AllParameters is currently registered.
        /// </summary>
        protected abstract int FirstMutableInputParamIndex { get; }
        /// <summary>
        /// Keyed by parameter name. It is looked up once when a parameter is added and again when
        /// the list is built, and both lookups use the parameter's Name.
        /// </summary>
        protected abstract Dictionary<string, List<GH_ValueListItem>> GetValueListItems();

        protected VariableParameterComponent(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        /// <summary>
        /// These interface members refuse every insert and remove and create nothing, so inputs
        /// change only through the context menu.
        /// </summary>
        public virtual bool CanInsertParameter(GH_ParameterSide side, int index) => false;
        public virtual bool CanRemoveParameter(GH_ParameterSide side, int index) => false;
        public virtual IGH_Param CreateParameter(GH_ParameterSide side, int index) => null;
        public virtual bool DestroyParameter(GH_ParameterSide side, int index) => false;
        public virtual void VariableParameterMaintenance() { }

        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            menu.Items.Add(new ToolStripSeparator());

            foreach (var param in this.AllParameters)
            {
                if (param.Optional)
                {
                    var item = new ToolStripMenuItem(param.Name);
                    // Presence is tested by Name, so any registered input with a matching name
                    // shows as checked.
                    item.Checked = this.Params.Input.Any(p => p.Name == param.Name);
                    item.Enabled = true;

                    // Store the actual parameter instance in the Tag property.
                    item.Tag = param;

                    item.Click += MenuItem_Click;
                    menu.Items.Add(item);
                }
            }
        }

        /// <summary>
        /// Event handler that retrieves the parameter from the Tag property.
        /// </summary>
        private void MenuItem_Click(object sender, EventArgs e)
        {
            // Clicks on items whose Tag holds no parameter are ignored.
            if (sender is ToolStripMenuItem clickedItem && clickedItem.Tag is IGH_Param paramToAddRemove)
            {
                // We pass the actual parameter instance directly to the logic method.
                AddRemoveParameter(paramToAddRemove);
            }
        }

        /// <summary>
        /// Handles the actual logic of adding or removing a parameter and creating a value list.
        /// </summary>
        protected void AddRemoveParameter(IGH_Param paramToAddRemove)
        {
            GlobalDebugger.Clear();
            string paramName = paramToAddRemove.Name;
            GlobalDebugger.Log($"AddRemoveParameter called for: {paramName}");

            // Toggles by Name: if an input with this name exists it is unregistered, otherwise the
            // tagged instance is registered.
            if (this.Params.Input.Any(p => p.Name == paramName))
            {
                this.Params.UnregisterInputParameter(this.Params.Input.First(p => p.Name == paramName), true);
                GlobalDebugger.Log($"Parameter {paramName} removed.");
            }
            else
            {
                int insertIndex = this.FindInsertIndex(paramName);
                this.Params.RegisterInputParam(paramToAddRemove, insertIndex);
                GlobalDebugger.Log($"Parameter {paramName} added at index {insertIndex}.");

                if (GetValueListItems().ContainsKey(paramName))
                {
                    // The registered instance is looked up again by name and handed to the
                    // deferred value-list creation.
                    var newParamInstance = this.Params.Input.FirstOrDefault(p => p.Name == paramName);
                    if (newParamInstance != null)
                    {
                        // The value list is built later on the UI thread, so it runs after this
                        // method has already expired the solution.
                        RhinoApp.InvokeOnUiThread(new Action(() => CreateAndConnectValueList(newParamInstance)));
                    }
                }
            }

            // Runs after either branch, so the component refreshes its layout and recomputes on
            // both add and remove.
            this.Params.OnParametersChanged();
            this.ExpireSolution(true);
        }

        /// <summary>
        /// Example: AllParameters [A,B,C,D], FirstMutableInputParamIndex 2, inputs [X,Y,A,D].
        /// Adding C scans B (absent), then A (index 2), and returns 3, so C lands between A and D.
        /// A name not in AllParameters is appended at the end.
        /// </summary>
        private int FindInsertIndex(string paramName)
        {
            for (int i = 0; i < AllParameters.Length; i++)
            {
                if (AllParameters[i].Name == paramName)
                {
                    // Used when no earlier entry is registered; the result is then
                    // FirstMutableInputParamIndex, the first slot after the fixed inputs.
                    int previousFixedParamIndex = this.FirstMutableInputParamIndex - 1;
                    for (int j = i - 1; j >= 0; j--)
                    {
                        var precedingParam = AllParameters[j];
                        int currentIndex = this.Params.Input.FindIndex(p => p.Name == precedingParam.Name);
                        if (currentIndex != -1)
                        {
                            previousFixedParamIndex = currentIndex;
                            break;
                        }
                    }
                    return previousFixedParamIndex + 1;
                }
            }
            return this.Params.Input.Count;
        }

        private void CreateAndConnectValueList(IGH_Param param)
        {
            var paramName = param.Name;
            GlobalDebugger.Log($"CreateAndConnectValueList entered for: {paramName}");

            if (param == null)
            {
                GlobalDebugger.Log("Parameter not found. Aborting.");
                return;
            }

            GlobalDebugger.Log($"Parameter found. Attributes: Pivot=({param.Attributes.Pivot.X}, {param.Attributes.Pivot.Y}), InputGrip=({param.Attributes.InputGrip.X}, {param.Attributes.InputGrip.Y})");

            var vl = new GH_ValueList();
            vl.CreateAttributes();

            // Calculate Position
            PointF componentPivot = this.Attributes.Pivot;
            float verticalSpacing = 22.0f; // Fixed spacing between parameters
            int paramIndex = this.Params.Input.IndexOf(param);
            // Adjusting Y to align with parameter
            float vlY = componentPivot.Y + (paramIndex * verticalSpacing) + (verticalSpacing / 2);
            // The list's own width plus 50 is subtracted, so its right edge sits 50 units left of
            // the component pivot.
            float vlX = componentPivot.X - vl.Attributes.Bounds.Width - 50; // Place well to the left
            GlobalDebugger.Log($"Calculated ValueList position (Manual): ({vlX}, {vlY})");
            vl.Attributes.Pivot = new PointF(vlX, vlY);
            GlobalDebugger.Log($"ValueList Pivot AFTER AddObject: ({vl.Attributes.Pivot.X}, {vl.Attributes.Pivot.Y})");


            GlobalDebugger.Log($"ValueList.ListItems count before clearing: {vl.ListItems.Count}");
            // Removes the value list's default items so only the mapped items remain.
            vl.ListItems.Clear();
            GlobalDebugger.Log($"ValueList.ListItems count after clearing: {vl.ListItems.Count}");

            var itemsMap = GetValueListItems();
            GlobalDebugger.Log($"GetValueListItems() returned for '{paramName}': {itemsMap.ContainsKey(paramName)}");

            if (itemsMap.ContainsKey(paramName))
            {
                GlobalDebugger.Log($"Items to add for '{paramName}': {string.Join(", ", itemsMap[paramName].Select(item => item.Name))}");
                // If the name has no entry, the list is added and connected with no items.
                foreach (var item in itemsMap[paramName]) vl.ListItems.Add(item);
            }
            GlobalDebugger.Log($"ValueList.ListItems count after adding items: {vl.ListItems.Count}");

            // Add ValueList to document
            GlobalDebugger.Log("Adding ValueList to document.");
            // Places the list in the document of the currently active canvas.
            Instances.ActiveCanvas.Document.AddObject(vl, false, int.MaxValue);
            GlobalDebugger.Log($"ValueList Pivot AFTER AddObject: ({vl.Attributes.Pivot.X}, {vl.Attributes.Pivot.Y})");
            GlobalDebugger.Log($"ValueList Bounds AFTER AddObject: {vl.Attributes.Bounds.ToString()}");

            // The layout is recomputed after the items are added, so the bounds reflect the list's
            // contents.
            vl.Attributes.ExpireLayout();
            vl.Attributes.PerformLayout();

            // Connect ValueList to parameter
            param.AddSource(vl);
            GlobalDebugger.Log($"param.Sources count after AddSource: {param.Sources.Count}");
            GlobalDebugger.Log("ValueList added and connected.");

            // Redraws the canvas so the new list and wire appear.
            Instances.ActiveCanvas.Invalidate(true); // Visual refresh
            GlobalDebugger.Log($"CreateAndConnectValueList exited for: {paramName}");
        }
    }
}
