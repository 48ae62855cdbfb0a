/*
 * Turns a CNC simulation data package into G-code text, an optional saved file, preview curves and
 * two debug reports. SolveInstance first makes sure the Machine Type input exists, then reads the
 * package. Every other input is looked up by name rather than by fixed position, since a variable
 * input can shift positions. The machine type chooses a compiler; every branch currently returns a
 * LinuxcncCompiler. The compiler receives the program along with a CncCompileContext built from
 * the package's tool library and settings. When Save is true, the text is written into a folder
 * tree under a resolved base directory. Finally EmitDebugOutputs walks the program commands and
 * fills all four outputs.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Toolpaths.Cnc.Compilers;
using Toolpaths.Cnc.Goo;
using Toolpaths.Core;
using Toolpaths.Core.Components.Base;
using Toolpaths.Core.Compilers;
using Toolpaths.Cnc.Parameters;
using Toolpaths.Cnc.Properties;
using Toolpaths.Licensing;
using Rhino;

namespace Toolpaths.Cnc.Components
{
    public class CncGcodeOutput_Component : AutoValueListInput
    {
        /// <summary>
        /// These names must match the Name of the registered inputs. FindInputIndex and
        /// EnsureMachineTypeInput compare against them ignoring case.
        /// </summary>
        private const string MachineTypeParamName = "Machine Type";
        private const string DefaultMachineType = "linuxcnc";
        private const string OutputDirectoryParamName = "Output Directory";
        private const string SaveParamName = "Save";
        private const string VerboseParamName = "Verbose";
        /// <summary>
        /// These constants build the saved file path, &lt;base&gt;/toolpaths
        /// gcode/&lt;yyyy-MM-dd&gt;/toolpaths_cnc_&lt;yyMMdd&gt;_&lt;NNN&gt;.ngc.
        /// DetermineNextFileIndex parses that same pattern, so the two must stay in step.
        /// </summary>
        private const string ToolpathsFolderName = "toolpaths gcode";
        private const string FilePrefix = "toolpaths_cnc";
        private const string FileExtension = ".ngc";

        /// <summary>
        /// This array is the single variable input definition. EnsureMachineTypeInput adds it back
        /// whenever the component lacks a Machine Type input.
        /// </summary>
        private static readonly IGH_Param[] _allParameters = new IGH_Param[]
        {
            new Param_String
            {
                Name = MachineTypeParamName,
                NickName = "Machine",
                Description = "Target CNC profile (LinuxCNC, Mach3, GRBL).",
                Optional = true,
                Access = GH_ParamAccess.item
            }
        };

        /// <summary>
        /// Passing false to UTF8Encoding stops File.WriteAllText from writing a byte order mark at
        /// the start of the saved G-code file.
        /// </summary>
        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

        protected override IGH_Param[] AllParameters => _allParameters;
        protected override int FirstMutableInputParamIndex => 1;

        public CncGcodeOutput_Component()
            : base("CNC G-code Output", "CNC G-code", "Compiles the CNC program to machine-specific G-code and saves it into a dated folder hierarchy.", "Toolpaths", "CNC")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Input 0 is the only input SolveInstance reads by fixed index. The others are located
            // by name through FindInputIndex.
            pManager.AddParameter(new CncSimulationDataParameter(), "Simulation Data", "D", "The simulation data from the CNC Machine component.", GH_ParamAccess.item);
            pManager.AddTextParameter(OutputDirectoryParamName, "Dir", "Directory where the G-code hierarchy will be generated (defaults to Desktop).", GH_ParamAccess.item, string.Empty);
            pManager.AddBooleanParameter(SaveParamName, SaveParamName, "Save the compiled G-code to disk under the toolpaths/date folder structure.", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter(VerboseParamName, VerboseParamName, "If true, include extra comments in the emitted G-code.", GH_ParamAccess.item, false);

            // Optional inputs
            pManager[1].Optional = true;  // Output Directory
            pManager[2].Optional = false; // Save - required to save file
            pManager[3].Optional = true;  // Verbose
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("G-code", "G", "The compiled G-code.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Toolpath", "T", "The resulting toolpath geometry.", GH_ParamAccess.list);
            pManager.AddTextParameter("Verbose Debug", "D", "Detailed debug output of individual machine movements.", GH_ParamAccess.item);
            pManager.AddTextParameter("Toolpath Debug", "TD", "Concise debug output of the toolpath structure and properties.", GH_ParamAccess.item);
        }

        protected override Dictionary<string, List<GH_ValueListItem>> GetValueListItems()
        {
            var comparer = StringComparer.InvariantCultureIgnoreCase;
            return new Dictionary<string, List<GH_ValueListItem>>(comparer)
            {
                {
                    MachineTypeParamName,
                    new List<GH_ValueListItem>
                    {
                        new GH_ValueListItem("LinuxCNC", "\"linuxcnc\""),
                        new GH_ValueListItem("Mach3", "\"mach3\""),
                        new GH_ValueListItem("GRBL", "\"grbl\"")
                    }
                }
            };
        }

        /// <summary>
        /// The base runs first. The Machine Type input is then added at once, so a freshly placed
        /// component shows it before any solve.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            EnsureMachineTypeInput();
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // This check is repeated on every solve so that a missing Machine Type input is
            // restored before ReadMachineType looks it up.
            EnsureMachineTypeInput();

            CncSimulationDataGoo simGoo = null;
            // Both a missing item and goo with a null Value end the solve with a warning, leaving
            // all outputs unset.
            if (!DA.GetData(0, ref simGoo) || simGoo?.Value == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "A valid simulation data package is required.");
                return;
            }

            var simData = simGoo.Value;
            var program = simData.Program;
            // When the package has no settings, this fallback reproduces the CNC Defaults
            // component's defaults. The one difference is that the start and end G-code lists are
            // passed as null.
            var settingsData = simData.Settings ?? new CncSettingsData(ToolpathDefaults.CncRapidSpeed, ToolpathDefaults.ZSafeHeight, 6000.0, "Plunge", "None", 0.0, 0.0, null, null, true, false);
            var toolLibrary = simData.ToolLibrary;

            if (program == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The simulation data does not contain a CNC program.");
                return;
            }

            var machineType = ReadMachineType(DA);

            // FindIndex returns -1 when no input has the name. In that case the read is skipped
            // and the default (empty directory, false, false) stays.
            int outputDirIndex = FindInputIndex(OutputDirectoryParamName);
            string outputDir = string.Empty;
            if (outputDirIndex >= 0)
            {
                DA.GetData(outputDirIndex, ref outputDir);
            }

            int saveIndex = FindInputIndex(SaveParamName);
            bool save = false;
            if (saveIndex >= 0)
            {
                DA.GetData(saveIndex, ref save);
            }

            int verboseIndex = FindInputIndex(VerboseParamName);
            bool verbose = false;
            if (verboseIndex >= 0)
            {
                DA.GetData(verboseIndex, ref verbose);
            }

            var compiler = CreateCompiler(machineType);
            if (compiler == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"No compiler available for machine type '{machineType}'.");
                return;
            }

            var context = new CncCompileContext(toolLibrary, settingsData);
            // The verbose flag is passed to the compiler. It controls the extra comments in the
            // emitted G-code.
            var gcode = compiler.Compile(program, context, verbose);

            // Save to file only if save is true
            string savedPath = null;
            // The file is written only when Save is true. When saving fails, an error message is
            // added but the G-code and debug outputs are still produced.
            if (save)
            {
                TrySaveGcode(gcode, outputDir, out savedPath);
            }

            EmitDebugOutputs(DA, program, gcode);
        }

        /// <summary>
        /// A blank name falls back to linuxcnc, and the switch compares lowercased text. For
        /// example, "GRBL" becomes "grbl" and gets a LinuxcncCompiler plus a Remark, while "haas"
        /// gets one plus a Warning.
        /// </summary>
        private IGCodeCompiler CreateCompiler(string machineType)
        {
            if (string.IsNullOrWhiteSpace(machineType))
            {
                machineType = DefaultMachineType;
            }

            switch (machineType.ToLowerInvariant())
            {
                case "linuxcnc":
                    return new LinuxcncCompiler();
                case "mach3":
                case "grbl":
                    // Placeholder until dedicated compilers are wired up.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"Machine type '{machineType}' currently reuses the LinuxCNC compiler.");
                    return new LinuxcncCompiler();
                default:
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Unknown machine type '{machineType}'. Falling back to LinuxCNC compilation.");
                    return new LinuxcncCompiler();
            }
        }

        /// <summary>
        /// Starts from the default and replaces it only with a non-blank value, trimmed and
        /// lowercased. For example, " Mach3 " becomes "mach3", while an empty or absent input gives
        /// "linuxcnc".
        /// </summary>
        private string ReadMachineType(IGH_DataAccess DA)
        {
            string machineType = DefaultMachineType;
            int index = FindInputIndex(MachineTypeParamName);
            if (index >= 0)
            {
                string value = null;
                if (DA.GetData(index, ref value) && !string.IsNullOrWhiteSpace(value))
                {
                    machineType = value.Trim().ToLowerInvariant();
                }
            }
            return machineType;
        }

        /// <summary>
        /// Builds the folder chain one level at a time, picks the next free index for the day and
        /// writes the text. Any exception from the file system is caught and reported as an Error,
        /// with false returned.
        /// </summary>
        private bool TrySaveGcode(string gcode, string providedDirectory, out string savedFilePath)
        {
            savedFilePath = null;
            try
            {
                var baseDir = ResolveBaseDirectory(providedDirectory);
                if (string.IsNullOrWhiteSpace(baseDir))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not determine a directory to save the G-code.");
                    return false;
                }

                // Directory.CreateDirectory does nothing when the folder already exists, so
                // repeated saves reuse the same folders.
                Directory.CreateDirectory(baseDir);
                var toolpathsFolder = Path.Combine(baseDir, ToolpathsFolderName);
                Directory.CreateDirectory(toolpathsFolder);

                var dateFolderName = DateTime.Now.ToString("yyyy-MM-dd");
                var dateFolder = Path.Combine(toolpathsFolder, dateFolderName);
                Directory.CreateDirectory(dateFolder);

                var datePrefix = DateTime.Now.ToString("yyMMdd");
                var fileIndex = DetermineNextFileIndex(dateFolder, datePrefix);
                // The index is zero-padded to three digits by D3. For example, index 7 gives the
                // suffix _007.ngc.
                savedFilePath = Path.Combine(dateFolder, $"{FilePrefix}_{datePrefix}_{fileIndex:D3}{FileExtension}");

                File.WriteAllText(savedFilePath, gcode, Utf8NoBom);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"CNC G-code saved to: {savedFilePath}");
                return true;
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Failed to save G-code: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// A supplied directory is used after trimming. Otherwise the Desktop is used if it exists,
        /// and if not, My Documents. If that lookup returns an empty string, TrySaveGcode reports
        /// the error.
        /// </summary>
        private static string ResolveBaseDirectory(string providedDirectory)
        {
            if (!string.IsNullOrWhiteSpace(providedDirectory))
            {
                return providedDirectory.Trim();
            }

            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (!string.IsNullOrWhiteSpace(desktop) && Directory.Exists(desktop))
            {
                return desktop;
            }

            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        /// <summary>
        /// Returns one more than the highest numeric suffix among the day's matching files, so gaps
        /// are not reused. For example, with _001 and _003 present it returns 4. An empty or
        /// missing folder returns 1.
        /// </summary>
        private static int DetermineNextFileIndex(string folder, string datePrefix)
        {
            int nextIndex = 0;
            if (Directory.Exists(folder))
            {
                var existingFiles = Directory.GetFiles(folder, $"{FilePrefix}_{datePrefix}_*{FileExtension}");
                foreach (var file in existingFiles)
                {
                    var nameWithoutExt = Path.GetFileNameWithoutExtension(file);
                    // The suffix is the text after the last underscore. In
                    // toolpaths_cnc_<date>_012 that is "012", which parses to 12. A non-numeric
                    // suffix is ignored.
                    var parts = nameWithoutExt.Split('_');
                    if (parts.Length > 0 && int.TryParse(parts[parts.Length - 1], out int idx) && idx > nextIndex)
                    {
                        nextIndex = idx;
                    }
                }
            }
            return nextIndex + 1;
        }

        /// <summary>
        /// Walks the commands in order. Each ToolpathStartCommand increases the toolpath counter
        /// and opens a line of concise text, and the next ToolpathEndCommand ends it. Command types
        /// other than the four handled here add nothing.
        /// </summary>
        private void EmitDebugOutputs(IGH_DataAccess DA, Program program, string gcode)
        {
            var pathCurves = new List<Curve>();
            var verboseDebugInfo = new StringBuilder();
            var conciseDebugInfo = new StringBuilder();
            int toolpathIndex = 0;

            foreach (var command in program.Commands)
            {
                if (command is ToolpathStartCommand startCmd)
                {
                    toolpathIndex++;
                    conciseDebugInfo.Append($"Toolpath {toolpathIndex}:");
                    var feedrate = GetParameter(startCmd.Parameters, "Feedrate", 0.0);
                    // The speed is printed only when the Feedrate value converts to a positive
                    // number. For example, a line reads "Toolpath 1: Speed=6000 | Commands:
                    // LineCurve, RapidMove, ".
                    if (feedrate > 0) conciseDebugInfo.Append($" Speed={feedrate:F0}");
                    conciseDebugInfo.Append(" | Commands: ");
                    continue;
                }
                if (command is ToolpathEndCommand)
                {
                    conciseDebugInfo.AppendLine();
                    continue;
                }

                if (command is ToolpathCommand tpCmd)
                {
                    // DuplicateCurve gives the output its own copy, so joining the curves later
                    // does not alter the geometry stored in the program.
                    pathCurves.Add(tpCmd.Geometry.DuplicateCurve());
                    verboseDebugInfo.AppendLine($"Toolpath {toolpathIndex}: {tpCmd.Geometry.GetType().Name}");
                    if (tpCmd.Parameters.TryGetValue("Feedrate", out var feedParam))
                        verboseDebugInfo.AppendLine($"  Speed: {feedParam}");
                    conciseDebugInfo.Append($"{tpCmd.Geometry.GetType().Name}, ");
                    continue;
                }

                if (command is RapidMoveCommand rapidCmd)
                {
                    // A rapid move is drawn and reported only when its start point is valid.
                    // Otherwise it is skipped entirely.
                    if (rapidCmd.StartPoint.IsValid)
                    {
                        pathCurves.Add(new LineCurve(rapidCmd.StartPoint, rapidCmd.EndPoint));
                        verboseDebugInfo.AppendLine($"Toolpath {toolpathIndex}: RapidMove");
                        conciseDebugInfo.Append("RapidMove, ");
                    }
                    continue;
                }
            }

            DA.SetData(0, gcode);
            if (pathCurves.Count > 0)
            {
                // Every joined curve is output; when the moves do not join into one chain, each
                // piece stays in the Toolpath output.
                DA.SetDataList(1, Curve.JoinCurves(pathCurves));
            }
            // The debug outputs are set on every successful solve, even when they are empty
            // strings.
            DA.SetData(2, verboseDebugInfo.ToString());
            DA.SetData(3, conciseDebugInfo.ToString());
        }

        private void EnsureMachineTypeInput()
        {
            // Adds the definition from AllParameters only when no input already has this name,
            // compared ignoring case, so calling it repeatedly does not create duplicates.
            if (!Params.Input.Any(p => string.Equals(p.Name, MachineTypeParamName, StringComparison.InvariantCultureIgnoreCase)))
            {
                AddRemoveParameter(AllParameters.First(p => p.Name == MachineTypeParamName));
            }
        }

        private int FindInputIndex(string name)
        {
            return Params.Input.FindIndex(p => string.Equals(p.Name, name, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Returns the default when the key is missing. Otherwise Grasshopper goo is unwrapped
        /// through ScriptVariable and converted to T. For example, a number goo holding 6000
        /// becomes 6000.0 as a double, while text that cannot convert throws and yields the
        /// default.
        /// </summary>
        private static T GetParameter<T>(Dictionary<string, object> parameters, string key, T defaultValue)
        {
            if (!parameters.TryGetValue(key, out object value))
            {
                return defaultValue;
            }

            try
            {
                if (value is IGH_Goo goo)
                {
                    object scriptVariable = goo.ScriptVariable();
                    return (T)Convert.ChangeType(scriptVariable, typeof(T));
                }
                return (T)Convert.ChangeType(value, typeof(T));
            }
            catch
            {
                return defaultValue;
            }
        }

        protected override System.Drawing.Bitmap Icon => Resources.CNC_gcode_icon;
        /// <summary>
        /// Grasshopper saves this GUID in definition files to identify the component, so it must
        /// stay unchanged for existing documents to load it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("d8e7f6a5-b4c3-4210-9999-a8b7c6d5e4f3");
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
    }
}
