using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Core.Goo;
using Toolpaths.Extensions.Components;
using Xunit;
using static Toolpaths.Tests.RootTests;

namespace Toolpaths.Tests;

/// <summary>The Extensions plug-in's components, created directly as after a Proceed (host/ checks its licence load).</summary>
public class ExtensionsTests
{
    [Fact]
    public void PrivateTest_echoes_its_message()
    {
        Assert.Equal("Private extension active: hello", Assert.Single(Out(Solve(new PrivateTest_Component(), "hello"))));
    }

    [Fact]
    public void RegionNormalDisplacement_moves_only_the_vertices_inside_the_region()
    {
        var path = new PolylineCurve(Enumerable.Range(0, 5).Select(i => new Point3d(2 * i, 0, 0)));
        var region = Mesh.CreateFromBox(new Box(new BoundingBox(3, -1, -1, 9, 1, 1)), 1, 1, 1);
        var component = Solve(new RegionNormalDisplacementModulator_Component(), new ToolpathGoo(new ToolpathData(path, null, ToolpathType.FDM)), 1.5, region, null, 0); // constant distance

        Assert.Equal(new object[] { 0.0, 0.0, 1.0, 1.0, 1.0 }, Out(component, 1));
        Assert.Equal(new object[] { 0.0, 0.0, 1.5, 1.5, 1.5 }, Out(component, 2));
        Assert.True(((ToolpathData)Assert.Single(Out(component))).PathGeometry.TryGetPolyline(out var moved));
        // Left of travel along +X, seen from the plane normal: +Y.
        Assert.Equal(new[] { 0.0, 0, 1.5, 1.5, 1.5 }, moved.Select(v => Math.Round(v.Y, 9)));
        Assert.Equal(path.ToPolyline().Select(v => v.X), moved.Select(v => v.X));

        // Two regions apart, inverted: only the vertices outside both move.
        var regions = new[] { new BoundingBox(1, -1, -1, 3, 1, 1), new BoundingBox(5, -1, -1, 7, 1, 1) }.Select(b => Mesh.CreateFromBox(new Box(b), 1, 1, 1)).ToList();
        var inverted = Solve(new RegionNormalDisplacementModulator_Component(), new ToolpathGoo(new ToolpathData(path, null, ToolpathType.FDM)), 1.5, regions, null, 0, null, true);
        Assert.Equal(new object[] { 1.0, 0.0, 1.0, 0.0, 1.0 }, Out(inverted, 1));
    }
}
