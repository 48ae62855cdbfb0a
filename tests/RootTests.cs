using Grasshopper.Kernel;
using Rhino.Geometry;
using Toolpaths.Components;
using Xunit;

namespace Toolpaths.Tests;

/// <summary>The root plug-in's components solved through the Grasshopper stand-in.</summary>
public class RootTests
{
    [Fact]
    public void CurveDivider_samples_a_line_at_the_segment_length()
    {
        var component = new CurveDivider_Component();
        component.Params.Input[0].AddVolatileData(new Grasshopper.Kernel.Data.GH_Path(0), 0, new LineCurve(new Point3d(0, 0, 0), new Point3d(10, 0, 0)));
        component.Params.Input[1].AddVolatileData(new Grasshopper.Kernel.Data.GH_Path(0), 0, 2.0);
        component.Params.Input[2].AddVolatileData(new Grasshopper.Kernel.Data.GH_Path(0), 0, true);
        component.ComputeData();
        var result = Assert.Single(component.Params.Output[0].VolatileData.AllData(true));
        Assert.True(result.CastTo(out Curve curve));
        Assert.True(curve.TryGetPolyline(out var polyline));
        Assert.Equal(6, polyline.Count);
    }
}
