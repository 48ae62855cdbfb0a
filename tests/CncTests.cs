using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Toolpaths.Cnc.Components;
using Toolpaths.Cnc.Goo;
using Toolpaths.Core;
using Toolpaths.Core.Goo;
using Toolpaths.Core.Parameters;
using Xunit;
using static Toolpaths.Tests.RootTests;

namespace Toolpaths.Tests;

/// <summary>The CNC plug-in's components solved through the Grasshopper stand-in (behind its licence
/// check: created directly, as the host would after a Proceed). Helper signatures keep to core types:
/// the .gha resolves only once the tests run.</summary>
public class CncTests
{
    /// <summary>Shows an optional input (as its menu would) and gives it the value.</summary>
    private static T With<T>(T component, IGH_Param param, object value) where T : GH_Component
    {
        // The input is marked optional before it is registered, as a menu-shown input would be,
        // and its value goes into branch {0} at index 0, so the component sees exactly one item.
        param.Optional = true;
        component.Params.RegisterInputParam(param);
        param.AddVolatileData(new GH_Path(0), 0, value);
        return component;
    }

    /// <summary>
    /// Assert.Single fails unless the output holds exactly one item across all branches, and then
    /// returns that item.
    /// </summary>
    private static IGH_Goo Single(GH_Component component, int output = 0) => Assert.Single(component.Params.Output[output].VolatileData.AllData(true));

    /// <summary>
    /// The inputs in order are number, the name "Tool n", diameter, an optional shaft diameter,
    /// then 20, 25 and 50. The CreateTool test reads these back as the flute top, the shoulder top
    /// and the length below the holder.
    /// </summary>
    private static IGH_Goo Tool(int number, double diameter, double? shaft = null) =>
        Single(Solve(new CreateTool_Component(), number, $"Tool {number}", diameter, shaft, 20.0, 25.0, 50.0));

    /// <summary>
    /// The cast to object hands the whole array over as one argument, so a params object[]
    /// parameter cannot spread the tools into separate arguments.
    /// </summary>
    private static IGH_Goo Library(params IGH_Goo[] tools) => Single(Solve(new CreateLibrary_Component(), (object)tools));

    private static IGH_Goo Toolpath(Curve curve, params (IGH_Param param, object value)[] inputs)
    {
        var component = new CncToolpath_Component();
        // Each extra input is registered after the component's own inputs, and only then is the
        // curve given to it positionally.
        foreach (var (param, value) in inputs) With(component, param, value);
        return Single(Solve(component, curve));
    }

    private static IGH_Goo Operation(int tool, double rpm, IGH_Goo[] toolpaths, params (IGH_Param param, object value)[] inputs)
    {
        // SpindleSpeed is always shown and set, so each operation carries its own rpm. The
        // toolpaths and the tool number follow as positional values.
        var component = With(new CncOperation_Component(), new Param_Number { Name = "SpindleSpeed" }, rpm);
        foreach (var (param, value) in inputs) With(component, param, value);
        return Single(Solve(component, toolpaths, tool));
    }

    /// <summary>
    /// A closed five-point polyline, traced counterclockwise from (x0, y0) at height z, so its
    /// first cut runs along y = y0 in +X.
    /// </summary>
    private static PolylineCurve Rectangle(double x0, double y0, double x1, double y1, double z) =>
        new(new[] { new Point3d(x0, y0, z), new Point3d(x1, y0, z), new Point3d(x1, y1, z), new Point3d(x0, y1, z), new Point3d(x0, y0, z) });

    /// <summary>
    /// A 30 by 20 rectangle at z -2. Its perimeter is 100 and its first side runs from (10, 10) to
    /// (40, 10).
    /// </summary>
    private static PolylineCurve Rectangle() => Rectangle(10, 10, 40, 30, -2);

    /// <summary>
    /// A 50 by 40 stock with its top at z 0 and its bottom at -10. The height and depth checks
    /// below depend on these values.
    /// </summary>
    private static Brep Stock() => Brep.CreateFromBox(new BoundingBox(0, 0, -10, 50, 40, 0));

    /// <summary>
    /// The inputs are toolpaths, machine, defaults and stock. Gcode and Simulation pass a tool
    /// library goo in the machine slot.
    /// </summary>
    private static GH_Component Process(object toolpaths, IGH_Goo? machine = null, IGH_Goo? defaults = null, GeometryBase? stock = null) =>
        Solve(new CncProcessor_Component(), toolpaths, machine, defaults, stock);

    /// <summary>The rectangle with tool 1 through the processor: its simulation data.</summary>
    private static IGH_Goo Simulation(GeometryBase stock) =>
        Single(Process(new[] { Operation(1, 12000, new[] { Toolpath(Rectangle()) }) }, Library(Tool(1, 6)), null, stock));

    private static GH_Component GcodeOutput(IGH_Goo simulation, string machine = "linuxcnc", string? dir = null, bool save = false) =>
        Solve(With(new CncGcodeOutput_Component(), new Param_String { Name = "Machine Type" }, machine), simulation, dir, save, false);

    private static List<string> Gcode(object toolpaths, IGH_Goo? library = null, IGH_Goo? defaults = null)
    {
        // When no library is given, tools 1 (6 mm) and 2 (3 mm) are supplied, which covers every
        // operation these tests build.
        var processor = Process(toolpaths, library ?? Library(Tool(1, 6), Tool(2, 3)), defaults, Stock());
        // Errors are checked before output is read, so a processor failure shows up here instead
        // of as a missing G-code string.
        Assert.Empty(processor.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        // Splitting on '\n' and trimming also strips any '\r'. A trailing newline leaves a final
        // empty entry, which the compile test expects after '%'.
        return ((string)Assert.Single(Out(GcodeOutput(Single(processor))))).Split('\n').Select(l => l.Trim()).ToList();
    }

    [Fact]
    public void CreateTool_stacks_flute_shoulder_and_shaft_solids()
    {
        var tool = ((ToolGoo)Tool(1, 6, 8)).Value;
        // A shaft diameter of 8 gives radius 4 above the shoulder. The flute and shoulder keep
        // radius 3 from the 6 mm diameter.
        Assert.Equal((1, 6.0, 8.0, 50.0), (tool.Number, tool.Diameter, tool.ShaftDiameter, tool.LengthBelowHolder));
        var expected = new Dictionary<CutterPartType, (double r, double z0, double z1)>
        {
            [CutterPartType.Flute] = (3, 0, 20), [CutterPartType.Shoulder] = (3, 20, 25), [CutterPartType.Shaft] = (4, 25, 50),
        };
        Assert.Equal(expected.Keys.OrderBy(k => k), tool.CutterParts.Keys.OrderBy(k => k));
        foreach (var part in expected)
        {
            var (brep, (r, z0, z1)) = (tool.CutterParts[part.Key], part.Value);
            Assert.True(brep.IsSolid);
            // Each part must be a plain cylinder; the shaft, for example, is pi·4²·(50 - 25) =
            // pi·16·25. The tolerance is 1% of the measured volume.
            Assert.Equal(Math.PI * r * r * (z1 - z0), brep.GetVolume(), 0.01 * brep.GetVolume());
            var box = brep.GetBoundingBox(true);
            // Rounding to six places absorbs small geometric noise. Max.X equals the radius only
            // because the parts are centred on the Z axis.
            Assert.Equal((z0, z1, r), (Math.Round(box.Min.Z, 6), Math.Round(box.Max.Z, 6), Math.Round(box.Max.X, 6)));
        }
    }

    [Fact]
    public void CreateHolder_stacks_a_cylinder_and_a_closed_frustum()
    {
        // The two segments have heights 10 and 20, lower diameters 30 and 30, and upper diameters
        // 30 and 20: a cylinder, then a frustum narrowing to 20.
        var holder = ((HolderGoo)Single(Solve(new CreateHolder_Component(), new[] { 10.0, 20 }, new[] { 30.0, 30 }, new[] { 30.0, 20 }, "ER20"))).Value;
        Assert.Equal("ER20", holder.Description);
        Assert.All(holder.HolderBreps, b => Assert.True(b.IsSolid));
        // A cylinder of radius 15 and height 10 has volume pi·225·10, about 7069, checked within
        // 70.
        Assert.Equal(Math.PI * 225 * 10, holder.HolderBreps[0].GetVolume(), 70.0);
        // A frustum of height 20 between radii 15 and 10 has volume pi·h/3·(R² + Rr + r²) =
        // pi·20/3·(225 + 150 + 100), about 9948.
        Assert.Equal(Math.PI * 20 / 3 * (225 + 150 + 100), holder.HolderBreps[1].GetVolume(), 100.0);
        // The frustum stands on the 10-high cylinder, so its top is at 10 + 20 = 30.
        Assert.Equal(30, holder.HolderBreps[1].GetBoundingBox(true).Max.Z, 6);
    }

    [Fact]
    public void CreateLibrary_warns_of_duplicate_numbers_and_keeps_the_later_tool()
    {
        // Tool 1 appears twice, first at 6 mm and then at 8 mm.
        var component = Solve(new CreateLibrary_Component(), (object)new[] { Tool(1, 6), Tool(2, 3), Tool(1, 8) });
        Assert.Equal("Duplicate tool numbers detected: 1. Later entries will overwrite earlier ones in the library.",
            Assert.Single(component.RuntimeMessages(GH_RuntimeMessageLevel.Warning)));
        var library = ((ToolLibraryGoo)Single(component)).Value;
        Assert.Equal(new[] { 1, 2 }, library.Tools.Keys.OrderBy(k => k));
        // The later duplicate wins, so tool 1 ends with diameter 8.
        Assert.Equal(8, library.Tools[1].Diameter);
    }

    [Fact]
    public void ImportToolTable_reads_a_linuxcnc_table_and_a_fusion_library()
    {
        var dir = TestEnvironment.TempDir();
        var tbl = Path.Combine(dir, "tools.tbl");
        // Each tool line's trailing ';' comment becomes its description. The leading comment line
        // yields no tool.
        File.WriteAllText(tbl, "; tool table\nT1 P1 Z0.0 D6.35 ;flat end mill\nT2 P2 Z0 D3.0 ; ball mill\nT3 P3 Z-12.5 D2.0 ;drill\n");
        var linuxcnc = Solve(new ToolTable_Component(), tbl, (int)ToolLibraryType.LinuxCNC);
        // The listing puts a T0 "No Tool" entry ahead of the file's tools and prints diameters
        // with three decimals.
        Assert.Equal(new object[] { "T0: Ø0.000 - No Tool", "T1: Ø6.350 - flat end mill", "T2: Ø3.000 - ball mill", "T3: Ø2.000 - drill" }, Out(linuxcnc, 1));
        Assert.Equal(3, ((ToolLibraryGoo)Single(linuxcnc)).Value.Tools[2].Diameter);

        var json = Path.Combine(dir, "tools.json");
        // The second entry is a bare holder with no tool data. Only the first entry becomes a
        // tool: it is numbered 3 from post-process and carries the two-segment ER20 holder.
        File.WriteAllText(json, @"{ ""data"": [
            { ""description"": ""6mm flat"", ""guid"": ""t3"", ""type"": ""flat end mill"", ""post-process"": { ""number"": 3 },
              ""geometry"": { ""DC"": 6, ""LCF"": 20, ""shoulder-length"": 25, ""LB"": 50, ""SFDM"": 6 },
              ""holder"": { ""description"": ""ER20"", ""guid"": ""h1"", ""segments"": [
                { ""height"": 10, ""lower-diameter"": 30, ""upper-diameter"": 30 }, { ""height"": 20, ""lower-diameter"": 30, ""upper-diameter"": 20 } ] } },
            { ""description"": ""a holder"", ""type"": ""holder"" } ] }");
        var fusion = Solve(new ToolTable_Component(), json, (int)ToolLibraryType.Fusion360);
        Assert.Equal(new object[] { "T0: Ø0.000 - No Tool", "T3: Ø6.000 - 6mm flat" }, Out(fusion, 1));
        var holder = Assert.Single(((ToolLibraryGoo)Single(fusion)).Value.Holders);
        Assert.Equal("ER20", holder.Description);
        // Both holder segments come out as solids.
        Assert.Equal(2, Out(fusion, 3).Cast<Brep>().Count(b => b.IsSolid));
        // The cutter's three parts come out as one solid: the union of the stacked cylinders.
        var cutter = (Brep)Assert.Single(Out(fusion, 2));
        Assert.True(cutter.IsSolid);
        // Flute, shoulder and shaft all have diameter 6 (SFDM 6), so their union is one cylinder
        // of radius 3 and length LB 50, with volume pi·9·50.
        Assert.Equal(Math.PI * 9 * 50, cutter.GetVolume(), 0.01 * Math.PI * 9 * 50);
    }

    [Fact]
    public void Rectangle_with_tool_1_through_the_processor_compiles_to_gcode()
    {
        var lines = Gcode(new[] { Operation(1, 12000, new[] { Toolpath(Rectangle()) }) });
        // The first line is skipped. Then come the tool change, its name comment, G54, the spindle
        // start and a 3 s dwell.
        Assert.Equal(new[] { "T1 M6", "(Tool: Tool 1)", "G54", "S12000 M3", "G4 P3.00" }, lines.Skip(1).Take(5));
        // The first G1 is the plunge and is skipped. The four sides follow at the 6000 cutting
        // feed, ending back at (10, 10).
        Assert.Equal(new[] { "G1 X40.0000 Y10.0000 Z-2.0000 F6000.00", "G1 X40.0000 Y30.0000 Z-2.0000 F6000.00", "G1 X10.0000 Y30.0000 Z-2.0000 F6000.00", "G1 X10.0000 Y10.0000 Z-2.0000 F6000.00" },
            lines.SkipWhile(l => !l.StartsWith("G1")).Skip(1).Take(4));
        // The program closes with M2, '%' and the empty entry left by the final newline.
        Assert.Equal(new[] { "M2", "%", "" }, lines.Skip(lines.Count - 3));
    }

    /// <summary>
    /// All rows use entry feed 500, ramp angle 30 and ramp length 10. Going back 10·cos 30 = 8.660
    /// from X 10 gives 1.3397, and rising 10·sin 30 = 5 from -2 gives Z 3.
    /// </summary>
    public static TheoryData<string, string, string[]> Strategies => new()
    {
        // Plunge: straight down at the start, no exit move; the tool then retracts where it ends.
        { "Plunge", "None", new[] { "G0 X10.0000 Y10.0000", "G1 X10.0000 Y10.0000 Z-2.0000 F500.00", "G1 X40.0000 Y10.0000 Z-2.0000 F6000.00" } },
        // Ramp entry: down to a point 10 behind the start and 5 above it, then along a 30 degree ramp.
        { "Ramp", "None", new[] { "G0 X1.3397 Y10.0000", "G1 X1.3397 Y10.0000 Z3.0000 F500.00", "G1 X10.0000 Y10.0000 Z-2.0000 F500.00", "G1 X40.0000 Y10.0000 Z-2.0000 F6000.00" } },
        // Ramp exit: up the ramp past the end, then the retract from there.
        { "Plunge", "Ramp", new[] { "G1 X10.0000 Y10.0000 Z-2.0000 F6000.00", "G1 X10.0000 Y1.3397 Z3.0000 F6000.00", "G0 X10.0000 Y1.3397 Z20.0000" } },
    };

    [Theory, MemberData(nameof(Strategies))]
    public void Toolpath_entry_and_exit_strategies(string entry, string exit, string[] expected)
    {
        // Entry, Exit and the ramp values are added as shown optional inputs on the toolpath
        // component.
        var toolpath = Toolpath(Rectangle(), (new Param_String { Name = "Entry" }, entry), (new Param_String { Name = "Exit" }, exit),
            (new Param_Number { Name = "EntryFeedrate" }, 500.0), (new Param_Number { Name = "RampAngle" }, 30.0), (new Param_Number { Name = "RampLength" }, 10.0));
        var lines = Gcode(new[] { Operation(1, 12000, new[] { toolpath }) });
        // The first expected line is located, and the rest must follow it directly. If it is
        // absent, IndexOf gives -1, Skip starts at the top, and the comparison fails.
        int at = lines.IndexOf(expected[0]);
        Assert.Equal(expected, lines.Skip(at).Take(expected.Length));
    }

    [Fact]
    public void Operations_change_tool_spindle_and_work_offset_and_link_by_a_z_hop()
    {
        // The first operation has two paths, the second one 2 deeper, so a link move is needed
        // between them.
        var first = Operation(1, 12000, new[] { Toolpath(Rectangle()), Toolpath(Rectangle(12, 12, 38, 28, -4)) });
        // The second operation changes to tool 2 at 8000 rpm and work offset 55, with its offset
        // point at (5, 5).
        var second = Operation(2, 8000, new[] { Toolpath(Rectangle(15, 15, 35, 25, -1)) },
            (new Param_Integer { Name = "WorkOffset" }, 55), (new Param_Point { Name = "Work Offset Point" }, new Point3d(5, 5, 0)));
        var lines = Gcode(new[] { first, second });
        // Between the two paths of the first operation: up to the safe height, across, down.
        int hop = lines.IndexOf("G0 X10.0000 Y10.0000 Z20.0000");
        // Two lines after the retract above (10, 10), the tool must be over (12, 12) at safe
        // height and then feed down to -4.
        Assert.Equal(new[] { "G0 X12.0000 Y12.0000 Z20.0000", "G1 X12.0000 Y12.0000 Z-4.0000 F6000.00" }, lines.Skip(hop + 2).Take(2));
        // Spindle off, the new tool, its offset (coordinates now relative to (5, 5)), spindle on again.
        int change = lines.IndexOf("T2 M6");
        // Just before the change come the last retract, over the first operation's final point,
        // and a spindle stop.
        Assert.Equal(new[] { "G0 X12.0000 Y12.0000 Z20.0000", "M5" }, lines.Skip(change - 2).Take(2));
        // The line right after T2 M6 is skipped. Then the new work offset, spindle speed and dwell
        // follow.
        Assert.Equal(new[] { "G55", "S8000 M3", "G4 P3.00" }, lines.Skip(change + 2).Take(3));
        // Corner (35, 15) of the third rectangle, less the (5, 5) offset point, gives X30 Y10.
        Assert.Contains("G1 X30.0000 Y10.0000 Z-1.0000 F6000.00", lines.Skip(change));
    }

    [Theory]
    [InlineData(10, 30, "G2 X30.0000 Y10.0000 I10.0000 J0.0000 F6000.00")]
    [InlineData(30, 10, "G3 X10.0000 Y10.0000 I-10.0000 J0.0000 F6000.00")]
    public void Arcs_compile_to_g2_clockwise_and_g3_counterclockwise(double fromX, double toX, string expected)
    {
        // Through (20, 20), both arcs have centre (20, 10) and radius 10. Going from 10 to 30 over
        // the top is clockwise, giving G2 with I = 20 - 10 = 10; the reverse is G3 with I = -10.
        var arc = new ArcCurve(new Arc(new Point3d(fromX, 10, -2), new Point3d(20, 20, -2), new Point3d(toX, 10, -2)));
        Assert.Contains(expected, Gcode(new[] { Operation(1, 12000, new[] { Toolpath(arc) }) }));
    }

    [Fact]
    public void Other_closed_curves_compile_to_segments_round_to_their_start()
    {
        var circle = new Circle(new Plane(new Point3d(25, 20, -2), Vector3d.ZAxis), 10).ToNurbsCurve();
        var lines = Gcode(new[] { Operation(1, 12000, new[] { Toolpath(circle) }) });
        // The cuts are the G1 lines at the cut depth; the plunge is the first of them.
        var cuts = lines.Where(l => l.StartsWith("G1") && l.Contains("Z-2.0000")).ToList();
        // The plunge lands on the start; the last segment comes back to it.
        Assert.Equal(cuts.First(), cuts.Last());
    }

    [Fact]
    public void Command_bundle_runs_before_the_toolpath()
    {
        var command = new CncCommand_Component();
        // A speed of 9000.4 is expected back as S9000, and the 1.5 s pause as G4 P1.50.
        With(command, new Param_Number { Name = "Spindle RPM" }, 9000.4);
        With(command, new Param_Number { Name = "Pause Seconds" }, 1.5);
        With(command, new Param_String { Name = "Comment" }, "Coolant on");
        With(command, new Param_String { Name = "Custom G-code" }, "M8");
        var bundle = Single(Solve(command));
        // The bundle goes to Commands Pre, registered here with list access.
        var toolpath = Toolpath(Rectangle(), (new CommandParameter { Name = "Commands Pre", Access = GH_ParamAccess.list }, bundle));
        var lines = Gcode(new[] { Operation(1, 12000, new[] { toolpath }) });
        int at = lines.IndexOf("(Coolant on)");
        // Comment, spindle, pause and custom code appear in that order, followed by a retract to
        // safe height before the path.
        Assert.Equal(new[] { "(Coolant on)", "S9000 M3", "G4 P1.50", "M8", "G0 Z20.0000" }, lines.Skip(at).Take(5));
    }

    [Fact]
    public void Defaults_set_safe_height_start_and_end_code_and_entry()
    {
        var component = With(new CncDefaults_Component(), new Param_String { Name = "Entry Strategy" }, "Ramp");
        // Two positional numbers come first, then the start and end code lines. The 30 is the safe
        // height that the G0 Z30 check expects.
        var defaults = Single(Solve(component, 9000.0, 30.0, new[] { "G64 P0.01" }, new[] { "M9" }));
        var lines = Gcode(new[] { Operation(1, 12000, new[] { Toolpath(Rectangle()) }) }, null, defaults);
        // The start code sits between START and END comment lines, after the modal setup line.
        Assert.Equal(new[] { "%", "( -- START -- )", "G17 G21 G90 G40 G49 G80", "G64 P0.01", "( -- END -- )" }, lines.Take(5));
        Assert.Contains("G0 Z30.0000", lines);
        // Going back 5·cos 3° = 4.9931 from X 10 gives X 5.0069.
        Assert.Contains("G0 X5.0069 Y10.0000", lines); // above the start of a 5 long, 3 degree ramp
        // The end code, wrapped in its own markers, sits seven lines from the end, ahead of the
        // spindle stop and M2.
        Assert.Equal(new[] { "( -- START -- )", "M9", "( -- END -- )", "M5", "M2" }, lines.Skip(lines.Count - 7).Take(5));

        // Nothing wired: the stated defaults.
        var plain = (CncSettingsData)((SettingsGoo)Single(Solve(new CncDefaults_Component()))).Value;
        // With no inputs, the rapid speed is 12000 and the safe height is 20.
        Assert.Equal((12000.0, 20.0), (plain.RapidSpeed, plain.SafeZHeight));
    }

    [Fact]
    public void Two_components_of_one_kind_keep_their_own_menu_inputs()
    {
        GH_Component Shown(GH_Component component, string input, object value)
        {
            Menu(component, input);
            Wire(component.Params.Input.First(p => p.Name == input), value);
            return component;
        }
        // Each component instance gets its own shown input and value. If instances shared menu
        // inputs, the second name, rpm or feed would replace the first.
        var toolpaths = new[] { "first", "second" }.Select(name => Single(Solve(Shown(new CncToolpath_Component(), "Name", name), Rectangle()))).ToArray();
        Assert.Equal(new object[] { "first", "second" }, toolpaths.Select(t => ((ToolpathGoo)t).Value.Parameters["Name"]));
        var operations = new[] { 12000.0, 18000 }.Select(rpm => Single(Solve(Shown(new CncOperation_Component(), "SpindleSpeed", rpm), toolpaths, 1))).ToArray();
        Assert.Equal(new object[] { 12000.0, 18000.0 }, operations.Select(o => ((OperationGoo)o).Value.OverrideParameters["SpindleSpeed"]));
        var defaults = new[] { 300.0, 500 }.Select(feed =>
        {
            var component = Shown(new CncDefaults_Component(), "Entry Feedrate", feed);
            // Start and End G-code are set by name on each defaults component.
            foreach (var input in new[] { "Start G-code", "End G-code" }) Set(component, input, "M9");
            return Single(Solve(component, 9000.0, 30.0));
        }).ToArray();
        Assert.Equal(new[] { 300.0, 500 }, defaults.Select(d => ((CncSettingsData)((SettingsGoo)d).Value).EntryFeedrate));
    }

    [Fact]
    public void FeedrateModulator_sets_a_feedrate_per_segment()
    {
        var operation = Operation(1, 12000, new[] { Toolpath(Rectangle()) });
        // Five values are given for the rectangle's five points. Only the first four show up, one
        // per side.
        var modulated = Single(Solve(new Modulator_Feedrate_Component(), operation, new[] { 1000.0, 2000, 3000, 4000, 5000 }, 1));
        var lines = Gcode(new[] { modulated });
        // The first cut-depth G1 is the plunge and is skipped. Substring keeps each line from its
        // 'F' onward.
        Assert.Equal(new[] { "F1000.00", "F2000.00", "F3000.00", "F4000.00" },
            lines.Where(l => l.StartsWith("G1") && l.Contains("Z-2.0000")).Skip(1).Select(l => l.Substring(l.IndexOf('F'))));
    }

    [Theory]
    [InlineData("bounds", "Toolpaths exceed machine bounds.")]
    [InlineData("no tool", "Toolpath 1: Tool Number -1 is not present in the machine Tool Library.")]
    [InlineData("no library", "Tool Library is empty or invalid.")]
    public void Processor_reports_bounds_and_tool_errors_without_simulation_data(string fault, string error)
    {
        var toolpath = Toolpath(Rectangle());
        // 'bounds' uses a machine box only 30 wide, which the rectangle reaching x 40 exceeds. 'no
        // tool' passes the bare toolpath without an operation, so it reports tool number -1. Any
        // other case leaves the machine null.
        var machine = fault switch
        {
            "bounds" => new CncMachineDataGoo(new CncMachineData(12000, new BoundingBox(0, 0, -5, 30, 30, 50), ((ToolLibraryGoo)Library(Tool(1, 6))).Value)),
            "no tool" => Library(Tool(1, 6)),
            _ => null,
        };
        var processor = Process(new[] { fault == "no tool" ? toolpath : Operation(1, 12000, new[] { toolpath }) }, machine, null, Stock());
        Assert.Contains(processor.RuntimeMessages(GH_RuntimeMessageLevel.Error), m => m.StartsWith(error));
        // The error also appears on output 1, while output 0 stays empty.
        Assert.Contains(Out(processor, 1), m => ((string)m).StartsWith(error));
        Assert.Empty(processor.Params.Output[0].VolatileData.AllData(true));
    }

    [Fact]
    public void Processor_reuses_its_result_until_an_input_changes()
    {
        var library = Library(Tool(1, 6));
        var operation = Operation(1, 12000, new[] { Toolpath(Rectangle()) });
        var processor = Process(new[] { operation }, library, null, Stock());
        var first = ((CncSimulationDataGoo)Single(processor)).Value;
        processor.ExpireSolution(false);
        processor.ComputeData();
        // Expiring and recomputing with unchanged inputs must return the very same simulation
        // object.
        Assert.Same(first, ((CncSimulationDataGoo)Single(processor)).Value);

        processor.Params.Input[0].ClearData();
        // Fresh input data, even with equal content, forces a new result whose generation id is
        // one higher.
        processor.Params.Input[0].AddVolatileDataList(new GH_Path(0), new[] { Operation(1, 12000, new[] { Toolpath(Rectangle()) }) });
        processor.ComputeData();
        var second = ((CncSimulationDataGoo)Single(processor)).Value;
        Assert.NotSame(first, second);
        Assert.Equal(first.ProcessorGenerationId + 1, second.ProcessorGenerationId);
    }

    [Theory]
    [InlineData("linuxcnc", null)]
    [InlineData("Mach3", "Machine type 'mach3' currently reuses the LinuxCNC compiler.")]
    [InlineData(" GRBL ", "Machine type 'grbl' currently reuses the LinuxCNC compiler.")]
    public void GcodeOutput_compiles_for_each_machine_type(string machine, string? remark)
    {
        // The remark shows the machine type trimmed and lower-cased. Non-LinuxCNC types still
        // compile with the LinuxCNC compiler.
        var output = GcodeOutput(Simulation(Stock()), machine);
        Assert.Contains("T1 M6", (string)Assert.Single(Out(output)));
        Assert.Equal(remark == null ? new string[0] : new[] { remark }, output.RuntimeMessages(GH_RuntimeMessageLevel.Remark));
        // The toolpath output joins the program's moves: plunge, the rectangle and the retract.
        Assert.Equal(22 + 100 + 22, ((Curve)Assert.Single(Out(output, 1))).GetLength(), 6);
    }

    [Fact]
    public void GcodeOutput_saves_numbered_ngc_files_under_the_dir()
    {
        var dir = TestEnvironment.TempDir();
        var simulation = Simulation(Stock());
        var gcode = (string)Assert.Single(Out(GcodeOutput(simulation, "linuxcnc", dir, true)));
        // Saving a second time on the same day adds _002 beside _001 in the dated folder.
        GcodeOutput(simulation, "linuxcnc", dir, true);
        var folder = Path.Combine(dir, "toolpaths gcode", DateTime.Now.ToString("yyyy-MM-dd"));
        var files = Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(f => f).ToArray();
        var prefix = "toolpaths_cnc_" + DateTime.Now.ToString("yyMMdd");
        Assert.Equal(new[] { prefix + "_001.ngc", prefix + "_002.ngc" }, files);
        // The first saved file holds exactly the text that the output returned.
        Assert.Equal(gcode, File.ReadAllText(Path.Combine(folder, files[0])));
    }

    /// <summary>The facets of a binary STL file: the normal written for each, then its three corners.</summary>
    private static List<Point3d[]> Stl(string path)
    {
        var bytes = File.ReadAllBytes(path);
        Point3d At(int o) => new(BitConverter.ToSingle(bytes, o), BitConverter.ToSingle(bytes, o + 4), BitConverter.ToSingle(bytes, o + 8));
        // In a binary STL, an 80-byte header is followed by a 32-bit facet count at offset 80.
        // Each 50-byte facet holds four 12-byte float triples (the normal, then three corners) and
        // a 2-byte attribute that the stride skips.
        return Enumerable.Range(0, BitConverter.ToInt32(bytes, 80)).Select(f => Enumerable.Range(0, 4).Select(i => At(84 + f * 50 + i * 12)).ToArray()).ToList();
    }

    /// <summary>Simulates the data up to the time and gives the stock's top at (x, y), read from the STL the
    /// simulator exports beside its document.</summary>
    private static Func<double, double, double> SimulatedTop(IGH_Goo simulation, double time, double snapshotDistance = 0)
    {
        var stl = SimulatedStl(simulation, time, snapshotDistance);
        // The result is the lowest corner within 0.3 of (x, y), so a cut at any nearby vertex
        // reads as the top there.
        return (x, y) => stl.Where(v => Math.Abs(v.X - x) < 0.3 && Math.Abs(v.Y - y) < 0.3).Min(v => v.Z);
    }

    /// <summary>The corners of the STL's facets, the stock's top, cut where the tool went, and its walls.</summary>
    private static List<Point3d> SimulatedStl(IGH_Goo simulation, double time, double snapshotDistance)
    {
        var dir = TestEnvironment.TempDir();
        // The simulator writes its STL beside the document, so the document gets a path inside its
        // own temporary directory.
        var doc = new GH_Document { FilePath = Path.Combine(dir, "cnc.gh") };
        var simulator = With(new CncSimulator_Component(), new Param_Boolean { Name = "Save Current State as STL" }, true);
        Set(simulator, "Simulation Data", simulation);
        Set(simulator, "Point Spacing", 0.5);
        Set(simulator, "Time", time);
        Set(simulator, "Snapshot Distance", snapshotDistance);
        doc.AddObject(simulator, false);
        // The UI queue is process-wide: another test's loop may run this document's solve, so wait for it to end too.
        Assert.True(doc.SolveUntilIdle(() => Directory.GetFiles(dir, "*.stl").Length == 0 || doc.IsSolving));
        // Each solve redraws at most 15 changed chunks of the stock, as one playback frame does.
        Set(simulator, "Save Current State as STL", false);
        // With saving off, ten further solves let the stock catch up chunk by chunk. One more
        // solve with saving on then writes the finished state.
        for (int i = 0; i < 10; i++) simulator.ExpireSolution(true);
        Set(simulator, "Save Current State as STL", true);
        simulator.ExpireSolution(true);

        // The newest file is taken by write time, because the first solve has already written one.
        var facets = Stl(Directory.GetFiles(dir, "*.stl").OrderBy(File.GetLastWriteTimeUtc).Last());
        // The stock's top faces up, also where it is cut.
        Assert.All(facets.Where(f => f[0].Z != 0 && f.Skip(1).All(c => Math.Abs(c.Z - f[1].Z) < 1e-4)), f => Assert.Equal(1, f[0].Z, 3));
        // The normals are dropped and only the corners are returned.
        return facets.SelectMany(f => f.Skip(1)).ToList();
    }

    [Fact]
    public void Simulator_cuts_the_stock_under_the_path_up_to_the_given_time_and_exports_stl()
    {
        // Half way: the first side of the rectangle (y = 10) is cut, the third (y = 30) not yet.
        var top = SimulatedTop(Simulation(Stock()), 0.5);
        Assert.Equal(-2, top(25, 10), 3);
        // (25, 20) lies inside the rectangle, away from every side, so it stays at 0 at any time.
        Assert.Equal(0, top(25, 20), 3);
        Assert.Equal(0, top(25, 30), 3);
    }

    [Fact]
    public void Simulator_plunges_a_new_tool_with_its_own_diameter()
    {
        var first = Operation(1, 12000, new[] { Toolpath(Rectangle(10, 5, 40, 15, -2)) });
        var second = Operation(2, 12000, new[] { Toolpath(new LineCurve(new Point3d(10, 30, -3), new Point3d(40, 30, -3))) });
        // Time 1.0 runs both operations through the simulator.
        var top = SimulatedTop(Single(Process(new[] { first, second }, Library(Tool(1, 6), Tool(2, 3)), null, Stock())), 1.0, 0.5);
        // Tool 2 cuts the line at y 30 down to -3.
        Assert.Equal(-3, top(25, 30), 3);
        // 2.5 beside the plunge at (10, 30): out of reach of the 3 mm cutter, in reach of the 6 mm one before it.
        Assert.Equal(0, top(10, 32.5), 3);
        // (7.5, 30) lies 2.5 before the line's start at (10, 30), beyond the 1.5 radius of the 3
        // mm cutter.
        Assert.Equal(0, top(7.5, 30), 3);
    }

    [Fact]
    public void Simulator_walls_follow_a_cut_through_a_stock_corner()
    {
        // A cut along the north edge into the north-east corner: the tile there lies on two sides.
        var cut = Operation(1, 12000, new[] { Toolpath(new LineCurve(new Point3d(40, 40, -2), new Point3d(50, 40, -2))) });
        var stl = SimulatedStl(Single(Process(new[] { cut }, Library(Tool(1, 6)), null, Stock())), 1.0, 0);
        // The highest vertex at a wall point is the wall's top edge, so -2 means the wall follows
        // the cut down.
        double Highest(double x, double y) => stl.Where(v => Math.Abs(v.X - x) < 0.01 && Math.Abs(v.Y - y) < 0.01).Max(v => v.Z);
        // 49.52 and 39.52 lie 0.48 inside the east and north faces, within the 3 mm radius, so
        // both walls drop. (50, 30) is 10 from the path and keeps 0.
        Assert.Equal(-2, Highest(49.52, 40), 3);
        Assert.Equal(-2, Highest(50, 39.52), 3);
        Assert.Equal(0, Highest(50, 30), 3);
    }

    /// <summary>Width, height and the value of pixel (x, y) of a one-channel scanline EXR file.</summary>
    private static (int width, int height, float value) Exr(string path, int x, int y)
    {
        var bytes = File.ReadAllBytes(path);
        Assert.Equal(20000630, BitConverter.ToInt32(bytes, 0));
        var text = System.Text.Encoding.ASCII.GetString(bytes);
        int box = text.IndexOf("dataWindow\0box2i\0") + 21;
        long row = BitConverter.ToInt64(bytes, text.IndexOf("screenWindowWidth\0float\0") + 33 + y * 8);
        // The data window's third and fourth ints are its maximum x and y, and adding one gives
        // the size. The row offset comes from the line offset table. Each scanline block starts
        // with its y and byte size, 8 bytes, before the floats.
        return (BitConverter.ToInt32(bytes, box + 8) + 1, BitConverter.ToInt32(bytes, box + 12) + 1, BitConverter.ToSingle(bytes, (int)row + 8 + x * 4));
    }

    [Fact]
    public void RenderMaps_write_exr_files_and_json_beside_the_document()
    {
        var dir = TestEnvironment.TempDir();
        var doc = new GH_Document { FilePath = Path.Combine(dir, "cnc.gh") };
        var maps = new CncRenderMaps_Component();
        // Here the stock is a box mesh of the same 50 by 40 by 10 size, rather than a Brep.
        Set(maps, "Simulation Data", Simulation(Mesh.CreateFromBox(new Box(new BoundingBox(0, 0, -10, 50, 40, 0)), 1, 1, 1)));
        Set(maps, "Point Spacing", 0.5);
        Set(maps, "Export", true);
        doc.AddObject(maps, false);
        // Solving continues until output 6 is filled and no solve is running.
        Assert.True(doc.SolveUntilIdle(() => maps.Params.Output[6].VolatileDataCount == 0 || doc.IsSolving));

        var files = Enumerable.Range(0, 4).Select(i => (string)Assert.Single(Out(maps, i))).ToList();
        Assert.All(files, f => Assert.Equal(dir, Path.GetDirectoryName(f)));
        // At spacing 0.5, there are 50 / 0.5 + 1 = 101 columns and 40 / 0.5 + 1 = 81 rows.
        Assert.Equal(new object[] { 101, 81 }, new[] { Assert.Single(Out(maps, 6)), Assert.Single(Out(maps, 7)) });
        Assert.All(files.Take(3), f => Assert.Equal((101, 81), (Exr(f, 0, 0).width, Exr(f, 0, 0).height)));
        // Depth runs 0..1 over the stock's Z: the path at z -2 of a stock from -10 to 0 reads 0.8.
        Assert.Equal(0.8f, Exr(files[0], 50, 20).value, 3);
        // Pixel (50, 40) maps to (25, 20), inside the rectangle and uncut, so it reads the top
        // value, 1.
        Assert.Equal(1f, Exr(files[0], 50, 40).value, 3);
        // The fourth file is the JSON, which records the width.
        Assert.Contains("\"width\": 101", File.ReadAllText(files[3]));
    }

    [Fact]
    public void DeconstructToolpath_shows_path_parameters_and_feedrate_channel()
    {
        var toolpath = Toolpath(Rectangle(), (new Param_Number { Name = "RampAngle" }, 30.0));
        var modulated = Single(Solve(new Modulator_Feedrate_Component(), toolpath, new[] { 1000.0, 2000, 3000, 4000, 5000 }, 1));
        var component = new CncToolpathDeconstruct_Component();
        // Shown from its menu: the outputs are found by name.
        component.Params.RegisterOutputParam(new Param_String { Name = "Parameters", Access = GH_ParamAccess.list });
        component.Params.RegisterOutputParam(new Param_Number { Name = "Segment Channel Values", Access = GH_ParamAccess.tree });
        Solve(component, modulated);
        // The deconstructed curve keeps the rectangle's five points.
        Assert.Equal(5, ((PolylineCurve)Assert.Single(Out(component))).PointCount);
        Assert.Contains("RampAngle: 30", Out(component, 1));
        // Only RampAngle was given and it is listed as "RampAngle: 30". The channel holds one feed
        // per segment: four of the five values.
        Assert.Equal(new object[] { 1000.0, 2000.0, 3000.0, 4000.0 }, Out(component, 2));
    }

    [Fact]
    public void Missing_stock_or_document_gives_the_message_the_code_writes()
    {
        // A null stock gives simulation data that the simulator and render maps report as having
        // no stock.
        var noStock = Simulation(null!);
        var simulator = new CncSimulator_Component();
        Set(simulator, "Simulation Data", noStock);
        simulator.ComputeData();
        Assert.Equal("No stock found in simulation data. Please connect a stock to the CNC Machine component.", Assert.Single(simulator.RuntimeMessages(GH_RuntimeMessageLevel.Warning)));
        Assert.Equal("CNC Processor data does not contain stock geometry.", Assert.Single(Solve(new CncRenderMaps_Component(), noStock).RuntimeMessages(GH_RuntimeMessageLevel.Error)));
        // Export is true while the document has never been saved, so the render maps refuse to
        // write.
        var unsaved = Solve(new CncRenderMaps_Component(), Simulation(Stock()), 0.5, null, null, null, null, null, true);
        Assert.Equal("Save the Grasshopper document before exporting render maps.", Assert.Single(unsaved.RuntimeMessages(GH_RuntimeMessageLevel.Error)));
        // An empty file path raises a warning, not an error.
        Assert.Equal("File path is empty.", Assert.Single(Solve(new ToolTable_Component(), "").RuntimeMessages(GH_RuntimeMessageLevel.Warning)));
    }

    /// <summary>Runs alone: the debugger it switches on is process-wide.</summary>
    [Collection("Global debugger")]
    public class DebugViewer
    {
        [Fact]
        public void Lists_the_global_debugger_messages_and_clears_them()
        {
            GlobalDebugger.IsEnabled = true;
            // The finally block always switches the global debugger off again, even if an
            // assertion fails, so other tests never see it on.
            try
            {
                Gcode(new[] { Operation(1, 12000, new[] { Toolpath(Rectangle(), (new Param_Number { Name = "ExtendAtStart" }, 1.234)) }) });
                const string logged = "ExtendAtStart: 1.234, ExtendAtEnd: 0.000";
                // Compiling logs the toolpath's extension values. With its second input true, the
                // debug component clears the log, after which the line is gone.
                Assert.Contains(logged, Out(Solve(new Debug_Component(), false, false)));
                Assert.DoesNotContain(logged, Out(Solve(new Debug_Component(), false, true)));
            }
            finally { GlobalDebugger.IsEnabled = false; }
        }
    }
}

/// <summary>
/// This collection never runs in parallel with other tests, because the debugger flag is global.
/// </summary>
[CollectionDefinition("Global debugger", DisableParallelization = true)]
public class GlobalDebuggerCollection { }
