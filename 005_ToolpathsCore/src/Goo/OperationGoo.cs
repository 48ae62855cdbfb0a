/*
 * Groups toolpaths into one operation. The operation holds override parameters, a name and
 * free-form metadata alongside the toolpaths. OperationData holds the data and does the
 * per-toolpath work: bounds, in-place transform and morph, and preview drawing. OperationGoo
 * exposes it to Grasshopper. OperationGoo always duplicates the data before transforming or
 * morphing, so the goo it was called on is left unchanged. Processors read toolpaths through
 * MergedToolpaths, which overlays the overrides on copies.
 */
namespace Toolpaths.Core.Goo;

using System.Collections.Generic;

using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

using Rhino.Geometry;

/// <summary>
/// Pure data structure representing a collection of related toolpaths forming an operation.
/// </summary>
public class OperationData
{
    public string Name { get; set; }
    public List<ToolpathGoo> Toolpaths { get; set; } = [];
    /// <summary>
    /// Holds per-operation overrides. A "Name" key passed to the constructor is moved out of here
    /// into Name.
    /// </summary>
    public Dictionary<string, object> OverrideParameters { get; set; } = [];

    /// <summary>
    /// Descriptive metadata about the operation (passes, units, tooling, etc.).
    /// This is preserved through transforms/morphs and can be initialized by producers.
    /// </summary>
    public Dictionary<string, object> Metadata { get; set; } = new(StringComparer.InvariantCultureIgnoreCase);

    public OperationData() { }

    /// <summary>
    /// The toolpaths as a processor takes them: each a copy with this operation's overrides (tool
    /// number, spindle speed, ...) merged over its own parameters.
    /// </summary>
    public IEnumerable<ToolpathGoo> MergedToolpaths() => Toolpaths.Where(t => t?.Value != null).Select(t =>
    {
        // Working on a duplicate leaves the stored toolpath's parameters unchanged. The LINQ query
        // is deferred, so each enumeration makes fresh copies.
        var merged = t.Value.Duplicate();
        merged.Parameters = BuilderUtils.MergeParameters(merged.Parameters, OverrideParameters);
        return new ToolpathGoo(merged);
    });

    public OperationData(List<ToolpathGoo> toolpaths, Dictionary<string, object> overrides = null)
    {
        // Each incoming toolpath is duplicated, so the operation owns its copies and later edits
        // to the caller's goo do not reach it.
        this.Toolpaths = toolpaths?.Select(t => t.Duplicate() as ToolpathGoo).ToList() ?? [];
        if (overrides is not null)
        {
            this.OverrideParameters = new Dictionary<string, object>(overrides);
            // Only a string "Name" is taken as the name and removed from the copied overrides. A
            // non-string value stays in the overrides. The caller's dictionary is never modified.
            if (overrides.TryGetValue("Name", out var N) && N is string ns)
            {
                this.Name = ns;
                this.OverrideParameters.Remove("Name");
            }
        }
    }

    public OperationData Duplicate()
    {
        // Going through the constructor deep-copies the toolpaths and copies the overrides. Name
        // is set afterwards because the stored overrides no longer contain it.
        var duplicate = new OperationData(this.Toolpaths, this.OverrideParameters) { Name = this.Name, };
        // When the metadata is empty, the duplicate keeps its own fresh case-insensitive
        // dictionary. Otherwise entries are copied with the source's comparer, and the values
        // themselves are shared.
        if (this.Metadata is not null && this.Metadata.Count > 0)
        {
            duplicate.Metadata = new Dictionary<string, object>(this.Metadata, this.Metadata.Comparer);
        }
        return duplicate;
    }

    public BoundingBox BoundingBox
    {
        get
        {
            // The box starts as BoundingBox.Empty and grows by union with each valid toolpath. If
            // no toolpath is valid, Empty is returned.
            var bbox = BoundingBox.Empty;
            if (this.Toolpaths is null)
                return bbox;

            foreach (var tp in this.Toolpaths)
            {
                if (tp is not null && tp.IsValid)
                {
                    bbox.Union(tp.Boundingbox);
                }
            }
            return bbox;
        }
    }

    public void Transform(Transform xform)
    {
        if (this.Toolpaths is null)
            return;

        for (int i = 0; i < this.Toolpaths.Count; i++)
        {
            // The toolpath returns a new transformed goo that replaces the entry in place, so this
            // mutates the operation. Null entries are left as they are.
            if (this.Toolpaths[i]?.Transform(xform) is ToolpathGoo transformed)
                this.Toolpaths[i] = transformed;
        }
    }

    public void Morph(SpaceMorph xmorph)
    {
        if (this.Toolpaths is null)
            return;

        for (int i = 0; i < this.Toolpaths.Count; i++)
        {
            // This follows the same replace-in-place pattern as Transform, using the morphed copy.
            if (this.Toolpaths[i]?.Morph(xmorph) is ToolpathGoo morphed)
                this.Toolpaths[i] = morphed;
        }
    }

    public void DrawViewportWires(GH_PreviewWireArgs args)
    {
        if (this.Toolpaths is null)
            return;

        foreach (var tp in this.Toolpaths)
        {
            tp?.DrawViewportWires(args);
        }
    }

    public void DrawViewportMeshes(GH_PreviewMeshArgs args)
    {
        if (this.Toolpaths is null)
            return;

        foreach (var tp in this.Toolpaths)
        {
            tp?.DrawViewportMeshes(args);
        }
    }
}

/// <summary>
/// Grasshopper wrapper for an operation (a collection of toolpaths).
/// </summary>
public class OperationGoo : GH_GeometricGoo<OperationData>, IGH_PreviewData
{
    public override string TypeName => "Operation";

    public override string TypeDescription => "A collection of toolpaths forming a logical operation";

    public OperationGoo()
    {
        this.Value = new OperationData();
    }

    /// <summary>
    /// The data is stored as given, not copied, so it is shared with the caller.
    /// </summary>
    public OperationGoo(OperationData native_data)
    {
        this.Value = native_data;
    }

    public OperationGoo(OperationGoo other)
    {
        this.Value = other.Value.Duplicate();
    }

    public override IGH_Goo Duplicate() => new OperationGoo(this);

    /// <summary>
    /// An operation with zero toolpaths counts as invalid, even though it can still be constructed
    /// and printed.
    /// </summary>
    public override bool IsValid => this.Value?.Toolpaths is not null && this.Value.Toolpaths.Count > 0;

    public override string ToString()
    {
        if (!string.IsNullOrEmpty(this.Value?.Name))
        {
            // The count includes any null entries in the list.
            return $"Operation '{this.Value.Name}' [{this.Value.Toolpaths.Count} toolpaths]";
        }
        return $"Operation [{this.Value.Toolpaths.Count} toolpaths]";
    }

    public override BoundingBox Boundingbox => this.Value.BoundingBox;

    public override IGH_GeometricGoo DuplicateGeometry() => new OperationGoo(this.Value.Duplicate());

    public override BoundingBox GetBoundingBox(Transform xform)
    {
        // Transforming the box transforms its corners and re-fits an axis-aligned box. Under
        // rotation, this can be looser than the bounds of the transformed toolpaths.
        var bbox = this.Boundingbox;
        bbox.Transform(xform);
        return bbox;
    }

    public override IGH_GeometricGoo Morph(SpaceMorph xmorph)
    {
        // The work happens on a duplicate because OperationData.Morph mutates its list, and the
        // goo it was called on must stay unchanged.
        var newOperation = this.Value.Duplicate();
        newOperation.Morph(xmorph);
        return new OperationGoo(newOperation);
    }

    public override IGH_GeometricGoo Transform(Transform xform)
    {
        var newOperation = this.Value.Duplicate();
        newOperation.Transform(xform);
        return new OperationGoo(newOperation);
    }

    public BoundingBox ClippingBox => this.Boundingbox;

    public void DrawViewportWires(GH_PreviewWireArgs args)
    {
        this.Value?.DrawViewportWires(args);
    }

    public void DrawViewportMeshes(GH_PreviewMeshArgs args)
    {
        this.Value?.DrawViewportMeshes(args);
    }
}
