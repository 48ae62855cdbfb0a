/*
 * Turns toolpaths into a CNC program inside Grasshopper and publishes it as simulation data, along
 * with error and warning text. Toolpaths are gathered from the first input, either directly or
 * expanded from operations, in tree order. Machine and process data come from their own inputs, or
 * else are built from a settings object and a tool library. The stock input is converted to a Brep
 * or Mesh. A signature of the inputs, based on object identity, is compared with the one from the
 * previous solve; on a match the cached result is published again without rebuilding. Otherwise
 * the toolpaths are checked against the machine bounds, the program is built, and any error at all
 * leaves the simulation data output unset.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using Toolpaths.Core;
using Toolpaths.Core.Goo;

namespace Toolpaths.Cnc.Components
{
    /// <summary>
    /// Keeps the result of the last build in instance fields so that an unchanged solve can skip
    /// the program builder.
    /// </summary>
    public class CncProcessor_Component : GH_Component
    {
        /// <summary>
        /// False until the first full build, so an empty default signature can never match before
        /// anything has been cached.
        /// </summary>
        private bool _hasCachedInput;
        private ProcessorInputSignature _cachedInput;
        /// <summary>
        /// Null whenever the cached build had errors, which keeps the output empty on a cache hit
        /// just as it was on the build.
        /// </summary>
        private CncSimulationData _cachedSimulationData;
        private List<string> _cachedErrors = new List<string>();
        private List<string> _cachedWarnings = new List<string>();
        /// <summary>
        /// Starts at 0, so the first build passes 1; it advances only when a program is actually
        /// rebuilt.
        /// </summary>
        private int _processorGenerationId;

        public CncProcessor_Component()
          : base(
              "CNC Processor",
              "Processor",
              "Builds a CNC program from toolpaths, machine data, process defaults, and stock.",
              "Toolpaths",
              "CNC")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter(
                "Toolpaths",
                "T",
                "CNC toolpaths in processing order.",
                GH_ParamAccess.list);

            pManager.AddGenericParameter(
                "Machine",
                "M",
                "CNC machine data.",
                GH_ParamAccess.item);

            pManager.AddGenericParameter(
                "Defaults",
                "Defaults",
                "CNC process defaults.",
                GH_ParamAccess.item);

            pManager.AddGeometryParameter(
                "Stock",
                "Stock",
                "Optional stock Brep or Mesh.",
                GH_ParamAccess.item);

            // Only the toolpath input is required; the machine, defaults and stock inputs may stay
            // unconnected, and fallbacks cover them.
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter(
                "Simulation Data",
                "D",
                "CNC program and simulation inputs.",
                GH_ParamAccess.item);

            pManager.AddTextParameter(
                "Errors",
                "E",
                "Critical program-generation errors.",
                GH_ParamAccess.list);

            pManager.AddTextParameter(
                "Warnings",
                "W",
                "Non-critical program-generation warnings.",
                GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Read as a tree even though the input is registered as a list, so every branch is
            // flattened into a single ordered sequence.
            var toolpathTree = new Grasshopper.Kernel.Data.GH_Structure<IGH_Goo>();
            DA.GetDataTree(0, out toolpathTree);

            var toolpaths = new List<ToolpathGoo>();
            var warnings = new List<string>();

            if (toolpathTree != null)
            {
                // Passing true skips null entries; an operation adds its merged toolpaths at its
                // own position, and any other non-null item becomes a warning.
                foreach (var item in toolpathTree.AllData(true))
                {
                    var toolpath = item as ToolpathGoo;
                    if (toolpath != null && toolpath.Value != null)
                        toolpaths.Add(toolpath);
                    else if (item is OperationGoo operation && operation.Value != null)
                        toolpaths.AddRange(operation.Value.MergedToolpaths());
                    else if (item != null)
                        warnings.Add("Ignored non-toolpath input of type " + item.TypeName + ".");
                }
            }

            IGH_Goo machineInput = null;
            IGH_Goo processInput = null;
            DA.GetData(1, ref machineInput);
            DA.GetData(2, ref processInput);

            // CNC Defaults' settings and Create Library's tool library stand in for machine and
            // process data: the library and the settings' rapid speed and start/end G-code make
            // the machine, the settings' safe Z, entry and extension values the process.
            var settings = (processInput as SettingsGoo)?.Value as CncSettingsData;
            var library = (machineInput as Goo.ToolLibraryGoo)?.Value;

            // Explicit machine data takes precedence; the fallback is used when the input is
            // missing, of another type, or wraps a null value.
            CncMachineData machine = ExtractMachine(machineInput) ?? new CncMachineData(settings?.RapidSpeed ?? ToolpathDefaults.CncRapidSpeed, null, library, settings?.StartGcode, settings?.EndGcode);
            // Settings values override the literal fallbacks field by field, so a settings object
            // with only some fields set still produces complete process data.
            CncProcessData process = ExtractProcess(processInput) ?? new CncProcessData(
                6000.0,
                settings?.SafeZHeight ?? ToolpathDefaults.ZSafeHeight,
                settings?.EntryFeedrate ?? 6000.0,
                settings?.EntryStrategy ?? "Plunge",
                settings?.ExitStrategy ?? "None",
                extendAtStart: settings?.ExtendAtStart ?? 0,
                extendAtEnd: settings?.ExtendAtEnd ?? 0);

            IGH_GeometricGoo stockInput;
            // The stock conversion and its possible warning run before the cache check, so that
            // warning appears on every solve, cached or not.
            GeometryBase stock = ReadStock(DA, out stockInput);
            ProcessorInputSignature signature = BuildInputSignature(toolpathTree, machineInput, processInput, stockInput);

            // A hit republishes the cached errors and warnings as runtime messages and outputs, so
            // the component shows the same messages as the build that produced them.
            if (_hasCachedInput && signature.Equals(_cachedInput))
            {
                PublishResult(DA, _cachedSimulationData, _cachedErrors, _cachedWarnings);
                return;
            }

            _processorGenerationId = NextGenerationId(_processorGenerationId);
            // Bounds errors are listed before builder errors, and both count as critical.
            List<string> machineBoundsErrors = ValidateMachineBounds(toolpaths, machine.MachineBounds);
            var builder = new CncProgramBuilder(machine, process);
            Program program = builder.Build(toolpaths, stock);
            var allErrors = new List<string>(machineBoundsErrors);
            allErrors.AddRange(program.Errors ?? new List<string>());
            var allWarnings = new List<string>(warnings);
            allWarnings.AddRange(program.Warnings ?? new List<string>());

            CncSimulationData simulationData = null;
            // Any error at all suppresses the simulation data, even when the builder still
            // returned a program.
            if (allErrors.Count == 0)
                simulationData = new CncSimulationData(program, machine, process, stock, _processorGenerationId);

            // The cache is overwritten even after a failed build, so repeating the same failing
            // inputs republishes the errors without calling the builder again.
            _cachedInput = signature;
            _hasCachedInput = true;
            _cachedSimulationData = simulationData;
            _cachedErrors = new List<string>(allErrors);
            _cachedWarnings = new List<string>(allWarnings);
            PublishResult(DA, simulationData, allErrors, allWarnings);
        }

        private void PublishResult(IGH_DataAccess da, CncSimulationData simulationData, IEnumerable<string> errors, IEnumerable<string> warnings)
        {
            foreach (var error in errors)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, error);
            foreach (var warning in warnings)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, warning);

            // Errors and warnings are always written out, including empty lists; output 0 is set
            // only when there is data.
            da.SetDataList(1, errors);
            da.SetDataList(2, warnings);
            if (simulationData != null)
                da.SetData(0, new Goo.CncSimulationDataGoo(simulationData));
        }

        /// <summary>
        /// A compact fingerprint of one solve's inputs: two 64-bit hash lanes plus the item count.
        /// All three parts must match for equality.
        /// </summary>
        private readonly struct ProcessorInputSignature : IEquatable<ProcessorInputSignature>
        {
            public ProcessorInputSignature(ulong first, ulong second, int toolpathCount)
            {
                First = first;
                Second = second;
                ToolpathCount = toolpathCount;
            }

            private ulong First { get; }
            private ulong Second { get; }
            private int ToolpathCount { get; }

            public bool Equals(ProcessorInputSignature other)
            {
                return First == other.First && Second == other.Second && ToolpathCount == other.ToolpathCount;
            }

            public override bool Equals(object obj)
            {
                return obj is ProcessorInputSignature other && Equals(other);
            }

            /// <summary>
            /// Mixes both halves of each lane but leaves out the count, which still agrees with
            /// Equals because equal signatures give equal hashes.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    return (int)First * 397 ^ (int)(First >> 32) ^ (int)Second ^ (int)(Second >> 32);
                }
            }
        }

        /// <summary>
        /// Hashes object identity rather than content, so the signature changes only when a
        /// different instance reaches an input. An instance changed in place hashes the same as
        /// before.
        /// </summary>
        private static ProcessorInputSignature BuildInputSignature(
            Grasshopper.Kernel.Data.GH_Structure<IGH_Goo> tree,
            IGH_Goo machineInput,
            IGH_Goo processInput,
            IGH_GeometricGoo stockInput)
        {
            // Fixed starting seeds; changing them only shifts every signature and leaves the
            // matching behaviour as it is.
            ulong first = 1469598103934665603UL;
            ulong second = 1099511628211UL;
            // The item count goes in first so that trees of different sizes with the same prefix
            // diverge straight away.
            MixSignature(ref first, ref second, tree == null ? 0 : tree.DataCount);

            if (tree != null)
            {
                // Each item is tagged 1 for a toolpath or 2 for anything else before its hash, so
                // a toolpath and another item that hash alike still mix differently. Operations
                // are hashed by their wrapper, not by their merged toolpaths.
                foreach (IGH_Goo item in tree.AllData(true))
                {
                    var toolpath = item as ToolpathGoo;
                    if (toolpath != null)
                    {
                        MixSignature(ref first, ref second, 1);
                        // Both the toolpath object and its curve are mixed, so swapping in a new
                        // curve counts as a change even when the toolpath object stays the same.
                        MixSignature(ref first, ref second, GetReferenceHash(toolpath.Value));
                        MixSignature(ref first, ref second, GetReferenceHash(toolpath.Value == null ? null : toolpath.Value.PathGeometry));
                    }
                    else
                    {
                        MixSignature(ref first, ref second, 2);
                        MixSignature(ref first, ref second, GetReferenceHash(item));
                    }
                }
            }

            // Machine and process inputs are hashed by their unwrapped values, so a fresh wrapper
            // around the same data instance still yields a cache hit.
            MixSignature(ref first, ref second, GetGooValueHash(machineInput));
            MixSignature(ref first, ref second, GetGooValueHash(processInput));
            // Stock is hashed by its goo wrapper, not by the converted Brep or Mesh.
            MixSignature(ref first, ref second, GetReferenceHash(stockInput));
            return new ProcessorInputSignature(first, second, tree == null ? 0 : tree.DataCount);
        }

        private static void MixSignature(ref ulong first, ref ulong second, int value)
        {
            // Casting to uint before widening stops sign extension: -1 becomes 0x00000000FFFFFFFF
            // rather than all 64 bits set.
            ulong unsignedValue = unchecked((uint)value);
            // The first lane XORs the value in and then multiplies. The second lane also folds
            // shifted copies of its current state into the XOR before multiplying, so the two
            // lanes spread the same input differently.
            first = unchecked((first ^ unsignedValue) * 1099511628211UL);
            second = unchecked(
                (second ^ (unsignedValue + 0x9E3779B97F4A7C15UL + (second << 6) + (second >> 2)))
                * 13787848793156543929UL);
        }

        /// <summary>
        /// Unwraps known goo types and object wrappers down to their payload. Any other goo is
        /// hashed by its own identity.
        /// </summary>
        private static int GetGooValueHash(IGH_Goo goo)
        {
            var machineGoo = goo as Goo.CncMachineDataGoo;
            if (machineGoo != null)
                return GetReferenceHash(machineGoo.Value);

            var processGoo = goo as Goo.CncProcessDataGoo;
            if (processGoo != null)
                return GetReferenceHash(processGoo.Value);

            var wrapper = goo as GH_ObjectWrapper;
            if (wrapper != null)
                return GetReferenceHash(wrapper.Value);

            return GetReferenceHash(goo);
        }

        /// <summary>
        /// Uses the identity hash, which ignores any GetHashCode override. Null maps to 0.
        /// </summary>
        private static int GetReferenceHash(object value)
        {
            return value == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(value);
        }

        /// <summary>
        /// Wraps from int.MaxValue back to 1, so after the first build the id never returns to 0
        /// and never goes negative.
        /// </summary>
        private static int NextGenerationId(int current)
        {
            return current == int.MaxValue ? 1 : current + 1;
        }

        /// <summary>
        /// Returns null for a null input, an unrelated type, or a wrapper holding something other
        /// than machine data. The caller then builds the fallback.
        /// </summary>
        private static CncMachineData ExtractMachine(IGH_Goo input)
        {
            var goo = input as Goo.CncMachineDataGoo;
            if (goo != null)
                return goo.Value;

            var wrapper = input as GH_ObjectWrapper;
            CncMachineData value;
            return wrapper != null && (value = wrapper.Value as CncMachineData) != null ? value : null;
        }

        private static CncProcessData ExtractProcess(IGH_Goo input)
        {
            var goo = input as Goo.CncProcessDataGoo;
            if (goo != null)
                return goo.Value;

            var wrapper = input as GH_ObjectWrapper;
            CncProcessData value;
            return wrapper != null && (value = wrapper.Value as CncProcessData) != null ? value : null;
        }

        /// <summary>
        /// The stock goo is passed back out even when conversion fails, so the signature still
        /// reflects what was connected.
        /// </summary>
        private GeometryBase ReadStock(IGH_DataAccess da, out IGH_GeometricGoo stockInput)
        {
            stockInput = null;
            if (!da.GetData(3, ref stockInput) || stockInput == null)
                return null;

            Brep brep = null;
            // Brep conversion is tried first, so input that can become either a Brep or a Mesh is
            // used as a Brep.
            if (GH_Convert.ToBrep(stockInput, ref brep, GH_Conversion.Both))
                return brep;

            Mesh mesh = null;
            if (GH_Convert.ToMesh(stockInput, ref mesh, GH_Conversion.Both))
                return mesh;

            // Unconvertible stock is only a warning; the program is then built with null stock.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Stock could not be converted to a Brep or Mesh.");
            return null;
        }

        /// <summary>
        /// Compares the union of all curve bounding boxes with the machine box. The result holds at
        /// most one error.
        /// </summary>
        private static List<string> ValidateMachineBounds(IEnumerable<ToolpathGoo> toolpaths, BoundingBox machineBounds)
        {
            var errors = new List<string>();
            // An invalid machine box, such as an unset one, turns the check off entirely.
            if (!machineBounds.IsValid)
                return errors;

            // Empty stays invalid until the first valid curve is added, so input with no usable
            // curves returns no error below.
            var combined = BoundingBox.Empty;
            foreach (var toolpath in toolpaths)
            {
                Curve curve = toolpath == null || toolpath.Value == null ? null : toolpath.Value.PathGeometry;
                if (curve != null && curve.IsValid)
                    combined.Union(curve.GetBoundingBox(true));
            }

            if (!combined.IsValid)
                return errors;

            // A 1e-6 margin on each face: a maximum X of 500.0000005 against a machine maximum of
            // 500 passes, while 500.00001 fails.
            const double tolerance = 0.000001;
            bool outside = combined.Min.X < machineBounds.Min.X - tolerance
                || combined.Max.X > machineBounds.Max.X + tolerance
                || combined.Min.Y < machineBounds.Min.Y - tolerance
                || combined.Max.Y > machineBounds.Max.Y + tolerance
                || combined.Min.Z < machineBounds.Min.Z - tolerance
                || combined.Max.Z > machineBounds.Max.Z + tolerance;

            if (outside)
            {
                errors.Add(string.Format(
                    "Toolpaths exceed machine bounds. Toolpath bounds: {0}; machine bounds: {1}.",
                    combined,
                    machineBounds));
            }

            return errors;
        }

        protected override System.Drawing.Bitmap Icon
        {
            get { return Toolpaths.Cnc.Properties.Resources.CNC_Machine_icon; }
        }

        public override Guid ComponentGuid
        {
            // This id must stay fixed, because saved definitions use it to find the component.
            get { return new Guid("a9b8c7d6-e5f4-4321-b0a1-b2c3d4e5f6a7"); }
        }

        public override GH_Exposure Exposure
        {
            // Places the component in the second group of its panel tab.
            get { return GH_Exposure.secondary; }
        }
    }
}
