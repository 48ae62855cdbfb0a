/*
 * Builds an FDM program from a mixed list of toolpaths and operations and publishes it as
 * simulation data. Loose toolpaths are wrapped into one default operation placed first, and the
 * user's FDM settings are used if given, otherwise a fixed default set. Both go to
 * FdmProgramBuilder; if the build reports errors, only the error and warning outputs are set.
 * Otherwise the program, the settings and the builder's heightfield points form the simulation
 * data. The builder's debug properties are read only after Build, and the four debug outputs get
 * either those values or empty collections, depending on the debug flag.
 */
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Core.Goo;
using Toolpaths.Core.Parameters;
using Toolpaths.Fdm.Core;
using Toolpaths.Fdm.Goo;
using Toolpaths.Fdm.Parameters;
using Toolpaths.Fdm.Properties;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Toolpaths.Fdm.Components
{
    public class FdmMachine_Component : GH_Component
    {
        public FdmMachine_Component() : base("FDM Machine", "FDM Machine", "Builds an FDM program from operations and settings.", "Toolpaths", "FDM") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // A generic parameter lets toolpaths and operations arrive on one input; SolveInstance
            // sorts them by their goo type.
            pManager.AddGenericParameter("Toolpaths/Operations", "T/O", "A list of FDM toolpaths or operations to process.", GH_ParamAccess.list);
            pManager.AddParameter(new SettingsParameter(), "Defaults", "Defaults", "The machine default settings.", GH_ParamAccess.item);
            // When Defaults is not connected, SolveInstance builds its own hard-coded
            // FdmSettingsData.
            pManager[1].Optional = true;

            // The value is passed straight to FdmProgramBuilder.Build as the snapshot time, so -1
            // reaches the builder unchanged when left at its default.
            pManager.AddNumberParameter("HF Time", "HFt", "Snapshot time (seconds) for heightfield debug output. Use -1 for final state.", GH_ParamAccess.item, -1.0);
            pManager[2].Optional = true;
            pManager.AddBooleanParameter("Debug Outputs", "Dbg", "Enable heightfield/sample debug outputs.", GH_ParamAccess.item, false);
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // SolveInstance writes outputs by index 0 to 6, so this registration order must match
            // those indices.
            pManager.AddParameter(new FdmSimulationDataParameter(), "Simulation Data", "D", "The FDM simulation data package.", GH_ParamAccess.item);
            pManager.AddTextParameter("Errors", "E", "Errors generated during the build process.", GH_ParamAccess.list);
            pManager.AddTextParameter("Warnings", "W", "Warnings generated during the build process.", GH_ParamAccess.list);
            
            // Debug outputs
            pManager.AddPointParameter("HF Points", "HF", "Heightfield sample points (debug).", GH_ParamAccess.list);
            pManager.AddPointParameter("Sample Points", "SP", "Per-sample points (center of stamping sample).", GH_ParamAccess.list);
            pManager.AddNumberParameter("Sample Heights", "SH", "Per-sample computed extrusion heights after triple sampling.", GH_ParamAccess.list);
            // One branch per sample, each holding three points in the order center, left, right.
            pManager.AddPointParameter("Triple Probe Tree", "TP", "Data tree: for each sample (branch), center/left/right probe points.", GH_ParamAccess.tree);
        }

        
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var inputs = new List<IGH_Goo>();
            // Both a failed read and an empty list warn and return before any output is set.
            if (!DA.GetDataList(0, inputs) || inputs.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No toolpaths or operations provided.");
                return;
            }

            var operations = new List<OperationGoo>();
            var orphanToolpaths = new List<ToolpathGoo>();

            // Items of neither type produce a warning but do not stop the solve; a null item is
            // reported as "null".
            foreach (var item in inputs)
            {
                if (item is ToolpathGoo tpGoo)
                {
                    orphanToolpaths.Add(tpGoo);
                }
                else if (item is OperationGoo opGoo)
                {
                    operations.Add(opGoo);
                }
                else
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input is not a valid Toolpath or Operation: " + (item?.TypeName ?? "null"));
                }
            }

            // All loose toolpaths share one new OperationData, inserted at index 0 so it comes
            // before the user's operations. For example, inputs [opA, tp1, tp2] become operations
            // [default(tp1, tp2), opA].
            if (orphanToolpaths.Count > 0)
            {
                var defaultOp = new OperationData();
                defaultOp.Toolpaths.AddRange(orphanToolpaths);
                operations.Insert(0, new OperationGoo(defaultOp));
            }

            // This is reached when every input was rejected by the type check above.
            if (operations.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No valid toolpaths or operations found in the input.");
                return;
            }

            FdmSettingsData settings = null;
            SettingsGoo settingsGoo = null;
            // A SettingsGoo whose value is not FdmSettingsData also falls through to the defaults
            // below, not just a missing input.
            if (DA.GetData(1, ref settingsGoo) && settingsGoo?.Value is FdmSettingsData providedSettings)
            {
                settings = providedSettings;
            }
            else
            {
                // Provide reasonable defaults for FDM if not provided by the user
                settings = new FdmSettingsData(
                    200.0, // Build X
                    100.0, // Build Y
                    20.0, // Shrinkage %
                    0.0, // Fan Speed
                    0.0, // Ambient Temp
                    0.0, // Bed Temp
                    6.0, // Max Body Temp
                    1.75, // Filament Diameter
                    0.4, // Nozzle Diameter
                    ExtruderIdRef.Primary, // Active Extruder
                    "ZHop", // Retraction Gcode
                    "ZHop", // Travel Gcode
                    1.0, // Flow multiplier
                    0, // MicroLift
                    true, // Extrusion Off
                    true, // Pause Machine
                    1.0/7.0, // Stringiness Factor
                    4.0, // String Mitigation Speed
                    true, // Prime After Travel
                    0, // Prime Amount
                    0, // Retract Distance
                    0, // Lift Z
                    0, // Xy Dist Travel Threshold
                    null, // Prime/Retract Travel Point List
                    null, // Prime/Retract Inclusion Point List
                    true, // Use Extrusion Inclusion Points
                    true, // Use Travel Inclusion Points
                    EPosMode.Absolute, // Axis Mode
                    0, // Plunge Rate
                    0, // Lift Rate
                    30, // Retract Rate
                    0, // Prime Rate
                    0, // Print X Limit
                    0, // Print Y Limit
                    false // Use Heat Shrink
                );
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Using default FDM settings.");
            }
            
            double hfTime = -1.0;
            // If the read fails, hfTime keeps -1, which the input description defines as the final
            // state.
            DA.GetData(2, ref hfTime);

            bool dbg = false;
            DA.GetData(3, ref dbg);

            
            var builder = new FdmProgramBuilder(settings);
            var program = builder.Build(operations, hfTime);

            // On errors the simulation data and all debug outputs are left unset; only the error
            // and warning lists are published.
            if (program.Errors.Count > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Errors occurred during program build. See Errors output for details.");
                DA.SetDataList(1, program.Errors);
                DA.SetDataList(2, program.Warnings);
                return;
            }
            else if (program.Warnings.Count > 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Warnings occurred during program build. See Warnings output for details.");
            }

            // The builder instance is kept after Build because its debug properties are read
            // below.
            var simData = new FdmSimulationData(program, settings);
            // Attach heightfield points from the builder so simulation runners can reuse the same snapshot
            simData.HeightfieldPoints = builder.HeightfieldPointsDebug;
            // The simulation data is published whether or not debugging is enabled; only the
            // heightfield points attached above come from the builder's debug data.
            DA.SetData(0, new FdmSimulationDataGoo(simData));

            DA.SetDataList(1, program.Errors);
            DA.SetDataList(2, program.Warnings);

            // Each debug property may be null, so every one is replaced with an empty collection
            // before output.
            if (dbg)
            {
                // Heightfield snapshot used by the builder
                var hfPts = builder.HeightfieldPointsDebug ?? new List<Point3d>();
                DA.SetDataList(3, hfPts);

                // Simple per-sample data (from Build simple path)
                var simplePts = builder.SamplePointsSimpleDebug ?? new List<Point3d>();
                DA.SetDataList(4, simplePts);
                var simpleSH = builder.SampleHeightsSimpleDebug ?? new List<double>();
                DA.SetDataList(5, simpleSH);

                var tripleList = builder.TripleProbePointsDebug;
                var tripleTree = new GH_Structure<GH_Point>();
                if (tripleList != null)
                {
                    // Sample i becomes branch {i}. For example, three samples give branches {0},
                    // {1} and {2}, each with three points taken from Item1, Item2 and Item3 in
                    // that order.
                    for (int i = 0; i < tripleList.Count; i++)
                    {
                        var p = new GH_Path(i);
                        tripleTree.Append(new GH_Point(tripleList[i].Item1), p);
                        tripleTree.Append(new GH_Point(tripleList[i].Item2), p);
                        tripleTree.Append(new GH_Point(tripleList[i].Item3), p);
                    }
                }
                DA.SetDataTree(6, tripleTree);
            }
            else
            {
                // With debugging off, every debug output is still set, as an empty collection.
                DA.SetDataList(3, Enumerable.Empty<Point3d>());
                DA.SetDataList(4, Enumerable.Empty<Point3d>());
                DA.SetDataList(5, Enumerable.Empty<double>());
                DA.SetDataTree(6, new GH_Structure<GH_Point>());
            }
        }

        protected override Bitmap Icon => Resources.FDM_Machine_icon;
        /// <summary>
        /// Grasshopper identifies the component by this GUID, so it must stay fixed for saved
        /// definitions to load it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("3f8b2b5f-3c1e-4a9a-8f1e-7a8b9c0d1e2f");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
    }
}
