/*
 * Solves the root plug-in's Grasshopper components in-process and checks their outputs against
 * worked values. Inputs are filled by position as volatile data, or wired from a generic source
 * param, and then the component is computed. Outputs are read back as plain script values.
 * Optional inputs are exposed by clicking items of a real Windows Forms context menu under one
 * lock. Toolpath helpers build straight polylines along X, so each test's expected numbers can be
 * traced by hand. A second class checks the licence component against the licence file in the test
 * home.
 */
using System.Drawing;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Rhino.Geometry;
using Toolpaths.Components;
using Toolpaths.Core;
using Toolpaths.Core.Goo;
using Xunit;

namespace Toolpaths.Tests;

/// <summary>The root plug-in's components solved through the Grasshopper stand-in.</summary>
public class RootTests
{
    /// <summary>Gives the input the value (a list when enumerable), as a wire would.</summary>
    private static void Give(IGH_Param input, object value)
    {
        // Strings are enumerable too, so they are excluded and go in as one item; any other
        // enumerable goes in as a list on path {0}.
        if (value is System.Collections.IEnumerable list && value is not string) input.AddVolatileDataList(new GH_Path(0), list);
        else input.AddVolatileData(new GH_Path(0), 0, value);
    }

    /// <summary>Gives input i the value inputs[i] (null leaves it empty) and solves.</summary>
    internal static T Solve<T>(T component, params object?[] inputs) where T : GH_Component
    {
        // Inputs are matched by index, and a null leaves that input with no data, which lets a
        // test set a later input while skipping earlier ones.
        for (int i = 0; i < inputs.Length; i++)
            if (inputs[i] != null) Give(component.Params.Input[i], inputs[i]!);
        component.ComputeData();
        return component;
    }

    /// <summary>
    /// AllData(true) skips nulls, and ScriptVariable unwraps each goo, so tests compare doubles,
    /// curves or ToolpathData directly.
    /// </summary>
    internal static List<object> Out(GH_Component component, int index = 0) =>
        component.Params.Output[index].VolatileData.AllData(true).Select(g => g.ScriptVariable()).ToList();

    /// <summary>Gives the named input a value in place of what it had.</summary>
    internal static void Set(GH_Component component, string input, object value)
    {
        var p = component.Params.Input.First(i => i.Name == input);
        // The old data is cleared first so the value replaces it rather than joining it.
        p.ClearData();
        Give(p, value);
    }

    /// <summary>Wires a source holding the value into the input, as a connected component would be.</summary>
    internal static IGH_Param Wire(IGH_Param input, object value)
    {
        var source = new Param_GenericObject();
        Give(source, value);
        // Unlike Give, the value stays in the source param and reaches the input through the
        // connection.
        input.AddSource(source);
        return source;
    }

    /// <summary>
    /// One lock object shared by every Menu call, whichever test class makes it.
    /// </summary>
    private static readonly object WinForms = new();

    /// <summary>Clicks the named items of the component's context menu, as a user does in Grasshopper.
    /// One menu at a time: Mono's Windows Forms (libgdiplus text layout) is not thread-safe.</summary>
    internal static void Menu(GH_Component component, params string[] items)
    {
        lock (WinForms)
            foreach (var name in items)
            {
                using var menu = new System.Windows.Forms.ContextMenuStrip();
                component.AppendMenuItems(menu);
                // First throws when no item has that text; clicking a toggle item twice turns it
                // back off, which the Colors test relies on.
                menu.Items.OfType<System.Windows.Forms.ToolStripMenuItem>().First(i => i.Text == name).PerformClick();
            }
    }

    /// <summary>
    /// A closed square of five points, the last repeating the first, at height z.
    /// </summary>
    internal static PolylineCurve Square(double x, double y, double size, double z = 0) => new(new[]
    {
        new Point3d(x, y, z), new Point3d(x + size, y, z), new Point3d(x + size, y + size, z), new Point3d(x, y + size, z), new Point3d(x, y, z),
    });

    /// <summary>
    /// One vertex per x value on the X axis, so vertex i of Toolpath(0, 1, 2) sits at x = i.
    /// </summary>
    private static ToolpathGoo Toolpath(params double[] xs) =>
        new(new ToolpathData(new PolylineCurve(xs.Select(x => new Point3d(x, 0, 0)))));

    /// <summary>
    /// Expects exactly one output, a ToolpathData whose geometry is a polyline curve, and returns
    /// its vertices.
    /// </summary>
    private static Point3d[] Points(GH_Component component) =>
        ((PolylineCurve)((ToolpathData)Assert.Single(Out(component))).PathGeometry).ToPolyline().ToArray();

    [Theory]
    [InlineData("line", 2.0, true, 6, 2.0)]
    [InlineData("line", 3.0, false, 2, 10.0)] // straight segments are kept unless subdivided
    [InlineData("square", 1.0, false, 5, 10.0)]
    [InlineData("square", 2.5, true, 17, 2.5)]
    [InlineData("arc", 3.0, false, 12, 2.8462967655)] // ceil(31.4 / 3) = 11 equal chords of 2 * 10 * sin(pi / 22)
    public void CurveDivider_samples_at_the_segment_length(string kind, double length, bool subdivide, int count, double spacing)
    {
        Curve curve = kind switch
        {
            "line" => new LineCurve(Point3d.Origin, new Point3d(10, 0, 0)),
            "square" => Square(0, 0, 10),
            _ => new ArcCurve(new Arc(Plane.WorldXY, 10, Math.PI)),
        };
        // Inputs are the curve list, the segment length and the subdivide flag. For the square at
        // 2.5 with subdivide, each 10-long side splits into 4, giving 16 segments and 17 points.
        // Without subdivide only the 5 corners remain, 10 apart.
        var polyline = ((PolylineCurve)Assert.Single(Out(Solve(new CurveDivider_Component(), new[] { curve }, length, subdivide)))).ToPolyline();
        Assert.Equal(count, polyline.Count);
        // Both ends must match the curve's ends to 9 decimals, and every gap must equal the
        // expected spacing.
        Assert.Equal(0, polyline[0].DistanceTo(curve.PointAtStart), 9);
        Assert.Equal(0, polyline[count - 1].DistanceTo(curve.PointAtEnd), 9);
        for (int i = 1; i < count; i++) Assert.Equal(spacing, polyline[i].DistanceTo(polyline[i - 1]), 6);
    }

    [Theory]
    [InlineData(0.4, 0.2, 0.2 * 0.2 + Math.PI * 0.01)]
    [InlineData(0.4, 0.0, 0.0)]
    public void FdmExtrusionVolume_gives_the_stadium_cross_section(double width, double height, double expected)
    {
        // A rectangle of (width − height) by height plus a circle of diameter height: for 0.4 by
        // 0.2 that is 0.2 × 0.2 + π × 0.1², and zero height gives zero.
        var component = Solve(new FdmExtrusionVolume_Component(), width, height);
        Assert.Equal(expected, (double)Assert.Single(Out(component)), 12);
    }

    [Fact]
    public void AngularCurveDivider_walks_a_circle_in_equal_angles()
    {
        // Eight divisions of a radius-10 circle: every point stays at radius 10 and neighbours are
        // π/4 apart, while the point count may be 9 or 10.
        var component = Solve(new AngularCurveDivider_Component(), new ArcCurve(new Circle(Plane.WorldXY, 10)), 8);
        var polyline = ((PolylineCurve)Assert.Single(Out(component))).ToPolyline();
        Assert.True(polyline.IsClosed);
        Assert.InRange(polyline.Count, 9, 10);
        Assert.All(polyline, p => Assert.Equal(10, ((Vector3d)p).Length, 3));
        for (int i = 1; i < 9; i++) Assert.Equal(Math.PI / 4, Vector3d.VectorAngle((Vector3d)polyline[i - 1], (Vector3d)polyline[i]), 3);
    }

    [Fact]
    public void Colors_reads_the_inputs_toggled_on_from_its_menu()
    {
        var component = new Colors_Component();
        // Clicking CNC Tool Flute twice adds and then removes that input, leaving the other two
        // inputs in click order.
        Menu(component, "CNC Stock", "FDM Travel", "CNC Tool Flute", "CNC Tool Flute");
        Assert.Equal(new[] { "CNC Stock", "FDM Travel" }, component.Params.Input.Select(p => p.Name));

        // Red and lime go to the two exposed inputs, while the unexposed flute colour keeps its
        // default, yellow.
        Solve(component, Color.Red, Color.Lime);
        var settings = (ColorSettings)Assert.Single(Out(component));
        Assert.Equal(Color.Red.ToArgb(), settings.CncStockMaterial.ToArgb());
        Assert.Equal(Color.Lime.ToArgb(), settings.FdmRapidPath.ToArgb());
        Assert.Equal(Color.Yellow, settings.CncToolFlute);
    }

    [Theory]
    [InlineData(0, "plane", false)]
    [InlineData(0, "line", true)]
    [InlineData(1, "point", false)]
    [InlineData(2, "axis", false)]
    [InlineData(3, "curve", false)]
    public void GradientMask_measures_distance_to_the_base_in_each_mode(int mode, string baseKind, bool invert)
    {
        object baseGeometry = baseKind switch
        {
            "plane" => new Plane(Point3d.Origin, Vector3d.XAxis),
            "line" => new Line(Point3d.Origin, new Point3d(5, 0, 0)),
            "point" => Point3d.Origin,
            "axis" => new Line(new Point3d(0, -1, 0), new Point3d(0, 1, 0)),
            _ => new LineCurve(new Point3d(0, -5, 0), new Point3d(0, 5, 0)),
        };
        var component = new GradientMask_Component();
        if (invert) Menu(component, "Invert");
        // The invert input is given true only after its menu item was clicked; otherwise null
        // leaves index 4 empty.
        Solve(component, Toolpath(0, 1, 2, 3), mode, baseGeometry, 10.0, invert ? true : null);

        // The range is 10 and the base lies at distance x from each vertex in every case, so the
        // four-vertex path gives three values, x/10 for x = 0, 1, 2; inverted, each is 1 minus
        // that.
        var expected = new[] { 0.0, 0.1, 0.2 }.Select(v => invert ? 1 - v : v);
        Assert.Equal(expected, Out(component).Cast<double>().Select(v => Math.Round(v, 9)));
    }

    [Fact]
    public void GroupCommands_joins_bundles_in_order()
    {
        // The second string holds two lines that become two commands, so three commands come out
        // in input order under one group labelled Group.
        var component = Solve(new GroupCommands_Component(), new List<string> { "G28", "M104 S200\nM140 S60" });
        var group = Assert.IsType<CommandGoo>(Assert.Single(component.Params.Output[0].VolatileData.AllData(true)));
        Assert.Equal("Group", group.Label);
        Assert.Equal(new[] { "G28", "M104 S200", "M140 S60" }, group.Value.Cast<CustomCodeCommand>().Select(c => c.Code));
    }

    [Fact]
    public void InterpolatedVectorField_moves_vertices_by_the_gaussian_field()
    {
        var component = Solve(new InterpolatedVectorFieldModulator_Component(), Toolpath(0, 10, 20),
            new[] { Point3d.Origin }, new[] { new Vector3d(0, 0, 2) }, new[] { 10.0 }, 0.5);
        var points = Points(component);
        var z = new[] { 1.0, Math.Exp(-1), Math.Exp(-4) }; // 2 * 0.5 * exp(-(d / 10)^2)
        // Vertices at x = 0, 10 and 20 lie at d/10 = 0, 1 and 2, so only z changes, to 1, e^-1 and
        // e^-4.
        for (int i = 0; i < 3; i++) Assert.Equal(0, points[i].DistanceTo(new Point3d(10 * i, 0, z[i])), 9);
    }

    [Fact]
    public void InterpolatedVectorField_limits_the_slope_on_a_voxel_grid()
    {
        var component = new InterpolatedVectorFieldModulator_Component();
        // The menu item exposes the slope limit, which is wired at input 6 with 0.05.
        Menu(component, "MaxZGradient");
        Wire(component.Params.Input[6], 0.05);
        Solve(component, Toolpath(-20, -10, 0, 10, 20), new[] { Point3d.Origin }, new[] { new Vector3d(0, 0, 2) }, new[] { 10.0 }, 1.0);
        var z = Points(component).Select(p => p.Z).ToArray();
        // The remark reports the voxel grid the field was sampled on. The peak at x = 0 is held
        // between 0.5 and 1.5. Each step between vertices 10 apart has a slope between 0.01 and
        // 0.05.
        Assert.Contains("Voxelized field: 7x7x8 = 392 voxels", component.RuntimeMessages(GH_RuntimeMessageLevel.Remark));
        Assert.InRange(z[2], 0.5, 1.5); // 2 without the limit
        for (int i = 1; i < z.Length; i++) Assert.InRange(Math.Abs(z[i] - z[i - 1]) / 10, 0.01, 0.05);
    }

    [Theory]
    [InlineData(false, null, "0,0,1,1,1,1,1,1,0")] // Auto = OR
    [InlineData(true, null, "0,0,1,1,1,1,1,1,0")]
    [InlineData(false, 1, "0,0,1,1,1,1,1,1,0")]
    [InlineData(true, 2, "0,0,0,0,1,0,0,0,0")]
    [InlineData(false, 3, "0,0,1,1,0,0,0,0,0")]
    [InlineData(true, 3, "0,0,1,1,0,0,0,0,0")]
    public void MaskFromRegion_marks_segments_inside_the_combined_regions(bool mesh, int? combination, string expected)
    {
        // Two boxes overlap along x, 2–5 and 4–8. The toolpath has ten vertices from 0.5 to 9.5,
        // and nine values come out. In this data mode 2 keeps only the overlap and mode 3 keeps
        // the first box less the second.
        var boxes = new[] { new BoundingBox(2, -1, -1, 5, 1, 1), new BoundingBox(4, -1, -1, 8, 1, 1) };
        var regions = boxes.Select(b => mesh ? (GeometryBase)Mesh.CreateFromBox(new Box(b), 1, 1, 1) : Brep.CreateFromBox(b)).ToList();
        var component = new MaskFromRegion_Component();
        // Combination mode becomes an input only after the menu click; left unexposed it behaves
        // like mode 1 (OR), as the first row shows.
        if (combination != null) Menu(component, "Expose Combination Mode");
        Solve(component, Toolpath(0.5, 1.5, 2.5, 3.5, 4.5, 5.5, 6.5, 7.5, 8.5, 9.5), regions, null, null, combination);
        Assert.Equal(expected, string.Join(",", Out(component)));
    }

    [Fact]
    public void MaskFromRegion_inverts_and_blends_over_the_falloff()
    {
        // The box spans x = 2–10 with falloff 2, so for x = 0 to 4 the signed distance to its face
        // at x = 2 runs −2 to 2, giving 0, 0.25, 0.5, 0.75 and 1 before inversion.
        var component = Solve(new MaskFromRegion_Component(), Toolpath(0, 1, 2, 3, 4, 5), new[] { Brep.CreateFromBox(new BoundingBox(2, -5, -5, 10, 5, 5)) }, true, 2.0);
        // Centered falloff: 0.5 + 0.5 * signed distance / 2, then inverted.
        Assert.Equal(new[] { 1.0, 0.75, 0.5, 0.25, 0 }, Out(component).Cast<double>().Select(v => Math.Round(v, 6)));

        // Two regions apart, inverted: 0 inside either one.
        var regions = new[] { new BoundingBox(2.5, -1, -1, 4.5, 1, 1), new BoundingBox(6.5, -1, -1, 8.5, 1, 1) }.Select(Brep.CreateFromBox).ToList();
        var two = Solve(new MaskFromRegion_Component(), Toolpath(0.5, 1.5, 2.5, 3.5, 4.5, 5.5, 6.5, 7.5, 8.5, 9.5), regions, true);
        // Inverted, the four segments lying inside a box read 0 and the rest read 1.
        Assert.Equal("1,1,0,0,1,1,0,0,1", string.Join(",", Out(two)));
    }

    [Fact]
    public void NormalDisplacement_pushes_to_the_left_of_travel_scaled_by_the_mask()
    {
        var component = new NormalDisplacementModulator_Component();
        // A mask of 1 then 0.5 wired at input 5 scales the amount 2 to 2 at the first vertex and 1
        // at the other two, pushing them toward +Y, left of travel along +X.
        Wire(component.Params.Input[5], new[] { 1, 0.5 });
        Solve(component, Toolpath(0, 1, 2), new[] { 2.0 });
        Assert.Equal(new[] { new Point3d(0, 2, 0), new Point3d(1, 1, 0), new Point3d(2, 1, 0) }, Points(component));
    }

    [Theory]
    [InlineData(0, "0.5,1.5,2.5")] // at each vertex
    [InlineData(1, "0,1.5,2.5")] // each segment's end
    [InlineData(2, "0.5,1.5,2")] // each segment's start
    public void TangentialDisplacement_slides_vertices_along_the_path(int tangentMode, string expected)
    {
        var component = Solve(new TangentialDisplacementModulator_Component(), Toolpath(0, 1, 2), new[] { 0.5 }, null, null, null, tangentMode);
        // Each shift is 0.5 along +X; the first mode moves all three vertices, and the other two
        // leave the first or the last vertex where it was.
        Assert.Equal(expected, string.Join(",", Points(component).Select(p => p.X)));
    }

    [Fact]
    public void VectorDisplacement_adds_the_mapped_vectors()
    {
        // Two vectors over three vertices with strategy 5 (interpolated): z runs 1, 2, 3, the
        // middle taken halfway.
        var component = Solve(new VectorDisplacementModulator_Component(), Toolpath(0, 1, 2), new[] { new Vector3d(0, 0, 1), new Vector3d(0, 0, 3) }, 5);
        Assert.Equal(new[] { new Point3d(0, 0, 1), new Point3d(1, 0, 2), new Point3d(2, 0, 3) }, Points(component));
    }

    [Theory]
    [InlineData("normal", 0, 1.0)]
    [InlineData("normal", 1, 2.0)]
    [InlineData("tangential", 0, 1.0)]
    [InlineData("tangential", 1, 2.0)]
    [InlineData("vector", 0, 1.0)]
    [InlineData("vector", 1, 2.0)]
    public void Displacement_modulators_replace_or_add_to_the_stored_displacement(string kind, int mode, double expected)
    {
        GH_Component Make() => kind switch
        {
            "normal" => new NormalDisplacementModulator_Component(),
            "tangential" => new TangentialDisplacementModulator_Component(),
            _ => new VectorDisplacementModulator_Component(),
        };
        object amount = kind == "vector" ? new[] { new Vector3d(0, 1, 0) } : new[] { 1.0 };
        int modeIndex = kind == "normal" ? 4 : 3;
        var first = Solve(Make(), Toolpath(0, 1, 2, 3), amount);
        // The first pass displaces by 1. Its output toolpath and the same amount then feed a
        // second pass with the mode at index 4 for normal and 3 for the others. Mode 0 leaves a
        // total of 1, and mode 1 adds to the stored displacement for 2.
        var inputs = new object?[modeIndex + 1];
        (inputs[0], inputs[1], inputs[modeIndex]) = (first.Params.Output[0].VolatileData.AllData(true).Single(), amount, mode);
        var second = Solve(Make(), inputs);
        // Tangential slides along X; the others move sideways (Y).
        var moved = Points(second).Select((p, i) => kind == "tangential" ? p.X - i : p.Y);
        // For tangential, vertex i started at x = i, so p.X − i is the slide.
        Assert.All(moved, d => Assert.Equal(expected, d, 9));
    }

    [Theory]
    [InlineData(0, "3,3,3")] // Constant
    [InlineData(2, "3,5,3")] // Wrap
    [InlineData(3, "3,5,5")] // RepeatLast
    [InlineData(4, "3,3,5")] // NormalizedStepped (0.5 rounds to even)
    [InlineData(5, "3,4,5")] // NormalizedInterpolated
    public void Vertex_mapping_strategies_spread_values_over_the_vertices(int strategy, string expected)
    {
        // Values 3 and 5 over three vertices with the strategy at index 3 and mode 0 at index 4.
        // Normalised positions 0, 0.5 and 1 give 3, 4, 5 when interpolated, and 3, 3, 5 when
        // stepped.
        var component = Solve(new NormalDisplacementModulator_Component(), Toolpath(0, 1, 2), new[] { 3.0, 5.0 }, null, strategy, 0);
        Assert.Equal(expected, string.Join(",", Points(component).Select(p => Math.Round(p.Y, 9))));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    public void SortCurves_orders_and_flips_for_the_least_travel(int backend)
    {
        var component = new SortCurves_Component();
        // The menu item exposes the backend input, so both backends can be given at index 3.
        Menu(component, "Backend");
        var items = new object[]
        {
            new LineCurve(new Point3d(4, 0, 0), new Point3d(5, 0, 0)),
            new ToolpathGoo(new ToolpathData(new LineCurve(new Point3d(3, 0, 0), new Point3d(2, 0, 0)))),
            new LineCurve(new Point3d(0, 0, 0), new Point3d(1, 0, 0)),
            new LineCurve(new Point3d(6, 0, 0), new Point3d(7, 0, 0)),
        };
        // The best order runs 0–1, then the toolpath reversed to 2–3, then 4–5 and 6–7: three gaps
        // of 1, for total travel 3.
        Solve(component, items, true, 0.2, backend);
        var sorted = Out(component).Select(o => o is ToolpathData t ? t.PathGeometry : (Curve)o).ToList();
        Assert.Equal(4, sorted.Count);
        // The toolpath input comes out as ToolpathData and the three plain curves come out as
        // curves.
        Assert.Single(Out(component).OfType<ToolpathData>());
        double travel = Enumerable.Range(1, 3).Sum(i => sorted[i - 1].PointAtEnd.DistanceTo(sorted[i].PointAtStart));
        Assert.Equal(3.0, travel, 9);
    }

    [Theory]
    [InlineData("sort-empty", GH_RuntimeMessageLevel.Warning, "No sortable curves or toolpaths supplied.")]
    [InlineData("gradient-curve", GH_RuntimeMessageLevel.Error, "Input must be a Toolpath.")]
    [InlineData("gradient-untessellated", GH_RuntimeMessageLevel.Error, "Toolpath \"Toolpath\" is not tessellated. Insert a Tessellate modulator first.")]
    [InlineData("gradient-base", GH_RuntimeMessageLevel.Error, "Spherical mode expects a Point.")]
    [InlineData("region-open", GH_RuntimeMessageLevel.Warning, "No region geometry provided; returning an unmasked (all 1.0) channel.")]
    [InlineData("normal-untessellated", GH_RuntimeMessageLevel.Error, "Toolpath is not a polyline. Insert a Tessellate modulator before applying displacement.")]
    [InlineData("vector-onetoone", GH_RuntimeMessageLevel.Error, "OneToOne mapping requires exactly 3 vectors (vertex count), got 1.")]
    [InlineData("tangential-mask", GH_RuntimeMessageLevel.Warning, "Mask length (2) does not match vertex count (4) or segment count (3); mask ignored.")]
    [InlineData("field-curve", GH_RuntimeMessageLevel.Error, "Input must be a Toolpath.")]
    public void Missing_or_unfit_input_gives_the_message_the_code_writes(string kind, GH_RuntimeMessageLevel level, string message)
    {
        var line = new LineCurve(Point3d.Origin, new Point3d(3, 0, 0));
        GH_Component component;
        switch (kind)
        {
            case "sort-empty": component = Solve(new SortCurves_Component()); break;
            case "gradient-curve": component = Solve(new GradientMask_Component(), line, 0, Plane.WorldXY); break;
            // A ToolpathData around a plain LineCurve counts as not tessellated, unlike the
            // polylines Toolpath builds.
            case "gradient-untessellated": component = Solve(new GradientMask_Component(), new ToolpathGoo(new ToolpathData(line)), 0, Plane.WorldXY); break;
            case "gradient-base": component = Solve(new GradientMask_Component(), Toolpath(0, 1), 1, Plane.WorldXY); break;
            // The only region given is an open planar mesh square, which is reported the same as
            // no region.
            case "region-open": component = Solve(new MaskFromRegion_Component(), Toolpath(0, 1), new[] { Mesh.CreateFromSurface(new PlaneSurface(Plane.WorldXY, new Interval(0, 1), new Interval(0, 1))) }); break;
            case "normal-untessellated": component = Solve(new NormalDisplacementModulator_Component(), new ToolpathGoo(new ToolpathData(line)), new[] { 1.0 }); break;
            // Three vertices but one vector, with mapping 1.
            case "vector-onetoone": component = Solve(new VectorDisplacementModulator_Component(), Toolpath(0, 1, 2), new[] { Vector3d.ZAxis }, 1); break;
            case "tangential-mask":
                component = new TangentialDisplacementModulator_Component();
                // Two mask values match neither four vertices nor three segments, so the mask is
                // dropped with a warning.
                Wire(component.Params.Input[4], new[] { 1.0, 0 });
                Solve(component, Toolpath(0, 1, 2, 3), new[] { 1.0 });
                break;
            default: component = Solve(new InterpolatedVectorFieldModulator_Component(), line, new[] { Point3d.Origin }, new[] { Vector3d.ZAxis }); break;
        }
        Assert.Contains(message, component.RuntimeMessages(level));
    }
}

/// <summary>The "Toolpaths License" component against the licence file under the test HOME.</summary>
[Collection("Licence")]
public class RootLicenceTests
{
    [Fact]
    public void Licence_component_refuses_a_bad_key_and_clear_removes_the_file()
    {
        string expectedPath = Path.Combine(TestEnvironment.Root, ".config", "Toolpaths");

        // Inputs are taken by position: two flags, then the key. A whitespace key with the first
        // flag set is refused with no key provided.
        Assert.StartsWith("No key provided.", (string)RootTests.Out(RootTests.Solve(new Licensing_Component(), true, false, " ")).Single());

        // A key that fails parsing is still written to the licence file. Output 0 says why it is
        // invalid, and output 2 gives the path under the test config folder.
        var save = RootTests.Solve(new Licensing_Component(), true, false, "TP.not-a-key");
        string path = (string)RootTests.Out(save, 2).Single();
        Assert.Contains("(dots only)", (string)RootTests.Out(save).Single());
        Assert.StartsWith(expectedPath, path);
        Assert.Contains("TP.not-a-key", File.ReadAllText(path));

        // With only the second flag set, the file is deleted and output 2 reports the same path.
        var clear = RootTests.Solve(new Licensing_Component(), false, true);
        Assert.StartsWith("License cleared.", (string)RootTests.Out(clear).Single());
        Assert.Equal(path, RootTests.Out(clear, 2).Single());
        Assert.False(File.Exists(path));

        // With no inputs the component reports no licence and gives an empty string on output 1.
        var status = RootTests.Solve(new Licensing_Component());
        Assert.Equal("Not licensed.", RootTests.Out(status).Single());
        Assert.Equal("", RootTests.Out(status, 1).Single());
    }
}
