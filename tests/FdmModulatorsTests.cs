/*
 * Tests the FDM modulator and utility components by solving each one with positional inputs
 * through Solve and reading its outputs by index through Out, both from RootTests. SquarePath
 * gives the usual input: a closed square with Feedrate 40 and Flow 0.5 in its metadata, and those
 * two values are what a masked-out segment falls back to. KlipperText writes a bed-mesh text whose
 * probe heights lie on the plane Bed computes, so every grid vertex and every warped path point
 * has an exact expected height. TiltedBlock gives the solid with a sloped top that the planar
 * transform flattens and the nonplanar transform maps back onto. The error theory checks the exact
 * message text and level each component writes for unfit input.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Core.Goo;
using Toolpaths.Fdm.Components;
using Toolpaths.Fdm.Core;
using Xunit;
using static Toolpaths.Tests.RootTests;

namespace Toolpaths.Tests;

/// <summary>The FDM modulators and utilities solved through the Grasshopper stand-in.</summary>
public class FdmModulatorsTests
{
    /// <summary>
    /// A closed square of the given side at height z, with five vertices (the start repeated) and
    /// four segments of length size; SquarePath(10) is 40 mm long, as the deconstruct test reads
    /// back.
    /// </summary>
    private static ToolpathData SquarePath(double size, double z = 0) =>
        new(Square(0, 0, size, z), new Dictionary<string, object> { ["Feedrate"] = 40.0, ["Flow"] = 0.5 }, ToolpathType.FDM);

    [Theory]
    [InlineData("speed", "Feedrate", 40.0)]            // a masked-out segment keeps the toolpath's Feedrate
    [InlineData("flow", "flow.scale", 0.5)]            // ... its Flow
    [InlineData("temperature", "Extruder Temperature", 10.0)] // no baseline: the target itself
    public void Value_modulators_write_their_segment_channel_on_toolpaths_and_operations(string kind, string channel, double maskedOut)
    {
        // A new component for each solve, so the mask wired on the second one cannot reach the
        // first or the third.
        GH_Component Make() => kind switch
        {
            "speed" => new SpeedModulator_Component(),
            "flow" => new FlowModulator_Component(),
            _ => new ExtruderTemperatureModulator_Component(),
        };
        // Mapping mode 1 is one-to-one on vertices: the five values land on the square's five
        // vertices and each of the four segments takes its start vertex's value, so the 50 on the
        // repeated closing vertex is dropped.
        var one = Solve(Make(), new ToolpathGoo(SquarePath(10)), new[] { 10.0, 20, 30, 40, 50 }, 1);
        Assert.Equal(new[] { 10.0, 20, 30, 40 }, ((ToolpathData)Out(one)[0]).SegmentChannels[channel]);

        var masked = Make();
        // Input 3 is a per-segment mask: 0 on the first segment keeps that segment at the fallback
        // value, and 1 lets the mapped value through.
        Wire(masked.Params.Input[3], new[] { 0.0, 1, 1, 1 });
        Solve(masked, new ToolpathGoo(SquarePath(10)), new[] { 10.0, 20, 30, 40, 50 }, 1);
        Assert.Equal(new[] { maskedOut, 20, 30, 40 }, ((ToolpathData)Out(masked)[0]).SegmentChannels[channel]);

        var operation = new OperationGoo(new OperationData(new List<ToolpathGoo> { new(SquarePath(10)), new(SquarePath(5, 0.2)) }, new Dictionary<string, object>()));
        // One value and no mapping mode wired: the 7 is spread over every segment of both
        // toolpaths in the operation, and a new OperationData comes out.
        var all = (OperationData)Out(Solve(Make(), operation, new[] { 7.0 }))[0];
        Assert.All(all.Toolpaths, t => Assert.Equal(new[] { 7.0, 7, 7, 7 }, t.Value.SegmentChannels[channel]));
        Assert.Empty(operation.Value.Toolpaths[0].Value.SegmentChannels); // the input is left as it was
    }

    [Fact]
    public void Subdivide_splits_segments_and_remaps_their_channels_on_toolpaths_and_operations()
    {
        var data = SquarePath(10);
        // Per-segment Feedrate is set before subdividing, so the test can see which parent segment
        // each new piece inherits from.
        data.SegmentChannels["Feedrate"] = new[] { 10.0, 20, 30, 40 };
        // A 2.5 mm segment length and no divisions count: each 10 mm side becomes four 2.5 mm
        // pieces, 16 in all.
        var byLength = (ToolpathData)Out(Solve(new SubdivideModulator_Component(), new ToolpathGoo(data), 2.5, null, 1, true, true))[0];

        var polyline = ((PolylineCurve)byLength.PathGeometry).ToPolyline();
        Assert.Equal(16, polyline.SegmentCount);
        Assert.True(polyline.IsClosed);
        Assert.All(polyline.Skip(1).Zip(polyline, (a, b) => a.DistanceTo(b)), d => Assert.Equal(2.5, d, 9));
        // Each parent's value is copied to its four pieces in order: 10 four times, then 20, 30
        // and 40.
        Assert.Equal(new[] { 10.0, 10, 10, 10, 20, 20, 20, 20, 30, 30, 30, 30, 40, 40, 40, 40 }, byLength.SegmentChannels["Feedrate"]);
        // The mode that was used is recorded in metadata under subdivide.mode.
        Assert.Equal("SegmentLength", byLength.Metadata["subdivide.mode"]);

        var operation = new OperationGoo(new OperationData(new List<ToolpathGoo> { new(SquarePath(10)), new(SquarePath(4, 0.2)) }, new Dictionary<string, object>()));
        // No length and 3 divisions: every segment splits into three whatever its length, so both
        // squares give 4 × 3 = 12 segments.
        var byDivisions = (OperationData)Out(Solve(new SubdivideModulator_Component(), operation, null, 3))[0];
        Assert.All(byDivisions.Toolpaths, t => Assert.Equal(12, ((PolylineCurve)t.Value.PathGeometry).ToPolyline().SegmentCount));
        // The 4 mm square's sides become pieces of 4 / 3 mm, which the result reports as its
        // SegmentLength.
        Assert.Equal(4.0 / 3, byDivisions.Toolpaths[1].Value.SegmentLength, 9);
    }

    [Fact]
    public void MinimumLayerTime_slows_a_short_layer_to_the_given_time()
    {
        // 80 mm at 40 mm/s takes 2 s; the 20 mm layer above takes 0.5 s.
        var c = Solve(new MinimumLayerTimeSpeedModulator_Component(), new[] { new ToolpathGoo(SquarePath(20)), new ToolpathGoo(SquarePath(5, 0.2)) }, 2.0, 2, null, 0.05, null, 0);

        // Output 2 holds each layer's time before slowing, 80 / 40 = 2 s and 20 / 40 = 0.5 s;
        // output 3 holds the times after, both at the 2 s minimum.
        Assert.Equal(new[] { 2.0, 0.5 }, Out(c, 2).Cast<double>().Select(t => Math.Round(t, 9)));
        Assert.Equal(new[] { 2.0, 2.0 }, Out(c, 3).Cast<double>().Select(t => Math.Round(t, 9)));
        // Output 1 gives one layer index per segment, four segments for each square.
        Assert.Equal(new[] { 0, 0, 0, 0, 1, 1, 1, 1 }, Out(c, 1).Cast<int>());
        var slow = (ToolpathData)Out(c)[1];
        // The short layer must take 2 s over 20 mm, so its Feedrate drops from 40 to 20 / 2 = 10
        // mm/s; the first layer already takes 2 s and keeps its 40.
        Assert.Equal(new[] { 10.0, 10, 10, 10 }, slow.SegmentChannels["Feedrate"].Select(v => Math.Round(v, 9)));
        Assert.Equal(new[] { 40.0, 40, 40, 40 }, ((ToolpathData)Out(c)[0]).SegmentChannels["Feedrate"]);
    }

    /// <summary>A 4 x 4 Klipper mesh over 10..100 mm whose heights rise 0.01 mm per probe step in X and 0.02 in Y.</summary>
    private static string KlipperText()
    {
        // Row j of the probe grid, with heights 0.01 × i + 0.02 × j written to six decimals in the
        // invariant culture so the decimal point does not depend on the machine's locale; row 1,
        // for example, reads 0.020000, 0.030000, 0.040000, 0.050000.
        var rows = Enumerable.Range(0, 4).Select(j => "#*# \t" + string.Join(", ", Enumerable.Range(0, 4).Select(i => (0.01 * i + 0.02 * j).ToString("F6", System.Globalization.CultureInfo.InvariantCulture))));
        // Section header, the points block, then the grid size and the 10..100 extent on both
        // axes, every line after the first keeping the #*# prefix.
        var text = new[] { "[bed_mesh]", "#*# [bed_mesh default]", "#*# version = 1", "#*# points =" }.Concat(rows)
            .Concat(new[] { "#*# x_count = 4", "#*# y_count = 4", "#*# algo = bicubic", "#*# min_x = 10.0", "#*# max_x = 100.0", "#*# min_y = 10.0", "#*# max_y = 100.0" });
        return string.Join("\n", text) + "\n";
    }

    /// <summary>
    /// The height the grid implies at (x, y): probes sit 30 mm apart, so 0.01 per step is (x − 10)
    /// / 3000 and 0.02 per step is 2 (y − 10) / 3000; at (100, 100) that is 0.03 + 0.06 = 0.09.
    /// </summary>
    private static double Bed(double x, double y) => (x - 10) / 3000 + 2 * (y - 10) / 3000;

    [Fact]
    public void BedMeshFromKlipper_builds_the_subdivided_probe_grid()
    {
        // Subdivision 3: each of the three probe gaps per axis is cut into three.
        var c = Solve(new FdmBedMeshFromKlipper_Component(), KlipperText(), 3);
        var mesh = (Mesh)Out(c)[0];

        Assert.Equal(100, mesh.Vertices.Count); // (4 - 1) * 3 + 1 = 10 per axis
        // Nine cells by nine with one face each gives 81.
        Assert.Equal(81, mesh.Faces.Count);
        // The probe heights lie on one plane, so every subdivided vertex is checked against Bed to
        // six decimals.
        Assert.All(Enumerable.Range(0, mesh.Vertices.Count).Select(mesh.Vertices.Point3dAt), p => Assert.Equal(Bed(p.X, p.Y), p.Z, 6));
        // Output 2 is the grid's origin corner, (10, 10) in XY.
        Assert.Equal(new Vector3d(10, 10, 0), Out(c, 2)[0]);
        // Output 1 is a box around the mesh, whose top is the highest corner height, 0.09 at (100,
        // 100).
        Assert.Equal(0.09, ((Box)Out(c, 1)[0]).BoundingBox.Max.Z, 6);
        Assert.Equal(100, mesh.VertexColors.Count);
        // A solve with blank text writes exactly one error, and it contains the word required.
        Assert.Contains("required", Assert.Single(Solve(new FdmBedMeshFromKlipper_Component(), " ").RuntimeMessages(GH_RuntimeMessageLevel.Error)));
    }

    [Fact]
    public void BedMesh_modulator_lifts_the_path_by_the_measured_bed_and_seeds_the_heightfield()
    {
        var bed = (Mesh)Out(Solve(new FdmBedMeshFromKlipper_Component(), KlipperText(), 3))[0];
        // Eight points from (20, 30) to (90, 65), all inside the 10..100 grid, at layer height
        // 0.2.
        var path = new PolylineCurve(Enumerable.Range(0, 8).Select(i => new Point3d(20 + 10 * i, 30 + 5 * i, 0.2)));
        // The two flags are warp and heightfield, both on here.
        var c = Solve(new BedMeshModulator_Component(), new ToolpathGoo(new ToolpathData(path, null, ToolpathType.FDM)), bed, true, true);

        var warped = (ToolpathData)Out(c)[0];
        var points = ((PolylineCurve)warped.PathGeometry).ToPolyline();
        Assert.Equal(8, points.Count);
        // Each point keeps its XY and rises by the bed height there; (20, 30), for example, gets
        // 0.2 + 10 / 3000 + 40 / 3000.
        Assert.All(points, p => Assert.Equal(0.2 + Bed(p.X, p.Y), p.Z, 6));
        // With the heightfield flag on, the result carries an initializer holding the 100-vertex
        // bed mesh.
        Assert.True(warped.TryGetHeightfieldInitializer(out var init));
        Assert.Equal(100, ((BedMeshInitializer)init).Mesh.Vertices.Count);

        // The probe sits 10 mm to the right of the nozzle: the bed is read there.
        var offset = (ToolpathData)Out(Solve(new BedMeshModulator_Component(), new ToolpathGoo(new ToolpathData(path)), bed, true, false, null, new Vector3d(10, 0, 0)))[0];
        // With offset (10, 0, 0) the height is read at x + 10; the last point, at x 90, is read at
        // x 100, still on the grid's edge.
        Assert.All(((PolylineCurve)offset.PathGeometry).ToPolyline(), p => Assert.Equal(0.2 + Bed(p.X + 10, p.Y), p.Z, 6));
        // Heightfield flag off: no initializer is attached.
        Assert.False(offset.TryGetHeightfieldInitializer(out _));

        // Neither warp nor heightfield: the offsets go on a copy and the given toolpath stays as it was.
        var given = new ToolpathData(path);
        var passed = (ToolpathData)Out(Solve(new BedMeshModulator_Component(), new ToolpathGoo(given), bed, false, false, null, new Vector3d(10, 0, 0)))[0];
        // The returned copy records the offset under bedmesh.sensorOffset.
        Assert.Equal(new Vector3d(10, 0, 0), passed.Metadata["bedmesh.sensorOffset"]);
        Assert.False(given.Metadata.ContainsKey("bedmesh.sensorOffset"));
    }

    /// <summary>A 40 x 40 block whose top rises from z 10 at x 0 to z 14 at x 40; without its top face when open.</summary>
    private static Mesh TiltedBlock(bool open)
    {
        // A 40 × 40 × 10 box with one face per side, so eight corner vertices.
        var m = Mesh.CreateFromBox(new Box(new BoundingBox(0, 0, 0, 40, 40, 10)), 1, 1, 1);
        for (int i = 0; i < m.Vertices.Count; i++)
        {
            var p = m.Vertices.Point3dAt(i);
            // Only the four top corners (z 10) move, to z = 10 + 0.1 x: 10 at x 0 and 14 at x 40.
            if (p.Z > 5) m.Vertices.SetVertex(i, p.X, p.Y, 10 + 0.1 * p.X);
        }
        if (open)
        {
            // The top face is the one whose four vertices all lie above z 5; Single throws unless
            // exactly one face matches.
            var top = Enumerable.Range(0, m.Faces.Count).Single(f => new[] { m.Faces[f].A, m.Faces[f].B, m.Faces[f].C, m.Faces[f].D }.All(v => m.Vertices.Point3dAt(v).Z > 5));
            var kept = Enumerable.Range(0, m.Faces.Count).Where(f => f != top).Select(f => m.Faces[f]).ToList();
            // The faces are rebuilt without the top one while the vertex list is left alone, so
            // vertex indices still match those of the closed block.
            m.Faces.Clear();
            kept.ForEach(f => m.Faces.AddFace(f.A, f.B, f.C, f.D));
        }
        return m;
    }

    [Theory]
    [InlineData(false)] // the tilted top given as the base surface
    [InlineData(true)]  // no base surface: the top is patched through the open mesh's rim
    public void Planar_and_nonplanar_transforms_flatten_the_top_and_map_slices_back(bool auto)
    {
        var block = TiltedBlock(open: auto);
        // Plane through (0, 0, 10) with normal (−0.1, 0, 1), that is z = 10 + 0.1 x, the block
        // top's slope, sized beyond the block's 0..40 on both axes.
        var tilt = new PlaneSurface(new Plane(new Point3d(0, 0, 10), new Vector3d(-0.1, 0, 1)), new Interval(-10, 50), new Interval(-10, 50));
        // When auto, no base surface is given and the component finds the top from the open mesh.
        var planar = Solve(new FdmMakePlanarTransform_Component(), block, auto ? null : tilt);
        var flat = (Mesh)Out(planar)[0];
        // Output 1 carries the transform data the nonplanar component takes.
        var xf = Out(planar, 1)[0];
        Assert.Empty(planar.RuntimeMessages(GH_RuntimeMessageLevel.Error));

        // The tilted top is flattened at the highest point, the bed stays.
        for (int i = 0; i < block.Vertices.Count; i++)
            Assert.Equal(block.Vertices.Point3dAt(i).Z > 5 ? 14 : 0, flat.Vertices.Point3dAt(i).Z, 6);

        // A flat slice half way up the planar block comes back half way up the tilted block.
        var slice = Mesh.CreateContourCurves(flat, new Plane(new Point3d(0, 0, 7), Vector3d.ZAxis)).Single();
        // The z 7 contour is half the flattened height of 14; mapped back it sits at half the
        // local top height, e.g. 0.5 × (10 + 0.1 × 40) = 7 at x 40 and 5 at x 0.
        var back = Solve(new FdmMakeNonplanarTransform_Component(), slice, xf);
        var curve = (Curve)Out(back).Single();
        Assert.True(curve.IsClosed);
        // Twenty parameters along the closed curve, each point checked against half the top height
        // at its x.
        Assert.All(curve.DivideByCount(20, true).Select(curve.PointAt), p => Assert.Equal(0.5 * (10 + 0.1 * p.X), p.Z, 6));

        // Round trip: vertices taken to planar space come back where they started.
        var loop = new PolylineCurve(Enumerable.Range(0, flat.Vertices.Count).Select(flat.Vertices.Point3dAt));
        // A polyline through the flattened vertices in index order, taken back through the same
        // transform data; point i must land on the block's vertex i, which relies on the flattened
        // mesh keeping the block's vertex order.
        var returned = ((ToolpathData)Out(Solve(new FdmMakeNonplanarTransform_Component(), new ToolpathGoo(new ToolpathData(loop)), xf)).Single()).GetCachedPolyline();
        Assert.All(Enumerable.Range(0, block.Vertices.Count), i => Assert.True(returned[i].DistanceTo(block.Vertices.Point3dAt(i)) < 1e-6, $"{returned[i]}"));
    }

    [Theory]
    [InlineData(0)] // Clipper simplification
    [InlineData(1)] // Ramer-Douglas-Peucker
    public void CleanPolyline_drops_the_points_within_the_tolerance(int method)
    {
        // A 10 mm square walked in 1 mm steps with 0.02 mm of sideways noise, and an open wavy line.
        var noise = new Random(3);
        // Forty equal parameter steps around the square; points 1 to 39 get up to ±0.02 of noise
        // in X and Y from a fixed seed, and the origin is added at both ends to close the loop.
        var square = Square(0, 0, 10);
        var noisy = new PolylineCurve(Enumerable.Range(1, 39).Select(i => square.PointAt(square.Domain.ParameterAt(i / 40.0)) + new Vector3d(noise.NextDouble() * 0.04 - 0.02, noise.NextDouble() * 0.04 - 0.02, 0)).Prepend(Point3d.Origin).Append(Point3d.Origin));
        // Eleven points along X alternating between y 0 and 0.03, inside the 0.1 tolerance.
        var open = new PolylineCurve(Enumerable.Range(0, 11).Select(i => new Point3d(i, i % 2 * 0.03, 0)));

        // Tolerance 0.1, with the simplification method the case gives.
        var cleaned = Out(Solve(new FdmCleanPolyline_Component(), new Curve[] { noisy, open }, 0.1, method)).Cast<Curve>().ToList();

        Assert.Equal(2, cleaned.Count);
        var loop = cleaned.Single(c => c.IsClosed);
        Assert.True(loop.TryGetPolyline(out var corners));
        // The four corners plus the repeated closing point.
        Assert.Equal(5, corners.Count);
        // Length is checked to zero decimals, so the noise may leave it near 40 but not exactly.
        Assert.Equal(40, loop.GetLength(), 0);
        Assert.True(cleaned.Single(c => !c.IsClosed).TryGetPolyline(out var line));
        // The wavy line is reduced to its two end points.
        Assert.Equal(2, line.Count);
    }

    [Fact]
    public void Deconstruct_lists_the_geometry_channels_vertex_arrays_and_messages()
    {
        var data = SquarePath(10);
        data.SegmentChannels["Feedrate"] = new[] { 10.0, 20, 30, 40 };
        // Per-vertex metadata arrays, five doubles here and five vectors below, one for each of
        // the square's vertices.
        data.Metadata["height"] = new[] { 0.1, 0.2, 0.3, 0.4, 0.5 };
        data.Metadata["normal"] = Enumerable.Repeat(Vector3d.ZAxis, 5).ToArray();
        data.Warnings.Add("too fast");
        var c = Solve(new FdmToolpathDeconstruct_Component(), new ToolpathGoo(data));

        // Output 0 is the path curve, 40 mm around; output 1 its five vertices; output 2 the four
        // segment lengths.
        Assert.Equal(40, ((Curve)Out(c)[0]).GetLength(), 9);
        Assert.Equal(5, Out(c, 1).Count);
        Assert.Equal(new object[] { 10.0, 10.0, 10.0, 10.0 }, Out(c, 2));
        // Outputs 3 and 4 are the channel names and that channel's values.
        Assert.Equal(new object[] { "Feedrate" }, Out(c, 3));
        Assert.Equal(new object[] { 10.0, 20.0, 30.0, 40.0 }, Out(c, 4));
        // Outputs 5 to 7 are the names of double arrays, their values, then the names of vector
        // arrays.
        Assert.Equal(new object[] { "height" }, Out(c, 5));
        Assert.Equal(5, Out(c, 6).Count);
        Assert.Equal(new object[] { "normal" }, Out(c, 7));
        Assert.Contains("height: [0.1, 0.2, 0.3, 0.4, 0.5]", Out(c, 9));
        Assert.Contains("Feedrate: 40", Out(c, 10));
        // Output 12 returns the warnings added to the data.
        Assert.Equal(new object[] { "too fast" }, Out(c, 12));

        // Moved after its vertices were listed: the moved vertices.
        var moved = Solve(new FdmToolpathDeconstruct_Component(), new ToolpathGoo(data).Transform(Transform.Translation(0, 0, 5)));
        // The square lies at z 0, so every vertex listed for the moved data is at z 5.
        Assert.All(Out(moved, 1).Cast<Point3d>(), p => Assert.Equal(5, p.Z, 9));
    }

    [Fact]
    public void ClearDebug_draws_its_dot_only_while_a_point_is_given()
    {
        // With a point given, one dot is drawn on the pipeline, counted by DrawCount.
        var c = Solve(new ClearDebug_Component(), new Point3d(1, 2, 3));
        var display = new Rhino.Display.DisplayPipeline();
        c.DrawViewportWires(new GH_PreviewArgs(display));
        Assert.Equal(1, display.DrawCount);

        // A null point (an item that holds nothing) leaves no dot from the solve before.
        c.Params.Input[0].ClearData();
        // A null item at path {0}, index 0, followed by a solve by hand through ComputeData.
        c.Params.Input[0].AddVolatileData(new GH_Path(0), 0, null);
        c.ComputeData();
        c.DrawViewportWires(new GH_PreviewArgs(display));
        // The count stays at 1: the second draw adds nothing, so the dot from the first solve is
        // gone.
        Assert.Equal(1, display.DrawCount);
    }

    [Theory]
    [InlineData("speed", "number", GH_RuntimeMessageLevel.Warning, "Input must be a Toolpath or an Operation.")]
    [InlineData("flow", "number", GH_RuntimeMessageLevel.Warning, "Input must be a Toolpath or an Operation.")]
    [InlineData("temperature", "number", GH_RuntimeMessageLevel.Error, "Input must be a Toolpath or an Operation.")]
    [InlineData("subdivide", "number", GH_RuntimeMessageLevel.Warning, "Input must be a Toolpath or an Operation.")]
    [InlineData("bedmesh", "number", GH_RuntimeMessageLevel.Error, "Input must be a Toolpath or an Operation.")]
    [InlineData("layertime", "number", GH_RuntimeMessageLevel.Error, "Input must contain Toolpath or Operation values.")]
    [InlineData("speed", "arc", GH_RuntimeMessageLevel.Warning, "Toolpath is not a polyline. Insert a Tessellate modulator before applying speed.")]
    [InlineData("temperature", "arc", GH_RuntimeMessageLevel.Error, "Toolpath is not a polyline. Insert a Tessellate modulator before applying temperature.")]
    [InlineData("speed", "square", GH_RuntimeMessageLevel.Warning, "OneToOne mapping requires exactly 5 values (vertex count), got 2.")]
    [InlineData("subdivide", "square", GH_RuntimeMessageLevel.Warning, "Provide either a positive segment length or a divisions value greater than 1.")]
    [InlineData("layertime", "square", GH_RuntimeMessageLevel.Error, "Minimum Layer Time must be positive.")]
    [InlineData("nonplanar", "square", GH_RuntimeMessageLevel.Error, "Transform Data must be a valid NonPlanarTransformData object.")]
    public void Modulators_answer_unfit_input_with_the_message_the_code_writes(string kind, string input, GH_RuntimeMessageLevel level, string message)
    {
        // A plain number, a toolpath on a circle arc, or the polyline square.
        object goo = input switch
        {
            "number" => new GH_Number(5),
            "arc" => new ToolpathGoo(new ToolpathData(new ArcCurve(new Circle(Plane.WorldXY, 5)))),
            _ => new ToolpathGoo(SquarePath(10)),
        };
        // Each component gets just enough input to reach the check under test: subdivide gets a
        // valid 1.0 for the number so the type message is the one written, and 0.0 with no
        // divisions for the square; layertime gets −1 as its minimum time for the square; bedmesh
        // a one-square plane mesh; nonplanar a string where transform data belongs.
        GH_Component c = kind switch
        {
            "speed" => Solve(new SpeedModulator_Component(), goo, new[] { 1.0, 2 }, 1),
            "flow" => Solve(new FlowModulator_Component(), goo, new[] { 1.0 }),
            "temperature" => Solve(new ExtruderTemperatureModulator_Component(), goo, new[] { 1.0 }),
            "subdivide" => Solve(new SubdivideModulator_Component(), goo, input == "number" ? 1.0 : 0.0),
            "bedmesh" => Solve(new BedMeshModulator_Component(), goo, Mesh.CreateFromSurface(new PlaneSurface(Plane.WorldXY, new Interval(0, 1), new Interval(0, 1)))),
            "layertime" => Solve(new MinimumLayerTimeSpeedModulator_Component(), new[] { goo }, input == "number" ? 1.0 : -1.0),
            _ => Solve(new FdmMakeNonplanarTransform_Component(), goo, "not transform data"),
        };
        Assert.Contains(message, c.RuntimeMessages(level));
        // The or pattern binds to kind, so this reads kind is speed or temperature with a toolpath
        // input; those toolpaths come out with no segment channel.
        if (input != "number" && kind is "speed" or "temperature")
            Assert.Empty(((ToolpathData)Out(c)[0]).SegmentChannels); // passed on without a channel
    }

    [Theory]
    [InlineData(3, 0)] // vase turns: one layer per turn of the helix
    [InlineData(0, 0)] // auto: no repeated planar Z, so vase turns (with a warning)
    [InlineData(1, 36)] // explicit per-segment layer IDs
    public void MinimumLayerTime_finds_the_layers_of_a_vase_spiral(int mode, int idsPerLayer)
    {
        // 109 points 10° apart, rising 0.2 per turn of 36 points: three turns, 108 segments, and
        // no Z repeated between layers.
        var helix = new PolylineCurve(Enumerable.Range(0, 109).Select(i => new Point3d(5 * Math.Cos(i * Math.PI / 18), 5 * Math.Sin(i * Math.PI / 18), 0.2 * i / 36)));
        var c = new MinimumLayerTimeSpeedModulator_Component();
        // For mode 1, ids i / 36 put segments 0..35 in layer 0, 36..71 in layer 1 and 72..107 in
        // layer 2.
        if (idsPerLayer > 0) Wire(c.Params.Input[3], Enumerable.Range(0, 108).Select(i => (double)(i / idsPerLayer)).ToArray());
        // A minimum layer time of 2 s at Feedrate 40.
        Solve(c, new[] { new ToolpathGoo(new ToolpathData(helix, new Dictionary<string, object> { ["Feedrate"] = 40.0 })) }, 2.0, mode, null, 0.0, null, 0);

        // Every mode gives the same split, three layers of 36 segments.
        Assert.Equal(Enumerable.Range(0, 108).Select(i => i / 36), Out(c, 1).Cast<int>());
        // Each turn is about 31.4 mm, under 1 s at 40 mm/s, so all three layers are raised to the
        // 2 s minimum.
        Assert.All(Out(c, 3).Cast<double>(), t => Assert.Equal(2.0, t, 9));
        // Only auto mode warns that it fell back to Vase Turn.
        Assert.Equal(mode == 0, c.RuntimeMessages(GH_RuntimeMessageLevel.Warning).Any(w => w.Contains("falling back to Vase Turn")));
    }
}
