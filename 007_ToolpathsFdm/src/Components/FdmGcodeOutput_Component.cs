/*
 * Turns FDM simulation data into printer G-code, writes it to disk, can send it to a printer, and
 * shows the toolpath preview and debug text on the Grasshopper canvas. For most machine types a
 * compiler chosen by machine type produces the G-code. For Bambu, the compiled G-code is placed
 * between start and end scripts taken from a template 3MF, and a copy of that template is written
 * with the new G-code inside. Saved files go into base/toolpaths
 * gcode/yyyy-MM-dd/toolpaths_yyMMdd_NNN, and one counter covers both file kinds. Uploads start
 * only when the Upload input turns on, always after the save, and run asynchronously. Three fields
 * carry upload state from one solve to the next, and the upload's completion triggers a new solve
 * so Info shows the result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Globalization;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Toolpaths.Core;
using Toolpaths.Core.Compilers;
using Toolpaths.Core.Components.Base;
using Toolpaths.Fdm.Core;
using Toolpaths.Fdm.Goo;
using Toolpaths.Fdm.Parameters;
using Toolpaths.Fdm.Uploaders;
using Rhino.Geometry;
using Toolpaths.Fdm.Compilers;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Xml.Linq;

namespace Toolpaths.Fdm.Components
{
    public class FdmGcodeOutput_Component : AutoValueListInput
    {

        private const string MachineTypeParamName = "Machine Type";
        private const string DefaultMachineType = "klipper";
        private const string OutputDirectoryParamName = "Output Directory";
        private const string Template3mfParamName = "Template 3MF";
        private const string SaveParamName = "Save";
        private const string UploadParamName = "Upload";
        private const string PrinterIpParamName = "Printer IP Address";
        private const string StartPrintParamName = "Start Print";
        private const string ToolpathsFolderName = "toolpaths gcode";
        private const string FilePrefix = "toolpaths";
        /// <summary>
        /// Last known upload result. It is merged into the Info output on every solve, so it stays
        /// visible until the next upload replaces it. Because it starts non-empty, Info shows it
        /// even before any upload.
        /// </summary>
        private string _persistentUploadStatus = "Upload not attempted.";

        /// <summary>
        /// Blocks overlapping uploads. It is set just before the async upload starts and cleared on
        /// the UI thread when the upload ends.
        /// </summary>
        private bool _isUploadInProgress;

        /// <summary>
        /// The Upload value from the previous solve, used to detect the false-to-true change that
        /// starts an upload.
        /// </summary>
        private bool _previousUploadState;

        /// <summary>
        /// Optional inputs handed to the AutoValueListInput base; Machine Type is the only entry
        /// and gets a value list from GetValueListItems.
        /// </summary>
        private static readonly IGH_Param[] _allParameters = new IGH_Param[]
        {
            new Param_String { Name = MachineTypeParamName, NickName = "Machine", Description = "Target machine profile (Klipper, RepRap, Prusa, Bambu).", Optional = true, Access = GH_ParamAccess.item }
        };

        /// <summary>
        /// The false argument leaves out the byte order mark, so saved files and the MD5 input both
        /// begin directly with G-code text.
        /// </summary>
        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

        protected override IGH_Param[] AllParameters => _allParameters;

        protected override int FirstMutableInputParamIndex => 1;

        /// <summary>
        /// Initializes a new instance of the FdmGcodeOutput_Component class.
        /// </summary>
        public FdmGcodeOutput_Component()
          : base("FDM G-code Output", "FDM G-code",
              "Compiles a program to G-code, saves it into a dated folder hierarchy, and can upload it to the target printer.",
              "Toolpaths", "FDM")
        {
        }

        /// <summary>
        /// Inputs are referred to by registration order: 0 Simulation Data, 1 Output Directory, 2
        /// Save, 3 Upload, 4 Printer IP, 5 Start Print, 6 Template. The Optional flags below use
        /// those positions.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new FdmSimulationDataParameter(), "Simulation Data", "D", "The simulation data from the Machine component.", GH_ParamAccess.item);
            pManager.AddTextParameter(OutputDirectoryParamName, "Dir", "Directory where the G-code hierarchy will be generated (defaults to Desktop).", GH_ParamAccess.item, string.Empty);
            pManager.AddBooleanParameter(SaveParamName, SaveParamName, "Save the compiled G-code to disk under the toolpaths/date folder structure.", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter(UploadParamName, UploadParamName, "Upload the freshly saved G-code to the selected machine (automatically triggers Save).", GH_ParamAccess.item, false);
            pManager.AddTextParameter(PrinterIpParamName, "IP", "Printer IP address (e.g. 192.168.0.102).", GH_ParamAccess.item, string.Empty);
            pManager.AddBooleanParameter(StartPrintParamName, "Start", "Start the print after uploading (if supported by the machine).", GH_ParamAccess.item, false);
            pManager.AddTextParameter(Template3mfParamName, "Template", "[Bambu only] Path to a template .gcode.3mf file from Bambu Studio.", GH_ParamAccess.item, string.Empty);
            // Output Directory may be left unconnected; ResolveBaseDirectory then falls back to
            // the Desktop or Documents folder.
            pManager[1].Optional = true; 
            pManager[3].Optional = true; // Upload 
            pManager[4].Optional = true; // Printer IP 
            pManager[6].Optional = true; // Template 
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("G-code", "G", "The compiled G-code.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Toolpath", "T", "The resulting toolpath geometry.", GH_ParamAccess.list);
            pManager.AddTextParameter("Info", "Info", "Status of the save/upload operation.", GH_ParamAccess.item);
            pManager.AddTextParameter("Verbose Debug", "D", "Detailed debug output of individual machine movements.", GH_ParamAccess.item);
            pManager.AddTextParameter("Toolpath Debug", "TD", "Concise debug output of the toolpath structure and properties.", GH_ParamAccess.item);
        }

        /// <summary>
        /// The dictionary is keyed by parameter name, ignoring case. Each item shows a display name
        /// and carries the lowercase machine key as a quoted text expression.
        /// </summary>
        protected override Dictionary<string, List<GH_ValueListItem>> GetValueListItems()
        {
            return new Dictionary<string, List<GH_ValueListItem>>(StringComparer.InvariantCultureIgnoreCase)
            {
                {
                    MachineTypeParamName,
                    new List<GH_ValueListItem>
                    {
                        new GH_ValueListItem("Klipper", "\"klipper\""),
                        new GH_ValueListItem("RepRap", "\"reprap\""),
                        new GH_ValueListItem("Prusa", "\"prusa\""),
                        new GH_ValueListItem("Bambu", "\"bambu\"")
                    }
                }
            };
        }

        /// <summary>
        /// Makes sure the Machine Type input exists as soon as the component is placed, before the
        /// first solve.
        /// </summary>
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            EnsureMachineTypeInput();
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Repeated on every solve so the input is restored if it was removed. The inputs after
            // index 0 are looked up by name because the mutable input can change their positions.
            EnsureMachineTypeInput();

            // 1) Get typed simulation data
            FdmSimulationDataGoo? dataGoo = null;
            // Without simulation data the solve stops quietly and sets no outputs and no message.
            if (!DA.GetData(0, ref dataGoo) || dataGoo?.Value == null)
            {
                return;
            }

            var simData = dataGoo.Value;
            var program = simData.Program;
            var settings = simData.Settings;

            if (program == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid program provided.");
                return;
            }

            if (program.Type != ToolpathType.FDM)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "This component only accepts FDM programs.");
                return;
            }

            string machineType = ReadMachineType(DA);
            string outputDirectory = string.Empty;
            // Every optional input is read by name; when it is absent, its local variable keeps
            // the default declared just above.
            int outDirIndex = FindInputIndex(OutputDirectoryParamName);
            if (outDirIndex >= 0)
                DA.GetData(outDirIndex, ref outputDirectory);
                
            bool save = false;
            int saveIndex = FindInputIndex(SaveParamName);
            if (saveIndex >= 0)
                DA.GetData(saveIndex, ref save);
                
            bool upload = false;
            int uploadIndex = FindInputIndex(UploadParamName);
            if (uploadIndex >= 0)
                DA.GetData(uploadIndex, ref upload);
                
            string printerIp = string.Empty;
            int i1 = FindInputIndex(PrinterIpParamName);
            if (i1 >= 0) DA.GetData(i1, ref printerIp);

            bool startPrint = false;
            int i2 = FindInputIndex(StartPrintParamName);
            if (i2 >= 0) DA.GetData(i2, ref startPrint);
            
            string template3mfPath = string.Empty;
            int i3 = FindInputIndex(Template3mfParamName);
            if(i3 >= 0) DA.GetData(i3, ref template3mfPath);

            // Example: Upload is true on three solves in a row; only the first starts an upload.
            // It must go false and back to true to upload again.
            bool triggerUpload = upload && !_previousUploadState; // rising edge only
            // Stored after triggerUpload is computed, so the comparison always uses the previous
            // solve's value.
            _previousUploadState = upload;

            // AttemptStartUpload needs a file that exists on disk, so saving is forced for this
            // solve only; the stored Upload state is not affected.
            if (triggerUpload && !save)
            {
                save = true; // ensure file gets written before upload
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Upload always saves the file first; the Save toggle was enabled automatically.");
            }

            // ---- Compile or Package G-code ----
            string finalGcode = string.Empty; // This will hold G-code from any machine type for preview
            string? savedFilePath = null;
            string info = string.Empty;

            // Bambu does not use CreateCompiler here. The package needs a template and a save, and
            // its G-code is the template scripts around the compiled body.
            if (machineType.Equals("bambu", StringComparison.InvariantCultureIgnoreCase))
            {
                // Without Save no Bambu output is produced at all: every output is blanked and the
                // solve returns before preview geometry is built.
                if (!save)
                {
                    info = "Save is false. Bambu package will not be created.";
                    DA.SetData(0, string.Empty);
                    DA.SetData(1, null);
                    DA.SetData(2, info);
                    DA.SetData(3, string.Empty); // Verbose Debug
                    DA.SetData(4, string.Empty); // Toolpath Debug
                    return;
                }

                // finalGcode may come back null when the package fails before assembly, so it is
                // replaced with an empty string for the preview output.
                if (!TrySaveBambuPackage(simData, outputDirectory, template3mfPath, out finalGcode, out savedFilePath))
                {
                    upload = false;
                    if (finalGcode == null)
                        finalGcode = string.Empty;
                    info = "Failed to create Bambu package.";
                }
                else
                {
                    info = $"Bambu package saved to: {savedFilePath}";
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, info);
                }
            }
            else
            {
                // Blank or unknown machine types still get a compiler; CreateCompiler reports a
                // remark or warning for these fallbacks.
                var compiler = CreateCompiler(machineType, settings);
                if (compiler == null)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"No compiler available for machine type '{machineType}'.");
                    return;
                }
                finalGcode = compiler.Compile(program, null, false);

                // When Save is off, info stays empty and savedFilePath stays null, so a triggered
                // upload is then rejected for lack of a file.
                if (save)
                {
                    if (!TrySaveGcode(finalGcode, outputDirectory, out savedFilePath))
                    {
                        upload = false;
                    }
                    else
                    {
                        info = $"G-code file saved to: {savedFilePath}";
                    }
                }
            }


            // Runs after the save so the path from this solve is used. A failed save leaves the
            // path null, and AttemptStartUpload reports that no file was saved.
            if (triggerUpload)
            {
                AttemptStartUpload(savedFilePath, printerIp, startPrint, machineType);
            }

            // ---- Preview Geometry ----
            var geometries = new List<Curve>();
            var consoleSummary = new StringBuilder();
            var consoleDebug = new System.Text.StringBuilder();
            // Counts toolpath start commands. Move commands are tagged with the current count,
            // which is 0 before the first start command.
            int i = 0;
            // The TCP offset carries over from one command to the next: once a command sets
            // bedmesh.tcpOffset, later geometry uses it until another command changes it.
            Vector3d tcpOffset = Vector3d.Zero;
            Vector3d sensorOffset = Vector3d.Zero;

            foreach (var cmd in program.Commands)
            {
                // Start commands add only summary text (toolpath number, speed, flow) and draw no
                // geometry.
                if (cmd is ToolpathStartCommand startCmd)
                {
                    UpdateOffsetsFromParameters(startCmd.Parameters, ref tcpOffset, ref sensorOffset);
                    i++;
                    consoleSummary.Append($"Toolpath {i}:");
                    // Track config but don't draw a line
                    double feedrate = GetParameter(startCmd.Parameters, "Feedrate", 0.0);
                    if (feedrate > 0) consoleSummary.Append($" Speed={feedrate:F0}");
                    double flow = GetParameter(startCmd.Parameters, "Flow", 1.0);
                    consoleSummary.Append($" Flow={flow:F2}");
                    
                    consoleSummary.Append(" | Commands: ");
                }
                else if (cmd is ToolpathEndCommand)
                {
                    consoleSummary.AppendLine();
                }
                else if (cmd is ToolpathCommand toolCmd)
                {
                    UpdateOffsetsFromParameters(toolCmd.Parameters, ref tcpOffset, ref sensorOffset);

                    // Handle dense rendered path if available
                    if (toolCmd.Parameters != null && toolCmd.Parameters.TryGetValue("RenderedPolyline", out var polyObj) && polyObj is Polyline polyline)
                    {
                        geometries.Add(new PolylineCurve(polyline));
                    }
                    else
                    {
                        // DuplicateCurve works on a copy, so the Transform below does not change
                        // the geometry stored in the program.
                        var curve = toolCmd.Geometry.DuplicateCurve();
                        curve.Transform(Transform.Translation(new Vector3d(-tcpOffset.X, -tcpOffset.Y, 0.0)));
                        geometries.Add(curve);
                    }

                    
                        consoleDebug.AppendLine($"Toolpath {i}: {toolCmd.Geometry.GetType().Name}");
                        if (toolCmd.Parameters != null && toolCmd.Parameters.TryGetValue("Feedrate", out var fr)) consoleDebug.AppendLine($"  Speed: {fr:F0}");
                        // Flow scale stats are shown only when the value is a non-empty double
                        // array; other types and empty arrays add nothing to either debug output.
                        if (toolCmd.Parameters != null && toolCmd.Parameters.TryGetValue("SegmentFlowScales", out var flows) && flows is double[] arr && arr.Length > 0)
                        {
                            double min = arr.Min();
                            double max = arr.Max();
                            double avg = arr.Average();
                            consoleDebug.AppendLine($"  FlowScale: min={min:F3} avg={avg:F3} max={max:F3}");
                            consoleSummary.Append($" FlowScale[min/avg/max]={min:F2}/{avg:F2}/{max:F2}, ");
                        }

                        consoleSummary.Append($"{toolCmd.Geometry.GetType().Name}, ");
                }
                else if (cmd is RapidMoveCommand rapid)
                {
                    // Rapid moves whose start point is invalid are skipped entirely, so they add
                    // neither a line nor debug text.
                    if (rapid.StartPoint.IsValid)
                    {
                        // Uses the same X/Y TCP shift as the curves, so rapids line up with the
                        // drawn toolpaths.
                        Point3d start = ApplyOffset(rapid.StartPoint, tcpOffset);
                        Point3d end = ApplyOffset(rapid.EndPoint, tcpOffset);
                        geometries.Add(new LineCurve(start, end));
                        consoleDebug.AppendLine($"Toolpath {i}: RapidMove");
                        consoleSummary.Append("RapidMove, ");
                    }

                }
            }



            // JoinCurves merges curves whose ends touch, so the Toolpath output can hold fewer
            // curves than there were commands.
            DA.SetData(0, finalGcode ?? string.Empty);
            if (geometries.Count > 0)
                DA.SetDataList(1, Curve.JoinCurves(geometries));
            else
                DA.SetData(1, null);

            // Example: a save plus the initial status gives "G-code file saved to: <path> |
            // Upload: Upload not attempted.".
            if (!string.IsNullOrWhiteSpace(_persistentUploadStatus))
            {
                info = string.IsNullOrWhiteSpace(info) ? _persistentUploadStatus : info + " | Upload: " + _persistentUploadStatus;
            }

            DA.SetData(2, info);
            DA.SetData(3, consoleDebug.ToString());
            DA.SetData(4, consoleSummary.ToString());
        }

        /// <summary>
        /// Creates the Bambu package (.gcode.3mf) by reusing template scripts and wrapping them around our custom G-code.
        /// </summary>
        private bool TrySaveBambuPackage(FdmSimulationData simData, string outputDir, string templatePath, out string finalGcode, out string? savedFilePath)
        {
            // Callers must handle a null finalGcode on every early return; only the assembled text
            // is assigned later.
            finalGcode = null!;
            savedFilePath = null;

            // The template is checked before anything is compiled, so a missing template costs no
            // compilation.
            if (string.IsNullOrWhiteSpace(templatePath) || !File.Exists(templatePath))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Bambu machine type requires a valid Template 3MF file path.");
                return false;
            }

            if (!ExtractScriptsFromTemplate(templatePath, out string startScript, out string endScript))
            {
                return false; // Error already reported
            }

            // Compile the inner G-code using our BambuCompiler
            var bambuCompiler = new BambuCompiler(simData.Settings);
            // The BambuCompiler is used directly here, independent of the machine type lookup in
            // CreateCompiler.
            string compiledGcode = bambuCompiler.Compile(simData.Program, null, false);

            // The assembly order is: template start script, custom start lines, compiled body,
            // custom end lines, template end script.
            var sb = new StringBuilder();
            sb.Append(startScript);

            if (simData.Settings.StartGcode != null && simData.Settings.StartGcode.Any())
            {
                // The leading "\n" together with AppendLine sets the marker off on its own line.
                // Blank custom lines are dropped.
                sb.AppendLine("\n;-- Custom GH Start G-code --");
                foreach (var line in simData.Settings.StartGcode)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                        sb.AppendLine(line);
                }
            }

            sb.Append(compiledGcode);

            if (simData.Settings.EndGcode != null && simData.Settings.EndGcode.Any())
            {
                sb.AppendLine("\n;-- Custom GH End G-code --");
                foreach (var line in simData.Settings.EndGcode)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                        sb.AppendLine(line);
                }
            }

            sb.Append(endScript);

            finalGcode = sb.ToString();

            // Uses the same folder and name scheme as TrySaveGcode; DetermineNextFileIndex counts
            // both .gcode and .gcode.3mf files, so the two kinds share one counter per day.
            string baseDir = ResolveBaseDirectory(outputDir);
            if (string.IsNullOrWhiteSpace(baseDir))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not determine a directory to save the Bambu package.");
                return false;
            }

            Directory.CreateDirectory(baseDir);
            string toolpathsFolder = Path.Combine(baseDir, ToolpathsFolderName);
            Directory.CreateDirectory(toolpathsFolder);
            string dateFolderName = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string dateFolderPath = Path.Combine(toolpathsFolder, dateFolderName);
            Directory.CreateDirectory(dateFolderPath);

            string datePrefix = DateTime.Now.ToString("yyMMdd", CultureInfo.InvariantCulture);
            int nextIndex = DetermineNextFileIndex(dateFolderPath, datePrefix);
            // Example: three existing files for 14 March 2025 give toolpaths_250314_004.gcode.3mf
            // in the 2025-03-14 folder.
            string fileName = $"{FilePrefix}_{datePrefix}_{nextIndex:D3}.gcode.3mf";
            savedFilePath = Path.Combine(dateFolderPath, fileName);

            // File.Copy does not overwrite here, so an existing file of the same name throws and
            // is reported by the catch block below.
            try
            {
                // 1) Copy template .3mf to new output
                File.Copy(templatePath, savedFilePath, false);

                // Update mode opens the copied archive so entries can be deleted and added in
                // place; all other template entries stay unchanged.
                using (var zip = ZipFile.Open(savedFilePath, ZipArchiveMode.Update))
                {
                    // 2) Overwrite plate_1.gcode
                    var gcodeEntry = zip.GetEntry("Metadata/plate_1.gcode");
                    // ZipArchive.CreateEntry does not replace an existing entry with the same
                    // name, so the old entry is deleted first to avoid two entries named
                    // plate_1.gcode.
                    gcodeEntry?.Delete(); // We recreate it so compression settings are sane

                    var newEntry = zip.CreateEntry("Metadata/plate_1.gcode", CompressionLevel.Optimal);
                    using (var entryStream = newEntry.Open())
                    using (var writer = new StreamWriter(entryStream, Utf8NoBom))
                    {
                        writer.Write(finalGcode);
                    }

                    // 3) Update the MD5 for the gcode file.
                    var md5Entry = zip.GetEntry("Metadata/plate_1.gcode.md5");
                    md5Entry?.Delete();

                    // The hash covers Encoding.UTF8.GetBytes of finalGcode, which has no BOM.
                    // These are the same bytes Utf8NoBom writes above, so the stored MD5 matches
                    // the entry's contents.
                    var newMd5Entry = zip.CreateEntry("Metadata/plate_1.gcode.md5", CompressionLevel.Optimal);
                    using (var entryStream = newMd5Entry.Open())
                    using (var writer = new StreamWriter(entryStream, Encoding.ASCII))
                    {
                        writer.Write(ComputeMd5Hex(finalGcode));
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Failed to create Bambu package: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Extracts the header and footer scripts from a template .3mf file.
        /// </summary>
        private bool ExtractScriptsFromTemplate(string templatePath, out string startScript, out string endScript)
        {
            startScript = string.Empty;
            endScript = string.Empty;
            try
            {
                // The template is opened read-only; the copy made later is the file that gets
                // changed.
                using (var zip = ZipFile.OpenRead(templatePath))
                {
                    var entry = zip.GetEntry("Metadata/plate_1.gcode");
                    if (entry == null)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Template is missing Metadata/plate_1.gcode.");
                        return false;
                    }

                    string plateContent;
                    using (var stream = entry.Open())
                    using (var reader = new StreamReader(stream, Encoding.UTF8, true))
                    {
                        plateContent = reader.ReadToEnd();
                    }

                    // Splitting on "\n" and trimming "\r" accepts both LF and CRLF files. Both
                    // scripts are rejoined with "\n" only.
                    var lines = plateContent.Split(new[] { "\n" }, StringSplitOptions.None).Select(l => l.TrimEnd('\r')).ToList();

                    int startEndIndex = lines.FindIndex(l => l.IndexOf("; MACHINE_START_GCODE_END", StringComparison.InvariantCultureIgnoreCase) >= 0);
                    int executableStartIndex = startEndIndex >= 0 ? startEndIndex + 1 : Math.Max(0, lines.FindIndex(l => l.IndexOf("; EXECUTABLE_BLOCK_START", StringComparison.InvariantCultureIgnoreCase) >= 0));

                    // The start script ends before the first match, looking for markers in this
                    // order: layer change, "; layer num", "; FEATURE:", then the first G0/G1 move
                    // at or after the start.
                    int markerChange = -1;
                    if (executableStartIndex < lines.Count)
                    {
                        markerChange = lines.FindIndex(executableStartIndex, l => l.StartsWith("; CHANGE_LAYER", StringComparison.InvariantCultureIgnoreCase));
                        if (markerChange == -1)
                            markerChange = lines.FindIndex(executableStartIndex, l => l.StartsWith("; layer num", StringComparison.InvariantCultureIgnoreCase));
                        if (markerChange == -1)
                            markerChange = lines.FindIndex(executableStartIndex, l => l.StartsWith("; FEATURE:", StringComparison.InvariantCultureIgnoreCase));
                        if (markerChange == -1)
                            markerChange = lines.FindIndex(executableStartIndex, l => l.StartsWith("G0", StringComparison.InvariantCultureIgnoreCase) || l.StartsWith("G1", StringComparison.InvariantCultureIgnoreCase));
                    }

                    // Searches the whole file, not only after the start point; every line after
                    // the last G0/G1 move becomes the end script.
                    int executableEndIndex = lines.FindLastIndex(l => l.StartsWith("G0", StringComparison.InvariantCultureIgnoreCase) || l.StartsWith("G1", StringComparison.InvariantCultureIgnoreCase));

                    if (markerChange <= 0 || executableEndIndex == -1 || markerChange >= lines.Count)
                    {
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not parse template G-code to locate start or end sections.");
                        return false;
                    }

                    // A trailing newline is added so the first compiled line does not join the
                    // last template line.
                    startScript = string.Join("\n", lines.Take(markerChange));
                    if (!string.IsNullOrEmpty(startScript) && !startScript.EndsWith("\n", StringComparison.Ordinal))
                        startScript += "\n";

                    // If the last move is the final line, endScript stays empty.
                    if (executableEndIndex + 1 < lines.Count)
                    {
                        endScript = string.Join("\n", lines.Skip(executableEndIndex + 1));
                        // A leading newline makes the end script start on a fresh line even when
                        // the text before it has no trailing newline.
                        if (!string.IsNullOrEmpty(endScript) && !endScript.StartsWith("\n", StringComparison.Ordinal))
                            endScript = "\n" + endScript;
                        if (!string.IsNullOrEmpty(endScript) && !endScript.EndsWith("\n", StringComparison.Ordinal))
                            endScript += "\n";
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Failed to read or parse template .3mf file: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns 32 uppercase hex digits for the 16-byte MD5 of the UTF-8 text; for example byte
        /// 0x0A becomes "0A".
        /// </summary>
        private static string ComputeMd5Hex(string content)
        {
            using (var md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(Encoding.UTF8.GetBytes(content));
                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Stops at the first failed check: uploader available, saved file exists, host valid, no
        /// upload running, and start print supported. An unsupported start print still uploads,
        /// just without starting the job.
        /// </summary>
        private void AttemptStartUpload(string? savedFilePath, string printerIp, bool startPrint, string machineType)
        {
            var uploader = CreateUploader(machineType);
            if (uploader == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Upload for machine type '{machineType}' is not implemented.");
                return;
            }

            if (string.IsNullOrWhiteSpace(savedFilePath) || !File.Exists(savedFilePath))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Upload requested but no G-code file was saved.");
                return;
            }

            string normalizedHost = NormalizeHost(printerIp);
            if (string.IsNullOrEmpty(normalizedHost))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"Invalid printer IP address: '{printerIp}'. Provide a value like 192.168.0.102.");
                return;
            }

            if (_isUploadInProgress)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Upload already in progress. Please wait for it to finish.");
                return;
            }

            if (startPrint && !uploader.SupportsStartPrint)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    $"Start print is not supported for machine type '{machineType}'. Uploading without starting the job.");
                startPrint = false;
            }

            _isUploadInProgress = true;
            _persistentUploadStatus = $"Initiating upload of {Path.GetFileName(savedFilePath)} to {normalizedHost}...";
            AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, _persistentUploadStatus);

            // The continuation runs on the thread pool, so every component state change and
            // runtime message is sent to the Rhino UI thread.
            uploader.UploadAsync(normalizedHost, savedFilePath, startPrint)
                .ContinueWith(task =>
                {
                    string finalStatus;

                    if (task.IsFaulted)
                    {
                        var exception = task.Exception;
                        var details = new StringBuilder();
                        if (exception != null)
                        {
                            // Handle returning true marks each flattened inner exception as
                            // handled, so nothing is rethrown; each message goes into the status
                            // and into its own error remark.
                            exception.Flatten().Handle(ex =>
                            {
                                details.Append(ex.Message);
                                details.Append(' ');
                                Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
                                {
                                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Upload error detail: {ex.Message}");
                                }));

                                return true;
                            });
                        }

                        finalStatus = $"Upload failed: {details.ToString().Trim()}";
                    }
                    else if (task.IsCanceled)
                    {
                        finalStatus = "Upload canceled.";
                    }
                    else
                    {
                        // On success the uploader's returned string becomes the status text shown
                        // in Info.
                        finalStatus = task.Result;
                    }

                    // ExpireSolution(true) runs SolveInstance again to show the new status. Upload
                    // is usually still true then, so _previousUploadState blocks a repeat upload.
                    Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
                    {
                        _persistentUploadStatus = finalStatus;
                        _isUploadInProgress = false;
                        AddRuntimeMessage(task.Status == TaskStatus.RanToCompletion ? GH_RuntimeMessageLevel.Remark : GH_RuntimeMessageLevel.Error, finalStatus);
                        this.ExpireSolution(true);
                    }));
                }, TaskScheduler.Default);
        }

        /// <summary>
        /// A blank type becomes klipper, and the switch compares lowercased text against the
        /// DefaultMachineType constant and literal keys. Prusa and unknown types compile as Klipper
        /// and add a message.
        /// </summary>
        private IGCodeCompiler? CreateCompiler(string machineType, FdmSettingsData settings)
        {
            if (string.IsNullOrWhiteSpace(machineType))
                machineType = DefaultMachineType;

            switch (machineType.ToLowerInvariant())
            {
                case DefaultMachineType:
                    return new KlipperCompiler(settings);
                case "reprap":
                    return new RepRapCompiler(settings);
                case "bambu":
                    return new BambuCompiler(settings);
                case "prusa":
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        $"Machine type '{machineType}' currently reuses Klipper compilation.");
                    return new KlipperCompiler(settings);
                default:
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"Unknown machine type '{machineType}'. Falling back to Klipper compilation.");
                    return new KlipperCompiler(settings);
            }
        }

        /// <summary>
        /// Only klipper and reprap return an uploader; every other type returns null, which
        /// AttemptStartUpload reports as a warning that upload is not implemented.
        /// </summary>
        private IGcodeUploader? CreateUploader(string machineType)
        {
            if (string.IsNullOrWhiteSpace(machineType))
                machineType = DefaultMachineType;

            switch (machineType.ToLowerInvariant())
            {
                case DefaultMachineType:
                    return new KlipperUploader();
                case "reprap":
                    return new RepRapUploader();
                case "prusa":
                case "bambu":
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns klipper when the input is missing, unread or blank; otherwise the value is
        /// trimmed and lowercased.
        /// </summary>
        private string ReadMachineType(IGH_DataAccess DA)
        {
            string machineType = DefaultMachineType;
            int machineTypeIndex = FindInputIndex(MachineTypeParamName);
            if (machineTypeIndex >= 0)
            {
                string? value = null;
                if (DA.GetData<string>(machineTypeIndex, ref value) && !string.IsNullOrWhiteSpace(value))
                {
                    machineType = value.Trim().ToLowerInvariant();
                }
            }

            return machineType;
        }

        /// <summary>
        /// On any exception the message is reported and false is returned. savedFilePath may
        /// already hold the intended path when the write itself fails.
        /// </summary>
        private bool TrySaveGcode(string gcode, string? providedDirectory, out string? savedFilePath)
        {
            savedFilePath = null;
            try
            {
                string baseDirectory = ResolveBaseDirectory(providedDirectory);
                if (string.IsNullOrWhiteSpace(baseDirectory))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not determine a directory to save the G-code.");
                    return false;
                }

                Directory.CreateDirectory(baseDirectory);
                string toolpathsFolder = Path.Combine(baseDirectory, ToolpathsFolderName);
                Directory.CreateDirectory(toolpathsFolder);

                string today = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                string dateFolder = Path.Combine(toolpathsFolder, today);
                Directory.CreateDirectory(dateFolder);

                // Example: the fifth save on 14 March 2025 writes <base>/toolpaths
                // gcode/2025-03-14/toolpaths_250314_005.gcode.
                string datePrefix = DateTime.Now.ToString("yyMMdd", CultureInfo.InvariantCulture);
                int nextIndex = DetermineNextFileIndex(dateFolder, datePrefix);
                string fileName = $"{FilePrefix}_{datePrefix}_{nextIndex:D3}.gcode";
                savedFilePath = Path.Combine(dateFolder, fileName);
                File.WriteAllText(savedFilePath, gcode, Utf8NoBom);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"G-code successfully saved to: {savedFilePath}");
                return true;
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Failed to save file: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// A supplied directory is only trimmed, not checked; otherwise the Desktop is used if it
        /// exists, else the Documents folder.
        /// </summary>
        private static string ResolveBaseDirectory(string? providedDirectory)
        {
            if (!string.IsNullOrWhiteSpace(providedDirectory))
            {
                return providedDirectory.Trim();
            }

            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (!string.IsNullOrWhiteSpace(desktop) && Directory.Exists(desktop))
            {
                return desktop;
            }

            return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }

        /// <summary>
        /// Returns one more than the highest index found for today's prefix, or 1 for an empty or
        /// missing folder. Names that do not split into exactly three underscore parts with a
        /// numeric third part are ignored.
        /// </summary>
        private static int DetermineNextFileIndex(string folder, string datePrefix)
        {
            int maxIndex = 0;
            if (Directory.Exists(folder))
            {
                string prefix = $"{FilePrefix}_{datePrefix}_";
                // A .gcode.3mf name would leave "003.gcode" after GetFileNameWithoutExtension and
                // fail the number parse, which is why the second loop removes the full double
                // extension itself.
                var files = Directory.GetFiles(folder, $"{prefix}*.gcode");
                foreach (var file in files)
                {
                    string name = Path.GetFileNameWithoutExtension(file);
                    var parts = name.Split('_');
                    if (parts.Length == 3 && int.TryParse(parts[2], out int parsed) && parsed > maxIndex)
                    {
                        maxIndex = parsed;
                    }
                }
                
                // Example: toolpaths_250314_001.gcode and toolpaths_250314_003.gcode.3mf give a
                // highest index of 3, so 4 is returned. D3 only pads, so index 1000 prints as four
                // digits.
                var files3mf = Directory.GetFiles(folder, $"{prefix}*.gcode.3mf");
                foreach (var file in files3mf)
                {
                    string name = Path.GetFileName(file);
                    if (name.EndsWith(".gcode.3mf", StringComparison.InvariantCultureIgnoreCase))
                    {
                        name = name.Substring(0, name.Length - ".gcode.3mf".Length);
                    }
                    var parts = name.Split('_');
                    if (parts.Length == 3 && int.TryParse(parts[2], out int parsed) && parsed > maxIndex)
                    {
                        maxIndex = parsed;
                    }
                }
            }

            return maxIndex + 1;
        }

        private static string NormalizeHost(string hostOrIp)
        {
            if (string.IsNullOrWhiteSpace(hostOrIp))
            {
                return string.Empty;
            }

            string trimmed = hostOrIp.Trim();
            if (trimmed.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase) ||
                trimmed.StartsWith("https://", StringComparison.InvariantCultureIgnoreCase))
            {
                if (Uri.TryCreate(trimmed, UriKind.Absolute, out Uri? uri))
                {
                    return uri.Authority;
                }

                return string.Empty;
            }

            return trimmed.TrimEnd('/');
        }

        /// <summary>
        /// Names are matched without regard to case, so an input that is already present is never
        /// added a second time.
        /// </summary>
        private void EnsureMachineTypeInput()
        {
            if (!Params.Input.Any(p => string.Equals(p.Name, MachineTypeParamName, StringComparison.InvariantCultureIgnoreCase)))
            {
                AddRemoveParameter(AllParameters.First(p => p.Name == MachineTypeParamName));
            }
        }

        /// <summary>
        /// Returns -1 when no input has the name; callers then skip the read and keep their
        /// defaults.
        /// </summary>
        private int FindInputIndex(string name)
        {
            return Params.Input.FindIndex(p => string.Equals(p.Name, name, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Goo values are unwrapped through ScriptVariable before Convert.ChangeType. Any
        /// conversion failure returns the default. Example: an int 1800 read as double gives
        /// 1800.0, while the text "abc" gives the default.
        /// </summary>
        private static T GetParameter<T>(Dictionary<string, object> parameters, string key, T defaultValue)
        {
            if (parameters.TryGetValue(key, out object val))
            {
                try
                {
                    if (val is Grasshopper.Kernel.Types.IGH_Goo goo)
                    {
                        return (T)Convert.ChangeType(goo.ScriptVariable(), typeof(T));
                    }
                    return (T)Convert.ChangeType(val, typeof(T));
                }
                catch
                {
                    return defaultValue;
                }
            }
            return defaultValue;
        }

        /// <summary>
        /// A missing key leaves the current offset unchanged, which is why offsets carry over
        /// between commands during the preview loop.
        /// </summary>
        private static void UpdateOffsetsFromParameters(Dictionary<string, object>? parameters, ref Vector3d tcpOffset, ref Vector3d sensorOffset)
        {
            if (parameters == null)
            {
                return;
            }

            if (TryExtractVector(parameters, "bedmesh.tcpOffset", out Vector3d tcp))
            {
                tcpOffset = tcp;
            }

            if (TryExtractVector(parameters, "bedmesh.sensorOffset", out Vector3d sensor))
            {
                sensorOffset = sensor;
            }
        }

        /// <summary>
        /// Only Vector3d and GH_Vector values are accepted; a null value or any other type returns
        /// false and a zero vector.
        /// </summary>
        private static bool TryExtractVector(Dictionary<string, object>? parameters, string key, out Vector3d vector)
        {
            vector = Vector3d.Zero;
            if (parameters == null)
            {
                return false;
            }

            if (!parameters.TryGetValue(key, out object value) || value == null)
            {
                return false;
            }

            if (value is Vector3d vec)
            {
                vector = vec;
                return true;
            }

            if (value is Grasshopper.Kernel.Types.GH_Vector ghVec)
            {
                vector = ghVec.Value;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only X and Y are shifted and Z is kept. Invalid points are returned unchanged so that
        /// later validity checks still see them as invalid.
        /// </summary>
        private static Point3d ApplyOffset(Point3d point, Vector3d tcpOffset)
        {
            if (!point.IsValid)
            {
                return point;
            }

            return new Point3d(
                point.X - tcpOffset.X,
                point.Y - tcpOffset.Y,
                point.Z);
        }

        protected override Bitmap Icon => Properties.Resources.FDM_gcode_icon;

        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID, so it must stay
        /// the same.
        /// </summary>
        public override Guid ComponentGuid => new("a1d5a8a0-a8b1-4f33-8a1a-2b3b4b5b6b9e");

        public override GH_Exposure Exposure => GH_Exposure.tertiary;
    }
}
