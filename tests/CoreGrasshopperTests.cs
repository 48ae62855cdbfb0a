using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using Toolpaths.Core;
using Toolpaths.Core.Goo;
using Toolpaths.Core.Parameters;
using Xunit;

namespace Toolpaths.Tests;

/// <summary>The core's Grasshopper types solved through the stand-in: goo casts and the async component.</summary>
public class CoreGrasshopperTests
{
    [Fact]
    public void ToolpathAndOperationGooCastDuplicateAndTransform()
    {
        var data = new ToolpathData(CoreTests.Square(0, 0, 10), new Dictionary<string, object> { ["Feedrate"] = 1200.0 }, ToolpathType.FDM);
        var goo = new ToolpathGoo(data);
        Assert.True(goo.IsValid);
        Assert.Equal("Toolpath [40 mm]", goo.ToString());
        Assert.True(((Grasshopper.Kernel.Types.IGH_Goo)goo).CastTo(out ToolpathData cast) && ReferenceEquals(data, cast));
        Assert.False(new ToolpathGoo().IsValid);

        var moved = (ToolpathGoo)goo.Transform(Transform.Translation(0, 0, 5));
        Assert.Equal(5, moved.Value.PathGeometry.PointAtStart.Z, 9);
        Assert.Equal(0, goo.Value.PathGeometry.PointAtStart.Z, 9);
        var copy = (ToolpathGoo)goo.Duplicate();
        copy.Value.Parameters["Feedrate"] = 10.0;
        Assert.Equal(1200.0, goo.Value.Parameters["Feedrate"]);

        var operation = new OperationGoo(new OperationData(new List<ToolpathGoo> { goo, moved }, new Dictionary<string, object> { ["Name"] = "Walls", ["Speed"] = 2 }));
        Assert.Equal("Operation 'Walls' [2 toolpaths]", operation.ToString());
        Assert.False(operation.Value.OverrideParameters.ContainsKey("Name"));
        Assert.Equal(new Point3d(10, 10, 5), operation.Boundingbox.Max);
        var lifted = (OperationGoo)operation.Transform(Transform.Translation(0, 0, 1));
        Assert.Equal(6, lifted.Boundingbox.Max.Z, 9);
        Assert.Equal(5, operation.Boundingbox.Max.Z, 9);
        Assert.False(new OperationGoo().IsValid);

        // Text given to a command parameter becomes one custom-code command per non-blank line.
        var commands = new CommandParameter();
        Assert.True(commands.AddVolatileData(new GH_Path(0), 0, "G28\r\n\nM104 S200\n"));
        var bundle = Assert.Single(commands.VolatileData.AllData(true));
        Assert.Equal(new[] { "G28", "M104 S200" }, bundle.Value.OfType<CustomCodeCommand>().Select(c => c.Code));
    }

    [Fact]
    public void AsyncComponentFinishesItsSolveThroughTheDocument()
    {
        var doc = new GH_Document();
        var component = new SquareAsync();
        component.Params.Input[0].AddVolatileData(new GH_Path(0), 0, 3.0);
        doc.AddObject(component, false);

        Assert.True(doc.SolveUntilIdle(() => component.IsProcessing, 20000));

        var result = Assert.Single(component.Params.Output[0].VolatileData.AllData(true));
        Assert.Equal(9.0, ((Grasshopper.Kernel.Types.GH_Number)result).Value);
        Assert.False(component.IsProcessing);
        Assert.Equal(0, component.WorkerCount);
        Assert.Equal(2, component.Solves);
    }

    private sealed class SquareAsync : GH_AsyncComponent<SquareAsync>
    {
        public int Solves;
        public SquareAsync() : base("Square", "Sq", "Squares a number off the solver thread.", "Test", "Test")
        {
            BaseWorker = new Worker(this, string.Empty, CancellationToken.None);
        }
        public override Guid ComponentGuid => new Guid("6c1f7c52-1c8e-4b0f-9d35-1f0e2d1a7b11");
        protected override void RegisterInputParams(GH_InputParamManager pManager) => pManager.AddNumberParameter("X", "X", "Input", GH_ParamAccess.item);
        protected override void RegisterOutputParams(GH_OutputParamManager pManager) => pManager.AddNumberParameter("Y", "Y", "Square", GH_ParamAccess.item);
        protected override void SolveInstance(IGH_DataAccess DA) { Solves++; base.SolveInstance(DA); }

        private sealed class Worker : WorkerInstance<SquareAsync>
        {
            private double _x, _y;
            public Worker(SquareAsync parent, string id, CancellationToken token) : base(parent, id, token) { }
            public override WorkerInstance<SquareAsync> Duplicate(string id, CancellationToken token) => new Worker(Parent, id, token);
            public override void GetData(IGH_DataAccess da, GH_ComponentParamServer parameters) => da.GetData(0, ref _x);
            public override async Task DoWork(Action<string, double> reportProgress, Action done)
            {
                await Task.Delay(50, CancellationToken);
                _y = _x * _x;
                reportProgress("Squaring", 1.0);
                done();
            }
            public override void SetData(IGH_DataAccess da) => da.SetData(0, _y);
        }
    }
}
