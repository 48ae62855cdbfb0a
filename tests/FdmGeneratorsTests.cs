/*
 * Tests for the FDM generator components. Each test builds inputs, solves a component through the
 * shared Solve, Out, Menu and Square helpers, and checks the geometry and values on its outputs.
 * Box and Cylinder build test solids, Layers reads a sliced output as one curve list per branch,
 * and Infill prepares an infill component that its two tests configure through its value list or
 * by input name.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Toolpaths.Core.Infill;
using Toolpaths.Fdm.Components;
using Toolpaths.Fdm.Goo;
using Xunit;
using static Toolpaths.Tests.RootTests;

namespace Toolpaths.Tests;

/// <summary>The FDM generators (slice, vase, walls, infill, layer heights) solved through the Grasshopper stand-in.</summary>
public class FdmGeneratorsTests
{
    /// <summary>
    /// An axis-aligned box from the origin to (x, y, z); internal so other test classes can build
    /// the same solid.
    /// </summary>
    internal static Brep Box(double x, double y, double z) => Brep.CreateFromBox(new BoundingBox(0, 0, 0, x, y, z));
    internal static Brep Cylinder(double r, double h) => Brep.CreateFromCylinder(new Cylinder(new Circle(Plane.WorldXY, r), h), true, true);

    /// <summary>
    /// One list per data-tree path of output 0, in Paths order; every item is cast to GH_Curve, so
    /// any other goo type would throw.
    /// </summary>
    private static List<List<Curve>> Layers(GH_Component c) =>
        c.Params.Output[0].VolatileData.Paths.Select(p => c.Params.Output[0].VolatileData.get_Branch(p).Cast<GH_Curve>().Select(g => g.Value).ToList()).ToList();

    [Fact]
    public void PlanarSlice_cuts_a_box_into_closed_layers_at_the_layer_height()
    {
        // A 20 × 10 × 10 box at layer height 2 gives layers at z = 2, 4, 6, 8 and 10, each a
        // single loop of perimeter 2 × (20 + 10) = 60.
        var layers = Layers(Solve(new FdmPlanarSliceGenerator_Component(), Box(20, 10, 10), null, 2.0));

        Assert.Equal(5, layers.Count);
        for (int i = 0; i < 5; i++)
        {
            var loop = Assert.Single(layers[i]);
            Assert.True(loop.IsClosed);
            Assert.Equal(2.0 * (i + 1), loop.PointAtStart.Z, 6);
            Assert.Equal(60, loop.GetLength(), 3);
        }
    }

    [Fact]
    public void PlanarSlice_follows_a_layer_height_field_from_the_generator()
    {
        // A mode 0 field, heights 0.5 and 2.0 at parameters 0 and 1.
        var field = Out(Solve(new FdmLayerHeightGenerator_Component(), 0, new[] { 0.5, 2.0 }, new[] { 0.0, 1.0 }))[0];
        var layers = Layers(Solve(new FdmPlanarSliceGenerator_Component(), Cylinder(5, 10), field));

        var z = layers.Select(l => Assert.Single(l).PointAtStart.Z).ToList();
        // Every layer of the radius 5 cylinder is a full circle, 2π × 5 ≈ 31.4, checked to whole
        // units.
        Assert.All(layers, l => Assert.Equal(2 * Math.PI * 5, l[0].GetLength(), 0));
        // Layers start thin and grow towards the top.
        Assert.Equal(0.5, z[0], 2);
        Assert.True(z[z.Count - 1] - z[z.Count - 2] > 1.5, string.Join(", ", z));
        // The gap between layers never shrinks going up, within 1e-6.
        for (int i = 2; i < z.Count; i++) Assert.True(z[i] - z[i - 1] >= z[i - 1] - z[(i - 2)] - 1e-6);
    }

    [Fact]
    public void VaseMode_spiral_rises_steadily_over_the_cylinder_above_the_solid_base()
    {
        // Radius 10, height 5, 36 divisions, layer height 0.25; the two arrays are the thickness
        // inputs that give the 1 mm base.
        var c = Solve(new FdmVaseModeGenerator_Component(), Cylinder(10, 5), null, 36, null, null, new[] { 0.5, 0.5 }, new[] { 0.5 }, null, 0.25);
        Assert.True(((PolylineCurve)Out(c)[0]).TryGetPolyline(out var spiral), string.Join("; ", c.RuntimeMessages(GH_RuntimeMessageLevel.Error)));

        // The spiral starts on top of the 1 mm base and climbs one layer height per turn of 36 steps.
        Assert.Equal(1.0, spiral[0].Z, 6);
        // The spiral ends below the top band, whose flat layers begin at 4.75.
        Assert.InRange(spiral[spiral.Count - 1].Z, 4.4, 4.5);
        Assert.All(spiral, p => Assert.Equal(10, new Vector3d(p.X, p.Y, 0).Length, 1));
        // Each step may not fall and rises at most 0.25 / 36 ≈ 0.0069.
        for (int i = 1; i < spiral.Count; i++) Assert.InRange(spiral[i].Z - spiral[i - 1].Z, -1e-6, 0.25 / 36 + 1e-6);
        // Point 36 closes the first turn: 1.0 + 0.25 = 1.25.
        Assert.Equal(1.25, spiral[36].Z, 6);
        // The base is cut into flat layers of the layer height; the top band into its own layers.
        Assert.Equal(new[] { 0.25, 0.5, 0.75, 1.0 }, Out(c, 1).Cast<Curve>().Select(s => Math.Round(s.PointAtStart.Z, 6)));
        // Each base layer is a full circle of circumference 2π × 10 ≈ 62.8.
        Assert.All(Out(c, 1).Cast<Curve>(), s => Assert.Equal(2 * Math.PI * 10, s.GetLength(), 0));
        Assert.Equal(new[] { 4.75, 5.0 }, Out(c, 2).Cast<Curve>().Select(s => Math.Round(s.PointAtStart.Z, 6)));
        // An odd count of 35 divisions is adjusted and reported as a remark.
        Assert.Contains("adjusted to even", Assert.Single(Solve(new FdmVaseModeGenerator_Component(), Cylinder(10, 5), null, 35).RuntimeMessages(GH_RuntimeMessageLevel.Remark)));
    }

    [Fact]
    public void Walls_of_a_square_are_nested_offsets_one_line_width_apart()
    {
        // Line width 0.5, three walls and a gap of 0.1 around a 20 mm square checked to lie at z =
        // 3.
        var c = Solve(new FdmWallsGenerator_Component(), new[] { Square(0, 0, 20, 3) }, 0.5, 3, null, 0.1);

        // A square's side is its length over four; walls are sorted outermost first.
        var sides = Out(c).Cast<Curve>().Select(w => { Assert.True(w.IsClosed); Assert.Equal(3, w.PointAtStart.Z, 6); return w.GetLength() / 4; }).OrderByDescending(x => x);
        // The outer wall's centre lies half a width in: 20 − 2 × 0.25 = 19.5, then one width per
        // wall. The innermost inner edge is at 17.0, and the 0.1 gap each side leaves 16.8.
        Assert.Equal(new[] { 19.5, 18.5, 17.5 }, sides.Select(x => Math.Round(x, 3)));
        // The infill region begins at the inner edge of the innermost wall, plus the gap.
        Assert.Equal(16.8, ((Curve)Assert.Single(Out(c, 1))).GetLength() / 4, 3);
        // Explicit offsets 1 and 2 give two walls at 20 − 2 × 1 = 18 and 20 − 2 × 2 = 16, despite
        // the count of 3.
        var explicitValues = Solve(new FdmWallsGenerator_Component(), new[] { Square(0, 0, 20) }, 0.5, 3, new[] { 1.0, 2.0 });
        Assert.Equal(new[] { 18.0, 16.0 }, Out(explicitValues).Cast<Curve>().Select(w => Math.Round(w.GetLength() / 4, 3)).OrderByDescending(x => x));
    }

    /// <summary>An Infill Generator on a document, once its optional inputs and the mode's value list are
    /// added on the UI thread (any test's queue pump may run them).</summary>
    private static FdmInfillGenerator_Component Infill()
    {
        var c = new FdmInfillGenerator_Component();
        new GH_Document().AddObject(c, false);
        // Polls the UI queue for up to 10 s until six inputs exist and the Infill Type input has
        // its one value list.
        Assert.True(SpinWait.SpinUntil(() => Rhino.RhinoApp.ProcessUiQueue(10) >= 0 && c.Params.Input.Count == 6 && c.Params.Input[4].SourceCount == 1, 10000));
        return c;
    }

    [Theory]
    [InlineData(FdmInfillMode.Monotonic, false)]
    [InlineData(FdmInfillMode.MonotonicConnected, true)]
    [InlineData(FdmInfillMode.Gyroid, false)]
    [InlineData(FdmInfillMode.GyroidConnected, true)]
    [InlineData(FdmInfillMode.Spiral, true)]
    [InlineData(FdmInfillMode.Spiral_Obsolete, true)] // not offered by the list; a saved 5 still reads as Spiral
    public void Infill_fills_a_lifted_square_in_every_mode(FdmInfillMode mode, bool onePath)
    {
        var c = Infill();
        Assert.Equal(new[] { "Region", "Direction", "Line Width", "Min Length", "Infill Type", "Start Point" }, c.Params.Input.Select(p => p.Name));
        var list = (Grasshopper.Kernel.Special.GH_ValueList)Assert.Single(c.Params.Input[4].Sources);
        // −1 when the list has no item for the mode, as for Spiral_Obsolete.
        int item = list.ListItems.FindIndex(i => i.Expression == ((int)mode).ToString());
        if (item >= 0) list.SelectItem(item);
        else c.Params.Input[4].RemoveAllSources();
        // With no list item, the mode is fed as a plain int into the Infill Type input instead.
        Solve(c, Square(0, 0, 20, 3), new Vector3d(1, 1, 0), 0.5, 0.0, item >= 0 ? null : (int)mode);

        var paths = Out(c).Cast<Curve>().ToList();
        // Connected modes and spiral join everything into one path; the others leave several.
        Assert.Equal(onePath, paths.Count == 1);
        // The lifted square with 0.01 slack; z is held to 3 ± 0.01.
        var box = new BoundingBox(-0.01, -0.01, 2.99, 20.01, 20.01, 3.01);
        foreach (var path in paths)
            Assert.All(path.DivideByCount(10, true).Select(path.PointAt), p => Assert.True(box.Contains(p), $"{mode}: {p} outside region"));
        // 20 × 20 / 0.5 = 800.
        Assert.InRange(paths.Sum(p => p.GetLength()), 700, 900); // about area / line width
    }

    [Fact]
    public void Infill_reads_its_inputs_by_name_and_fills_each_region_branch_once()
    {
        var c = Infill();
        Menu(c, "Min Length");
        var list = (Grasshopper.Kernel.Special.GH_ValueList)Assert.Single(c.Params.Input.First(p => p.Name == "Infill Type").Sources);
        list.SelectItem(list.ListItems.FindIndex(i => i.Expression == ((int)FdmInfillMode.Gyroid).ToString()));
        // Two separate 20 mm regions on branches 0 and 1, 30 apart in x.
        c.Params.Input[0].AddVolatileData(new Grasshopper.Kernel.Data.GH_Path(0), 0, Square(0, 0, 20));
        c.Params.Input[0].AddVolatileData(new Grasshopper.Kernel.Data.GH_Path(1), 0, Square(30, 0, 20));
        Solve(c, null, new Vector3d(1, 0, 0), 0.5);

        var paths = Out(c).Cast<Curve>().ToList();
        // One output branch per region branch.
        Assert.Equal(2, c.Params.Output[0].VolatileData.PathCount);
        Assert.Contains(paths, p => !p.IsLinear(0.01)); // Gyroid waves, not Monotonic's lines
        // Two regions of 400 at width 0.5: 2 × 800 = 1600.
        Assert.InRange(paths.Sum(p => p.GetLength()), 1400, 1800); // about area / line width, once each

        // A null width is taken as missing: both branches are filled at the default width of 1.
        var width = c.Params.Input.First(p => p.Name == "Line Width");
        width.ClearData();
        // A null item on the only width branch.
        width.AddVolatileData(new Grasshopper.Kernel.Data.GH_Path(0), 0, null);
        c.ComputeData();
        Assert.Empty(c.RuntimeMessages(GH_RuntimeMessageLevel.Error));
        // Both regions at width 1: 2 × 400 / 1 = 800.
        Assert.InRange(Out(c).Cast<Curve>().Sum(p => p.GetLength()), 700, 900);
    }

    [Theory]
    [InlineData(0, 0.0, 0.1, 1.0, 0.3)]    // explicit heights at the bottom and the top
    [InlineData(1, 0.05, 0.4, 0.98, 0.1)]  // curve slope: vertical lower half thick, flat upper half thin
    [InlineData(2, 0.05, 0.4, 0.98, 0.28)] // curve curvature: straight line thick, arc of radius 1 thinner (exp(-1/2))
    [InlineData(3, 0.5, 0.4, 0.1, 0.16)]   // brep slope: a sphere's steep equator thick, 1 - |nz| = 0.2 near the pole
    public void LayerHeightField_follows_each_mode(int mode, double t0, double h0, double t1, double h1)
    {
        // A vertical line at x = 10 up to z = 10, then either a flat line (mode 1) or a quarter
        // arc of radius 1 about (9, 0, 10).
        var profile = new PolyCurve();
        profile.Append(new LineCurve(new Point3d(10, 0, 0), new Point3d(10, 0, 10)));
        profile.Append(mode == 1
            ? new LineCurve(new Point3d(10, 0, 10), new Point3d(0, 0, 10))
            : new ArcCurve(new Arc(new Point3d(10, 0, 10), new Point3d(9 + Math.Sqrt(0.5), 0, 10 + Math.Sqrt(0.5)), new Point3d(9, 0, 11))));
        // Radius 10 about z = −10, so its top pole touches z = 0.
        var sphere = Brep.CreateFromSphere(new Sphere(new Point3d(0, 0, -10), 10));
        var field = (FdmLayerHeightField)Out(Solve(new FdmLayerHeightGenerator_Component(), mode, new[] { 0.1, 0.3 }, new[] { 0.0, 1.0 }, profile, sphere, 0.1, 0.4))[0];

        // Field heights are checked to two decimals at the parameters from the inline data.
        Assert.Equal(h0, field.Evaluate(t0), 2);
        Assert.Equal(h1, field.Evaluate(t1), 2);
    }

    [Fact]
    public void Options_components_read_their_inputs_by_name_and_floor_them()
    {
        var planarOptions = new FdmPlanarSliceOptions_Component();
        Menu(planarOptions, "Min Layer Height Clamp", "Max Segment Length");
        // The values go in as 0.0 then 0.05 yet land as MaxSegmentLength then MinLayerHeightClamp,
        // so inputs are matched by name.
        var planar = (FdmPlanarSliceOptions)Out(Solve(planarOptions, 0.0, 0.05))[0];
        // A zero segment length is floored to 1e-6; the unset join tolerance reads 0.001.
        Assert.Equal((1e-6, 0.05, 0.001), (planar.MaxSegmentLength, planar.MinLayerHeightClamp, planar.JoinTolerance));

        var vaseOptions = new FdmVaseOptions_Component();
        Menu(vaseOptions, "Divisions", "Start Point", "Base Thickness");
        var vase = (FdmVaseOptions)Out(Solve(vaseOptions, 2, new Point3d(1, 2, 0), new[] { 0.4, 0.6 }))[0];
        // A requested 2 divisions comes back as 3.
        Assert.Equal(3, vase.Divisions);
        Assert.Equal(new Point3d(1, 2, 0), vase.StartPoint);
        Assert.Equal(new[] { 0.4, 0.6 }, vase.BaseThicknesses);
        // An unset fade height stays null and sampling defaults to LengthGlobal.
        Assert.Null(vase.FadeStartHeight);
        Assert.Equal(Toolpaths.Core.Slicing.FdmVaseSamplingMode.LengthGlobal, vase.SamplingMode);
    }

    [Theory]
    [InlineData(0.0, false, 0.2)] // a zero height falls back to 0.2 mm
    [InlineData(-1.0, false, 0.2)]
    [InlineData(0.1, true, 0.5)]  // a connected field wins over the height
    public void Planar_and_vase_generators_share_the_layer_height_rules(double height, bool field, double expected)
    {
        // A field holding only the height 0.5.
        object? lhField = field ? Out(Solve(new FdmLayerHeightGenerator_Component(), 0, new[] { 0.5 }))[0] : null;

        var layers = Layers(Solve(new FdmPlanarSliceGenerator_Component(), Box(10, 10, 2), lhField, height));
        Assert.Equal(expected, layers[0][0].PointAtStart.Z, 6);
        // Layer count is the box height over the layer height: 2 / 0.2 = 10, 2 / 0.5 = 4.
        Assert.Equal((int)Math.Round(2 / expected), layers.Count);

        var vase = Solve(new FdmVaseModeGenerator_Component(), Cylinder(10, 2), null, 36, null, null, null, null, lhField, height);
        Assert.True(((Curve)Out(vase)[0]).TryGetPolyline(out var spiral));
        // One turn of 36 steps rises one layer height, so both generators apply the same fallback
        // and field rules.
        Assert.Equal(expected, spiral[36].Z - spiral[0].Z, 6);
    }
}
