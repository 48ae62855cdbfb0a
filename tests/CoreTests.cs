using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Core.Clipper;
using Toolpaths.Core.Infill;
using Toolpaths.Core.Slicing;
using Xunit;

namespace Toolpaths.Tests;

/// <summary>The core library's geometry rules: Clipper, slicing, infill, vase mode, dividers, sorting, CNC program.</summary>
public class CoreTests
{
    internal static Curve Square(double x, double y, double size, double z = 0) => new PolylineCurve(new[]
    {
        new Point3d(x, y, z), new Point3d(x + size, y, z), new Point3d(x + size, y + size, z), new Point3d(x, y + size, z), new Point3d(x, y, z),
    });

    private static IEnumerable<Polyline> Loops(ClipperOffsetResult r) => r.Outers.Concat(r.Holes);
    private static double Area(IEnumerable<Polyline> loops) => Math.Abs(ClipperOps.Area(loops.Select(l => (Curve)l.ToPolylineCurve())));

    [Fact]
    public void ClipperUnionDifferenceAndOffsetOfSquares()
    {
        var a = Square(0, 0, 10);
        var b = Square(5, 0, 10);

        var union = ClipperOps.Union(new[] { a, b });
        Assert.Single(union.Loops);
        Assert.Equal(150, Area(union.Loops), 3);

        var difference = ClipperOps.Difference(new[] { a }, new[] { b });
        Assert.Equal(50, Area(difference.Loops), 3);

        // Miter joins keep the square's corners: 12 x 12 outwards, 6 x 6 inwards.
        Assert.Equal(144, Area(Loops(ClipperOps.Offset(new[] { a }, 1.0))), 3);
        Assert.Equal(36, Area(Loops(ClipperOps.Offset(new[] { a }, -2.0))), 3);
        Assert.Empty(Loops(ClipperOps.Offset(new[] { a }, -6.0)));
    }

    [Fact]
    public void PlanarSlicingOfClosedBoxGivesOneSquareLoopPerLayer()
    {
        var box = Mesh.CreateFromBox(new BoundingBox(0, 0, 0, 20, 10, 2), 1, 1, 1);
        var layers = FdmPlanarSliceGenerator.GenerateWithLayerInfo(box, FdmLayerHeightField.CreateConstant(0.2), 0, 2, 1.0);

        Assert.Equal(10, layers.Count);
        for (int i = 0; i < layers.Count; i++)
        {
            Assert.Equal(0.2 * (i + 1), layers[i].OutputZ, 6);
            var loop = Assert.Single(layers[i].Curves);
            Assert.True(loop.IsClosed);
            Assert.Equal(60, loop.GetLength(), 3);
            Assert.Equal(layers[i].OutputZ, loop.PointAtStart.Z, 6);
        }
    }

    [Theory]
    [InlineData(FdmInfillMode.Monotonic)]
    [InlineData(FdmInfillMode.MonotonicConnected)]
    [InlineData(FdmInfillMode.Gyroid)]
    [InlineData(FdmInfillMode.GyroidConnected)]
    [InlineData(FdmInfillMode.Spiral)]
    [InlineData(FdmInfillMode.Spiral_Obsolete)]
    public void EachInfillModeFillsASquareRegion(FdmInfillMode mode)
    {
        var region = Square(0, 0, 20);
        var result = FdmInfillGenerator.Generate(region, Vector3d.XAxis, 0.4, 0.1, 0.001, mode);

        Assert.True(result.Success, string.Join("; ", result.Errors));
        Assert.NotEmpty(result.Paths);
        var box = new BoundingBox(new Point3d(-0.01, -0.01, -0.01), new Point3d(20.01, 20.01, 0.01));
        foreach (var path in result.Paths)
            Assert.All(path.DivideByCount(10, true).Select(path.PointAt), p => Assert.True(box.Contains(p), $"{mode}: {p} outside region"));
        // Lines 0.4 apart over a 20 x 20 square: the total length is close to area / spacing.
        double total = result.Paths.Sum(p => p.GetLength());
        Assert.InRange(total, 500, 1100);
    }

    [Fact]
    public void VaseModeSpiralOnCylinderRisesMonotonically()
    {
        var cylinder = Brep.CreateFromCylinder(new Cylinder(new Circle(Plane.WorldXY, 10), 5), true, true);
        var mesh = Mesh.CreateFromBrep(cylinder, MeshingParameters.Default)[0];
        var result = FdmVaseModeGenerator.Generate(mesh, Point3d.Origin, 72, null, null, null, FdmLayerHeightField.CreateConstant(0.5), false);

        Assert.True(result.Success, string.Join("; ", result.Errors));
        Assert.True(result.Spiral.TryGetPolyline(out var spiral));
        for (int i = 1; i < spiral.Count; i++) Assert.True(spiral[i].Z >= spiral[i - 1].Z - 1e-6, $"Z drops at {i}");
        Assert.InRange(spiral[spiral.Count - 1].Z - spiral[0].Z, 3.5, 5.01);
        Assert.All(spiral, p => Assert.InRange(new Vector3d(p.X, p.Y, 0).Length, 9.5, 10.01));
    }

    [Fact]
    public void CurveDividersSplitByLengthAndByAngle()
    {
        var arc = new ArcCurve(new Arc(Plane.WorldXY, 10, Math.PI));
        var byLength = CurveDivider.Divide(arc, 3.0);
        Assert.Equal(12, byLength.Count); // ceil(31.4 / 3) = 11 equal pieces
        for (int i = 1; i < byLength.Count; i++) Assert.Equal(2 * 10 * Math.Sin(Math.PI / 22), byLength[i].DistanceTo(byLength[i - 1]), 6);
        Assert.Equal(2, CurveDivider.Divide(new LineCurve(Point3d.Origin, new Point3d(10, 0, 0)), 3.0).Count);

        // Polyline vertices are kept unless straight segments are to be divided.
        var square = Square(0, 0, 10);
        Assert.Equal(5, CurveDivider.Divide(square, 1.0).Count);
        var divided = CurveDivider.DivideWithIndices(square, 2.5, true);
        Assert.Equal(17, divided.Points.Count);
        Assert.Equal(divided.Points.Count - 1, divided.SegmentIndices.Count);

        var circle = new ArcCurve(new Circle(Plane.WorldXY, 10));
        var byAngle = AngularCurveDivider.Divide(circle, 36, 1, Plane.WorldXY, 0);
        Assert.InRange(byAngle.Count, 36, 37);
        for (int i = 1; i < byAngle.Count; i++)
        {
            Assert.Equal(10, new Vector3d(byAngle[i]).Length, 3);
            Assert.Equal(Math.PI / 18, Vector3d.VectorAngle((Vector3d)byAngle[i - 1], (Vector3d)byAngle[i]), 3);
        }
    }

    [Theory]
    [InlineData(CurveSortBackend.LegacyNearest2Opt)]
    [InlineData(CurveSortBackend.AdvancedTsp)]
    public void CurveSorterShortensTravelOfShuffledCurves(CurveSortBackend backend)
    {
        // Twenty short parallel lines in a row, shuffled and half of them reversed.
        var random = new Random(7);
        var curves = Enumerable.Range(0, 20).OrderBy(_ => random.Next())
            .Select(i => (Curve)(i % 2 == 0 ? new LineCurve(new Point3d(i * 2, 0, 0), new Point3d(i * 2, 5, 0)) : new LineCurve(new Point3d(i * 2, 5, 0), new Point3d(i * 2, 0, 0))))
            .ToList();
        double Travel(IEnumerable<(Point3d start, Point3d end)> order)
        {
            var list = order.ToList(); double t = 0;
            for (int i = 1; i < list.Count; i++) t += list[i - 1].end.DistanceTo(list[i].start);
            return t;
        }

        double before = Travel(curves.Select(c => (c.PointAtStart, c.PointAtEnd)));
        var sorted = CurveSorter.SortCurves(curves, true, 4, 0.5, null, backend);

        Assert.Equal(20, sorted.Length);
        Assert.Equal(Enumerable.Range(0, 20), sorted.Select(s => s.OriginalIndex).OrderBy(i => i));
        double after = Travel(sorted.Select(s => (s.EntryPoint, s.ExitPoint)));
        Assert.True(after < before / 4, $"travel {before} -> {after}");
        Assert.True(after <= 19 * 2 + 1e-6, $"travel {after} longer than a zig-zag");
    }

    [Fact]
    public void CncProgramBuilderBuildsAProgramFromAToolpath()
    {
        var tools = new ToolLibrary(new List<ToolData> { new ToolData(3, 6.0, "6 mm flat") });
        var builder = new CncProgramBuilder(new CncMachineData(toolLibrary: tools), null);
        var path = new PolylineCurve(new[] { new Point3d(0, 0, -1), new Point3d(20, 0, -1), new Point3d(20, 10, -1) });
        var toolpath = new Toolpaths.Core.Goo.ToolpathGoo(new Toolpaths.Core.Goo.ToolpathData(path, new Dictionary<string, object> { ["Tool Number"] = 3, ["SpindleSpeed"] = 12000 }));

        var program = builder.Build(new List<Toolpaths.Core.Goo.ToolpathGoo> { toolpath }, Brep.CreateFromBox(new BoundingBox(0, 0, -5, 20, 10, 0)));

        Assert.Empty(program.Errors);
        Assert.Equal(ToolpathType.Cnc, program.Type);
        var change = Assert.Single(program.Commands.OfType<ToolChangeCommand>());
        Assert.True(program.Commands.IndexOf(change) < program.Commands.FindIndex(c => c is ToolpathCommand));
        Assert.Contains(program.Commands.OfType<SetSpindleCommand>(), c => c.IsOn && c.Rpm == 12000);
        var cuts = program.Commands.OfType<ToolpathCommand>().ToList();
        Assert.Contains(cuts, c => c.Geometry.PointAtEnd.DistanceTo(new Point3d(20, 10, -1)) < 1e-9);
        // Every rapid move stays at or above the stock top.
        Assert.All(program.Commands.OfType<RapidMoveCommand>(), r => Assert.True(r.EndPoint.Z >= 0 - 1e-9));

        var none = new CncProgramBuilder(null, null).Build(new List<Toolpaths.Core.Goo.ToolpathGoo> { toolpath }, null);
        Assert.Contains("Tool Library is empty or invalid.", none.Errors);
    }
}
