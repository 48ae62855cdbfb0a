using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Core.Goo;
using Toolpaths.Extensions.Components;
using Toolpaths.Licensing;
using Xunit;

namespace Toolpaths.Tests;

/// <summary>The Extensions plug-in (006): its licence check, and its components created directly as after a Proceed.</summary>
[Collection("Licence")]
public class ExtensionsTests
{
    [Fact]
    public void Priority_load_aborts_without_a_private_licence()
    {
        LicenseService.Instance.ClearCloudLease();
        Assert.Equal(GH_LoadingInstruction.Abort, new ExtensionsAssemblyPriority().PriorityLoad());
    }

    [Fact]
    public void PrivateTest_echoes_its_message()
    {
        var component = new PrivateTest_Component();
        component.Params.Input[0].AddVolatileData(new GH_Path(0), 0, "hello");
        component.ComputeData();
        Assert.Equal("Private extension active: hello", Assert.Single(component.Params.Output[0].VolatileData.AllData(true)).ToString());
    }

    [Fact]
    public void RegionNormalDisplacement_moves_only_the_vertices_inside_the_region()
    {
        var path = new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(2, 0, 0), new Point3d(4, 0, 0), new Point3d(6, 0, 0), new Point3d(8, 0, 0) });
        var region = Mesh.CreateFromBox(new BoundingBox(new Point3d(3, -1, -1), new Point3d(9, 1, 1)), 1, 1, 1);
        var component = new RegionNormalDisplacementModulator_Component();
        var p = new GH_Path(0);
        component.Params.Input[0].AddVolatileData(p, 0, new ToolpathGoo(new ToolpathData(path, null, ToolpathType.FDM)));
        component.Params.Input[1].AddVolatileData(p, 0, 1.5);
        component.Params.Input[2].AddVolatileData(p, 0, region);
        component.Params.Input[4].AddVolatileData(p, 0, 0); // constant distance
        component.ComputeData();

        double[] Numbers(int output) => component.Params.Output[output].VolatileData.AllData(true).Select(g => ((GH_Number)g).Value).ToArray();
        Assert.Equal(new[] { 0.0, 0, 1, 1, 1 }, Numbers(1));
        Assert.Equal(new[] { 0.0, 0, 1.5, 1.5, 1.5 }, Numbers(2));
        var result = (ToolpathGoo)Assert.Single(component.Params.Output[0].VolatileData.AllData(true));
        Assert.True(result.Value.PathGeometry.TryGetPolyline(out var moved));
        // Left of travel along +X, seen from the plane normal: +Y.
        Assert.Equal(new[] { 0.0, 0, 1.5, 1.5, 1.5 }, moved.Select(v => Math.Round(v.Y, 9)));
        Assert.Equal(path.ToPolyline().Select(v => v.X), moved.Select(v => v.X));
    }
}
