/*
 * Builds FDM definitions in GH_Documents, mostly wired as a user would wire them, and checks what
 * comes out of each stage. Processor adds an FdmProcessor fed from a toolpath output, Run solves
 * the document until its async workers are done, and Data and Text read the latest simulation data
 * or a text output; G-code Output and Simulator take the processor's output 0 as their source.
 * Extrusions parses the X, Y and E of extruding G1 lines, so move positions and extrusion amounts
 * can be compared with the input square. Tests that save files write under
 * TestEnvironment.TempDir, and several set the active canvas document before solving.
 */
using System.Globalization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Special;
using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Core.Goo;
using Toolpaths.Fdm.Components;
using Toolpaths.Fdm.Core;
using Toolpaths.Fdm.Goo;
using Xunit;
using static Toolpaths.Tests.RootTests;

namespace Toolpaths.Tests;

/// <summary>The stand-ins' UI queue and canvas are shared: the document tests run alone.</summary>
[CollectionDefinition("FDM pipeline", DisableParallelization = true)]
public class FdmPipelineCollection { }

/// <summary>The FDM pipeline (toolpath, defaults, processor, G-code output and upload, simulator,
/// robots) solved through the Grasshopper stand-in's document, as a user's definition would be.</summary>
[Collection("FDM pipeline")]
public class FdmPipelineTests
{
    /// <summary>Picks the named item in the value list a menu-added input got, as a user would.</summary>
    private static void Pick(GH_Component c, string input, string item)
    {
        // The input found by name and the one value list among its sources; Single throws unless
        // the menu gave exactly one.
        var list = c.Params.Input.First(i => i.Name == input).Sources.OfType<GH_ValueList>().Single();
        // FindIndex gives −1 when no item has that name.
        list.SelectItem(list.ListItems.FindIndex(i => i.Name == item));
    }

    /// <summary>
    /// The single string on the given output; the cast fails on any other type.
    /// </summary>
    internal static string Text(GH_Component c, int output) => (string)Out(c, output).Single();

    /// <summary>
    /// The last item over all branches of output 0: in hybrid mode the preview is published before
    /// the full simulation, and this reads whichever came last.
    /// </summary>
    internal static FdmSimulationData Data(GH_Component processor) =>
        ((FdmSimulationDataGoo)processor.Params.Output[0].VolatileData.AllData(true).Last()).Value;

    /// <summary>Adds to the document an FDM Processor in the given mode fed by the toolpaths and,
    /// when given, machine and defaults.</summary>
    internal static FdmProcessor_Component Processor(GH_Document doc, int mode, IGH_Param toolpaths, object machine = null, IGH_Param defaults = null)
    {
        // Inputs by index are 0 toolpaths, 1 machine, 2 defaults and 3 processor mode; toolpaths
        // and defaults are wired to other components' outputs, while machine and mode are values
        // that Wire supplies.
        var processor = new FdmProcessor_Component();
        processor.Params.Input[0].AddSource(toolpaths);
        if (machine != null) Wire(processor.Params.Input[1], machine);
        if (defaults != null) processor.Params.Input[2].AddSource(defaults);
        Wire(processor.Params.Input[3], mode);
        doc.AddObject(processor, false);
        return processor;
    }

    /// <summary>Solves the document until the processor's async workers have run to the end.</summary>
    internal static FdmProcessor_Component Run(GH_Document doc, FdmProcessor_Component processor)
    {
        // Keeps solving while the processor reports work in progress; the call must return true
        // within the 60000 limit, and afterwards no worker may remain.
        Assert.True(doc.SolveUntilIdle(() => processor.IsProcessing, 60000));
        Assert.False(processor.IsProcessing);
        Assert.Equal(0, processor.WorkerCount);
        return processor;
    }

    /// <summary>FDM Toolpath on a square with a bead section of 0.1 mm² (EMode 0, the default).</summary>
    private static FdmToolpath_Component SquareToolpath(GH_Document doc, double x = 0, double z = 0.2)
    {
        var toolpath = new FdmToolpath_Component();
        // The E cross-section input is added from the menu before Set can fill it.
        Menu(toolpath, "E cross-section");
        Set(toolpath, "Curve", Square(x, 0, 20, z));
        Set(toolpath, "E cross-section", 0.1);
        doc.AddObject(toolpath, false);
        return toolpath;
    }

    /// <summary>The (X, Y, E) of each extruding G1 move.</summary>
    internal static List<double[]> Extrusions(string gcode) => gcode.Split('\n')
        .Where(l => l.StartsWith("G1 X") && l.Contains(" E"))
        .Select(l => new[] { 'X', 'Y', 'E' }.Select(a => double.Parse(l.Split(' ').First(w => w[0] == a).Substring(1), CultureInfo.InvariantCulture)).ToArray())
        .ToList();

    [Fact]
    public void Square_through_toolpath_defaults_and_processor_gives_gcode_that_follows_it_and_is_saved_numbered()
    {
        // A temporary output folder, with the new document made the active canvas's document.
        var dir = TestEnvironment.TempDir();
        var doc = new GH_Document();
        Grasshopper.Instances.ActiveCanvas.Document = doc;

        var toolpath = new FdmToolpath_Component();
        // E width and Speed are menu inputs and must be added before Set can reach them.
        Menu(toolpath, "E width", "Speed");
        Set(toolpath, "Curve", Square(0, 0, 20, 0.2));
        Set(toolpath, "E width", 0.5);
        Set(toolpath, "Speed", 30.0);
        var defaults = new FdmDefaults_Component();
        Menu(defaults, "EMode", "Extruder Temperature", "Bed Temperature", "Start G-code", "End G-code");
        // EMode 1 together with the toolpath's E width of 0.5 is what the stadium-section E check
        // below rests on.
        Set(defaults, "EMode", 1);
        Set(defaults, "Extruder Temperature", 210.0);
        Set(defaults, "Bed Temperature", 60.0);
        Set(defaults, "Start G-code", new[] { "M117 Start", "G28" });
        Set(defaults, "End G-code", "M84");
        doc.AddObject(toolpath, false);
        doc.AddObject(defaults, false);
        // FDM Defaults wired to the processor's Defaults input carries the machine part too.
        var processor = Run(doc, Processor(doc, 0, toolpath.Params.Output[0], defaults: defaults.Params.Output[0]));

        var output = new FdmGcodeOutput_Component();
        // The output's input 0 takes the processor's simulation data.
        output.Params.Input[0].AddSource(processor.Params.Output[0]);
        Set(output, "Output Directory", dir);
        Set(output, "Save", true);
        doc.AddObject(output, false);
        Assert.True(doc.SolveUntilIdle());

        string gcode = Text(output, 0);
        var lines = gcode.Split('\n').Select(l => l.Trim()).ToList();
        // The start script comes before the E reset, and the bed heat-up (M190) before the
        // extruder's (M109).
        Assert.True(lines.IndexOf("M117 Start") < lines.IndexOf("G92 E0"));
        Assert.True(lines.IndexOf("M190 S60.0") < lines.IndexOf("M109 S210.0"));
        // The end script is the last non-empty line.
        Assert.Equal("M84", lines.Last(l => l.Length > 0));
        // The extrusion moves walk the square's corners, at 30 mm/s, with E growing by the bead
        // volume (width 0.5 on a 0.2 layer, stadium section) over the filament section each side.
        var moves = Extrusions(gcode);
        // Starting from the origin, the four extrusions end at (20, 0), (20, 20), (0, 20) and (0,
        // 0).
        Assert.Equal(new[] { 20.0, 20, 0, 0 }, moves.Select(m => m[0]));
        Assert.Equal(new[] { 0.0, 20, 20, 0 }, moves.Select(m => m[1]));
        // 30 mm/s is 1800 mm/min on every line that starts with G1 X.
        Assert.All(lines.Where(l => l.StartsWith("G1 X")), l => Assert.EndsWith("F1800.00", l));
        // Stadium area h (w − h (1 − π / 4)) = 0.2 × (0.5 − 0.0429) ≈ 0.0914 mm², times 20 mm ≈
        // 1.828 mm³, over the 1.75 mm filament's 2.405 mm² ≈ 0.760 mm of E per side.
        double side = 20 * (0.5 - 0.2 * (1 - Math.PI / 4)) * 0.2 / (Math.PI * 1.75 * 1.75 / 4);
        // E is absolute: each side's gain is its value minus the one before, the first counted
        // from 0, within 3%.
        for (int i = 0; i < 4; i++) Assert.Equal(side, moves[i][2] - (i == 0 ? 0 : moves[i - 1][2]), side * 0.03);

        // Saved under Dir/toolpaths gcode/<date>/ with the next number of the day.
        string folder = Path.Combine(dir, "toolpaths gcode", DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        // The file name is toolpaths_ plus the date as yyMMdd and a three-digit count.
        string prefix = "toolpaths_" + DateTime.Now.ToString("yyMMdd", CultureInfo.InvariantCulture);
        Assert.Equal(gcode, File.ReadAllText(Path.Combine(folder, prefix + "_001.gcode")));
        // Solving the output again saves a second file, numbered _002.
        output.ExpireSolution(true);
        Assert.True(File.Exists(Path.Combine(folder, prefix + "_002.gcode")));
    }

    [Theory]
    [InlineData(0.3, 1.0)]
    [InlineData(0.0, 4.0)]
    public void Defaults_min_layer_height_and_meshing_resolution_reach_the_build(double minLayer, double meshing)
    {
        var doc = new GH_Document();
        var defaults = new FdmDefaults_Component();
        // Both are menu inputs on the defaults component.
        Menu(defaults, "Meshing Resolution", "Min Layer Height");
        Set(defaults, "Meshing Resolution", meshing);
        Set(defaults, "Min Layer Height", minLayer);
        doc.AddObject(defaults, false);
        // The processor in mode 0 on the 20 mm square at layer 0.2.
        var processor = Run(doc, Processor(doc, 0, SquareToolpath(doc).Params.Output[0], defaults: defaults.Params.Output[0]));

        // The program's one toolpath command.
        var print = Data(processor).Program.Commands.OfType<ToolpathCommand>().Single();
        // The square's 0.2 layer is under a 0.3 minimum: degenerate, nothing extrudes.
        Assert.Equal(minLayer > 0.2, ((double[])print.Parameters["SegmentVolumes"]).Sum() == 0);
        // Samples lie about one meshing resolution apart along the 80 mm.
        int samples = ((SampleBuffer)print.Parameters["SampleBuffer"]).Count;
        // 80 mm of path at one sample per meshing step gives 80 samples at 1.0 and 20 at 4.0, with
        // up to 12 more allowed.
        Assert.InRange(samples, 80 / meshing, 80 / meshing + 12);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    public void Processor_modes_publish_their_payloads_and_their_workers_run_to_the_end(int mode)
    {
        var doc = new GH_Document();
        // One processor fed by two squares, the second 30 mm along X.
        var processor = Processor(doc, mode, SquareToolpath(doc).Params.Output[0]);
        processor.Params.Input[0].AddSource(SquareToolpath(doc, 30).Params.Output[0]);
        var simulator = new FdmSimulator_Component();
        simulator.Params.Input[0].AddSource(processor.Params.Output[0]);
        var output = new FdmGcodeOutput_Component();
        output.Params.Input[0].AddSource(processor.Params.Output[0]);
        doc.AddObject(simulator, false);
        doc.AddObject(output, false);
        var kinds = new List<string>();
        // After each solution, records the payload kind of the latest simulation data, or null
        // while there is none, so the order of publishing can be checked.
        doc.SolutionEnd += (_, _) => kinds.Add(processor.Params.Output[0].VolatileData.AllData(true).OfType<FdmSimulationDataGoo>().LastOrDefault()?.Value.PayloadKind.ToString());
        Run(doc, processor);

        var data = Data(processor);
        Assert.Empty(simulator.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        if (mode == 1)
        {
            // Preview: a lightweight playback of the path, no program; G-code needs Simulation mode.
            Assert.Equal(FdmSimulationPayloadKind.LightweightSimulationPreview, data.PayloadKind);
            // Preview mode builds no program, so G-code Output reports an invalid program.
            Assert.Null(data.Program);
            Assert.NotEmpty(data.LightweightPreviewPlayback.Segments);
            // Its bounds hold both squares, (0, 0)-(20, 20) and (30, 0)-(50, 20).
            Assert.InRange(data.LightweightPreviewPlayback.Bounds.Min.X, -0.5, 0);
            // The bounds may reach half a mm beyond the two squares' X range of 0..50.
            Assert.InRange(data.LightweightPreviewPlayback.Bounds.Max.X, 50, 50.5);
            Assert.DoesNotContain("FullSimulation", kinds);
            Assert.Contains("Invalid program provided.", output.RuntimeMessages(GH_RuntimeMessageLevel.Error));
            return;
        }
        Assert.Equal(FdmSimulationPayloadKind.FullSimulation, data.PayloadKind);
        // Four extrusions per square, eight in all.
        Assert.Equal(8, Extrusions(Text(output, 0)).Count);
        // Hybrid publishes the lightweight preview first, then the full simulation.
        if (mode == 2) Assert.True(kinds.IndexOf("LightweightSimulationPreview") >= 0 && kinds.IndexOf("LightweightSimulationPreview") < kinds.IndexOf("FullSimulation"), string.Join(",", kinds));
        else Assert.DoesNotContain("LightweightSimulationPreview", kinds);
    }

    [Theory]
    [InlineData(10, 0.2, false, "")]
    [InlineData(90, 0.2, false, "XY")]
    [InlineData(10, 60, false, "Z")]
    [InlineData(150, 0.2, true, "")]
    public void Processor_flags_toolpaths_outside_the_machine_build_volume(double x, double z, bool centerPrint, string exceeds)
    {
        var doc = new GH_Document();
        // A 100 × 100 × 50 build volume.
        var machine = new FdmMachineDataGoo(new FdmMachineData(buildVolume: new BoundingBox(0, 0, 0, 100, 100, 50), centerPrintXY: centerPrint));
        // SquareToolpath(x, z) is a 20 mm square from (x, 0) at height z: x 10 fits, x 90 runs to
        // 110 past max X, z 60 is over 50, and x 150 fits only once centred.
        var processor = Run(doc, Processor(doc, 0, SquareToolpath(doc, x, z).Params.Output[0], machine));

        var data = Data(processor);
        Assert.Equal(exceeds == "XY", data.ExceedMaxX);
        Assert.Equal(exceeds == "Z", data.ExceedMaxZ);
        Assert.False(data.ExceedMinX || data.ExceedMinY || data.ExceedMaxY || data.ExceedMinZ);
        // Output 1 lists error strings: one when a bound is exceeded, none otherwise.
        var errors = Out(processor, 1).Cast<string>().ToList();
        Assert.Equal(exceeds == "" ? 0 : 1, errors.Count);
        if (exceeds != "") Assert.StartsWith($"Toolpaths exceed machine bounds in {exceeds}.", errors[0]);
        // Center Print XY moves the print to the volume's centre before the check.
        if (centerPrint) Assert.Equal(new Point3d(50, 50, z), data.ToolpathsBounds.Center);
    }

    [Fact]
    public void Processor_reuses_its_build_when_only_the_extruder_colour_changes()
    {
        // A machine with one extruder made by the extruder component from index 0, the nozzle
        // size, 1.75 filament and the colour.
        object Machine(double nozzle, System.Drawing.Color colour) =>
            new FdmMachineDataGoo(new FdmMachineData(extruders: new[] { (FdmExtruderData)Out(Solve(new FdmExtruder_Component(), 0, nozzle, 1.75, colour))[0] }));
        var doc = new GH_Document();
        var processor = Processor(doc, 0, SquareToolpath(doc).Params.Output[0], Machine(0.4, System.Drawing.Color.Red));
        // The value source that Wire attached to the machine input; Rebuild swaps the value it
        // holds.
        var machine = processor.Params.Input[1].Sources[0];
        Program Rebuild(object goo)
        {
            machine.ClearData();
            machine.AddVolatileData(new GH_Path(0), 0, goo);
            // Expiring the processor makes it solve again with the new machine value.
            processor.ExpireSolution(true);
            return Data(Run(doc, processor)).Program;
        }
        var first = Data(Run(doc, processor)).Program;

        // The same Program instance comes back after a colour-only change, while the settings take
        // the new colour.
        Assert.Same(first, Rebuild(Machine(0.4, System.Drawing.Color.Blue)));
        Assert.Equal(System.Drawing.Color.Blue.ToArgb(), Data(processor).Settings.Machine.PrimaryExtruder.PrintMaterialColor.ToArgb());
        // A 0.6 nozzle gives a new program with its own toolpath commands.
        var other = Rebuild(Machine(0.6, System.Drawing.Color.Blue));
        Assert.NotSame(first, other);
        Assert.NotEmpty(other.Commands.OfType<ToolpathCommand>());
    }

    [Fact]
    public void Simulator_plays_the_program_at_the_given_time_and_bakes_its_meshes()
    {
        var doc = new GH_Document();
        var processor = Processor(doc, 0, SquareToolpath(doc).Params.Output[0]);
        var simulator = new FdmSimulator_Component();
        simulator.Params.Input[0].AddSource(processor.Params.Output[0]);
        Set(simulator, "Time", 0.5);
        Set(simulator, "Bake Meshes", true);
        doc.AddObject(simulator, false);
        Run(doc, processor);
        // Output 0 is a time value and output 1 the baked meshes.
        double half = (double)Out(simulator, 0).Single();
        var meshes = Out(simulator, 1).Cast<Mesh>().ToList();
        Assert.NotEmpty(meshes);
        var box = BoundingBox.Empty;
        meshes.ForEach(m => box.Union(m.GetBoundingBox(true)));
        // The meshes cover the square from 0 to 20 plus up to half a mm of bead, and their top
        // lies between the layer height 0.2 and 0.4.
        Assert.InRange(box.Min.X, -0.5, 0);
        Assert.InRange(box.Max.Y, 20, 20.5);
        Assert.InRange(box.Max.Z, 0.2, 0.4);

        // At the end the tool has risen by the safe clearance (20) above the path's last point.
        Set(simulator, "Time", 1.0);
        Set(simulator, "Bake Meshes", false);
        simulator.ExpireSolution(true);
        Assert.True(doc.SolveUntilIdle());
        // Doubling Time from 0.5 to 1.0 doubles output 0.
        Assert.Equal(2 * half, (double)Out(simulator, 0).Single(), 9);
        // Output 2, the tool point, ends over the square's start and end (0, 0) at 0.2 + 20.
        Assert.Equal(new Point3d(0, 0, 20.2), (Point3d)Out(simulator, 2).Single());
        // With baking off there are no meshes.
        Assert.Empty(Out(simulator, 1));
    }

    /// <summary>A G-code Output in a new document given simulation data (built from the square), its Dir and Save.</summary>
    private static FdmGcodeOutput_Component Output(out GH_Document doc, out string dir, FdmSettingsData settings = null)
    {
        doc = new GH_Document();
        Grasshopper.Instances.ActiveCanvas.Document = doc;
        dir = TestEnvironment.TempDir();
        var output = new FdmGcodeOutput_Component();
        // Default settings: no machine given and an extruder temperature of 210.
        settings ??= new FdmSettingsData(null, new FdmProcessData(extruderTemperature: 210));
        // The program is built straight from FdmProgramBuilder on one square with a 0.1 section,
        // without a processor component.
        var program = new FdmProgramBuilder(settings).Build(new List<ToolpathGoo> { FdmPipelineRulesTests.Path(Square(0, 0, 20, 0.2), ("E cross-section", 0.1)) }, CancellationToken.None, null);
        // The simulation data is put straight on input 0 as volatile data at path {0}.
        output.Params.Input[0].AddVolatileData(new GH_Path(0), 0, new FdmSimulationDataGoo(new FdmSimulationData(program, settings)));
        Set(output, "Output Directory", dir);
        Set(output, "Save", true);
        doc.AddObject(output, false);
        // With Save on, this first solve already saves a file.
        Assert.True(doc.SolveUntilIdle());
        return output;
    }

    [Theory]
    [InlineData("Klipper", "; Generated by Toolpaths for Klipper", "M109 S210.0")]
    [InlineData("RepRap", "; Generated by Toolpaths for RepRapFirmware", "M116")]
    [InlineData("Prusa", "; Generated by Toolpaths for Klipper", "M109 S210.0")]
    public void GcodeOutput_compiles_for_the_machine_type_and_saves_the_file(string machineType, string header, string heatUp)
    {
        var output = Output(out var doc, out var dir);
        Pick(output, "Machine Type", machineType);
        Assert.True(doc.SolveUntilIdle());

        string gcode = Text(output, 0);
        // The header names the compiler used; Prusa gets the Klipper one, as the remark checked at
        // the end says.
        Assert.StartsWith(header, gcode);
        // The firmware's heat-up line, with line endings normalised before the search.
        Assert.Contains(heatUp + "\n", gcode.Replace("\r", ""));
        Assert.Equal(4, Extrusions(gcode).Count);
        // The last saved .gcode by name must match the text output and be named on output 2.
        string saved = Directory.GetFiles(dir, "*.gcode", SearchOption.AllDirectories).OrderBy(f => f).Last();
        Assert.Equal(gcode, File.ReadAllText(saved));
        Assert.Contains(saved, Text(output, 2));
        if (machineType == "Prusa") Assert.Contains("Machine type 'prusa' currently reuses Klipper compilation.", output.RuntimeMessages(GH_RuntimeMessageLevel.Remark));
    }

    [Fact]
    public void GcodeOutput_for_bambu_wraps_the_program_in_the_template_3mf_scripts()
    {
        // A template package: a folder with Metadata/plate_1.gcode, whose own moves sit between
        // start and end markers, and a model file, zipped to template.gcode.3mf.
        string source = TestEnvironment.TempDir(), template = Path.Combine(TestEnvironment.TempDir(), "template.gcode.3mf");
        Directory.CreateDirectory(Path.Combine(source, "Metadata"));
        File.WriteAllText(Path.Combine(source, "Metadata", "plate_1.gcode"), "; HEADER_BLOCK_START\n; MACHINE_START_GCODE_END\nM104 S220 ; template start\n; CHANGE_LAYER\nG1 X1 Y1 E1\nG1 X2 Y2 E2\nM400 ; template end\n");
        File.WriteAllText(Path.Combine(source, "3dmodel.model"), "<model/>");
        Zip("CreateFromDirectory", source, template);
        var output = Output(out var doc, out var dir);
        Pick(output, "Machine Type", "Bambu");
        Assert.True(doc.SolveUntilIdle());
        // Without a template path, the Bambu type writes an error.
        Assert.Contains("Bambu machine type requires a valid Template 3MF file path.", output.RuntimeMessages(GH_RuntimeMessageLevel.Error));

        Set(output, "Template 3MF", template);
        output.ExpireSolution(true);
        Assert.True(doc.SolveUntilIdle());
        string gcode = Text(output, 0);
        // The template's lines up to its start marker lead the output and its end line closes it,
        // while its own G1 moves are dropped.
        Assert.StartsWith("; HEADER_BLOCK_START\n; MACHINE_START_GCODE_END\nM104 S220 ; template start\n", gcode);
        Assert.EndsWith("\nM400 ; template end\n", gcode);
        Assert.DoesNotContain("G1 X1 Y1 E1", gcode);
        Assert.Equal(4, Extrusions(gcode).Count);
        Assert.Contains("M73 P100", gcode);
        // Exactly one package is saved.
        string package = Directory.GetFiles(dir, "*.gcode.3mf", SearchOption.AllDirectories).Single();
        // One numbering a day for .gcode and .gcode.3mf: the first (klipper) solve saved _001.
        Assert.EndsWith("_002.gcode.3mf", package);
        string unpacked = TestEnvironment.TempDir();
        Zip("ExtractToDirectory", package, unpacked);
        string plate = File.ReadAllText(Path.Combine(unpacked, "Metadata", "plate_1.gcode"));
        // The packaged plate file equals the output text.
        Assert.Equal(gcode, plate);
        // The uppercase hex MD5 of the plate's UTF-8 bytes must equal the .md5 file beside it.
        string md5 = string.Concat(System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(plate)).Select(b => b.ToString("X2")));
        Assert.Equal(md5, File.ReadAllText(Path.Combine(unpacked, "Metadata", "plate_1.gcode.md5")));
        // Other template entries are carried into the package.
        Assert.True(File.Exists(Path.Combine(unpacked, "3dmodel.model")));
    }

    /// <summary>ZipFile's (source, destination) calls, from the framework's zip assembly.</summary>
    private static void Zip(string method, string from, string to) =>
        Type.GetType("System.IO.Compression.ZipFile, System.IO.Compression.FileSystem, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", true)
            .GetMethod(method, new[] { typeof(string), typeof(string) }).Invoke(null, new object[] { from, to });

    [Theory]
    [InlineData("Klipper")]
    [InlineData("RepRap")]
    public void Upload_sends_the_saved_file_to_the_printer_and_starts_the_print(string machineType)
    {
        // A local printer server on a free port, disposed at the end of the test.
        using var printer = new Printers.PrinterServer(Printers.PrinterServer.FreePort());
        var output = Output(out var doc, out var dir);
        // The helper's first solve already saved a file; the upload is compared with the last
        // saved one.
        Set(output, "Save", false);
        Pick(output, "Machine Type", machineType);
        Set(output, "Printer IP Address", printer.Address);
        Set(output, "Start Print", true);
        Set(output, "Upload", true);
        output.ExpireSolution(true);
        // Keeps solving until output 2 reports a successful upload, and fails showing that text
        // otherwise.
        Assert.True(doc.SolveUntilIdle(() => !Text(output, 2).Contains("Upload successful"), 30000), Text(output, 2));

        string saved = Directory.GetFiles(dir, "*.gcode", SearchOption.AllDirectories).OrderBy(f => f).Last();
        string name = Path.GetFileName(saved);
        if (machineType == "Klipper")
        {
            // Klipper: the file arrives under its own name, with the print field set to true.
            Assert.Equal(File.ReadAllBytes(saved), printer.Files[name]);
            Assert.Equal("true", printer.Fields["print"]);
        }
        else
        {
            // RepRap: the file lands under 0:/gcodes/, and one M32 command naming that path starts
            // the print.
            Assert.Equal(File.ReadAllBytes(saved), printer.Files["0:/gcodes/" + name]);
            Assert.Equal(new[] { $"M32 \"0:/gcodes/{name}\"" }, printer.Commands);
            Assert.Contains("Print started", Text(output, 2));
        }
    }

    [Fact]
    public void Operation_overrides_reach_the_gcode_of_its_toolpaths()
    {
        var operation = new FdmOperation_Component();
        // Op-Name, Speed and Z Axis Speed are menu inputs.
        Menu(operation, "Op-Name", "Speed", "Z Axis Speed");
        // Two squares, the first with its own Feedrate of 10 and the second at z 0.4.
        Set(operation, "Toolpaths", new[] { FdmPipelineRulesTests.Path(Square(0, 0, 20, 0.2), ("E cross-section", 0.1), ("Feedrate", 10.0)), FdmPipelineRulesTests.Path(Square(0, 0, 20, 0.4), ("E cross-section", 0.1)) });
        Set(operation, "Op-Name", "Walls");
        Set(operation, "Speed", 40.0);
        Set(operation, "Z Axis Speed", 5.0);
        // Solved on its own, outside any document.
        operation.ComputeData();
        var data = (OperationData)Out(operation).Single();
        Assert.Equal("Walls", data.Name);
        // Override keys are stored without spaces, so Z Axis Speed becomes ZAxisSpeed.
        Assert.Equal(5.0, data.OverrideParameters["ZAxisSpeed"]);
        Assert.False(data.OverrideParameters.ContainsKey("Z Axis Speed"));

        var doc = new GH_Document();
        var processor = Run(doc, Processor(doc, 0, operation.Params.Output[0]));
        // The program is compiled with the Klipper compiler directly, without an output component.
        string gcode = new Toolpaths.Fdm.Compilers.KlipperCompiler(Data(processor).Settings).Compile(Data(processor).Program, null, false);
        var moves = gcode.Split('\n').Where(l => l.StartsWith("G1 X")).ToList();
        Assert.Equal(8, moves.Count);
        // Speed 40 mm/s is F2400 on every move, the first square's own Feedrate of 10 included.
        Assert.All(moves, l => Assert.EndsWith("F2400.00", l.Trim()));
        // Four moves at z 0.4, those of the second square.
        Assert.Equal(4, moves.Count(l => l.Contains("Z0.4000")));
    }
}
