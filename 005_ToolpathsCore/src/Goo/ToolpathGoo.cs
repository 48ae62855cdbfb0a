/*
 * Holds a single toolpath: a curve plus type, segment length, parameters, metadata, per-vertex
 * channels and messages. ToolpathData lazily turns the curve into a polyline and a parallel list
 * of segment indices, and caches both until the curve is replaced or the cache is invalidated.
 * ToolpathGoo exposes the data to Grasshopper. Its transform and morph work on a duplicate and
 * clear the copy's cache, because they edit the curve in place and bypass the setter. Callers
 * always receive copies of the cached polyline and indices, never the stored instances.
 */
namespace Toolpaths.Core.Goo;

using Rhino.Geometry;

using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;

/// <summary>
/// Pure data structure representing a toolpath with parameters.
/// </summary>
public class ToolpathData
{
    private Curve _pathGeometry;
    private Polyline _cachedPolyline;
    private List<int> _cachedSegmentIndices;
    /// <summary>
    /// Set when _cachedPolyline holds a usable result. A null path never sets it, so that case is
    /// recomputed on every call.
    /// </summary>
    private bool _hasCachedPolyline;

    public Curve PathGeometry
    {
        get => this._pathGeometry;
        set
        {
            this._pathGeometry = value;
            // Assigning a new curve drops the cache. Edits made directly on the existing curve
            // object do not come through here, so those callers must call InvalidateCachedPolyline
            // themselves.
            this.InvalidateCachedPolyline();
        }
    }

    public ToolpathType Type { get; set; }
    public double SegmentLength { get; set; }
    public bool ApplyBedMesh { get; set; }

    /// <summary>
    /// Parameters from the toolpath hosts. Some operations, such as those in
    /// additive manufacturing will write to this dictionary to indicate additional
    /// or overriden parameters to the Machine Outputs.
    /// </summary>
    public Dictionary<string, object> Parameters { get; set; } = [];

    /// <summary>
    /// Additional descriptive metadata for this toolpath (profile, passes, axis, heightfield, etc.).
    /// </summary>
    public Dictionary<string, object> Metadata { get; set; } = new(StringComparer.InvariantCultureIgnoreCase);

    /// <summary>
    /// Optional per-segment, per-vertex channels used for downstream visualization and analysis.
    /// Each entry is (channelName, values[vertexIndex]) where vertexIndex is the index within the flattened
    /// polyline vertices (shared vertices are duplicated across segments).
    /// </summary>
    public Dictionary<string, double[]> SegmentChannels { get; set; } = new(StringComparer.InvariantCultureIgnoreCase);

    /// <summary>
    /// Optional machine-level validation/constraint messages produced by the operation for this toolpath.
    /// Intended to drive colors/highlighting in Grasshopper.
    /// </summary>
    public List<string> Errors { get; set; } = [];

    /// <summary>
    /// Optional non-fatal messages produced by the operation for this toolpath.
    /// Intended to drive colors/highlighting in Grasshopper.
    /// </summary>
    public List<string> Warnings { get; set; } = [];

    public ToolpathData() { }

    public ToolpathData(
        Curve path,
        Dictionary<string, object> parameters = null,
        ToolpathType type = ToolpathType.Cnc,
        double segmentLength = 0,
        bool applyBedMesh = false
    )
    {
        // Copies the curve so the caller's curve is not shared.
        this.PathGeometry = path?.DuplicateCurve();
        if (parameters is not null)
        {
            this.Parameters = new Dictionary<string, object>(parameters);
        }
        this.Type = type;
        this.SegmentLength = segmentLength;
        this.ApplyBedMesh = applyBedMesh;
    }

    public ToolpathData Duplicate()
    {
        // The constructor copies the curve and the parameter dictionary, but parameter values are
        // shared between original and duplicate.
        var duplicate = new ToolpathData(
            this.PathGeometry,
            this.Parameters,
            this.Type,
            this.SegmentLength,
            this.ApplyBedMesh
        );
        if (this.SegmentChannels is not null)
        {
            duplicate.SegmentChannels =
                new Dictionary<string, double[]>(this.SegmentChannels.Comparer);
            foreach (var kvp in this.SegmentChannels)
            {
                var values = kvp.Value;
                // Channel arrays are cloned so edits in one copy do not reach the other. Null
                // arrays stay null.
                duplicate.SegmentChannels[kvp.Key] = values is null ? null : (double[])values.Clone();
            }
        }
        if (this.Errors is not null)
            duplicate.Errors = new List<string>(this.Errors);
        if (this.Warnings is not null)
            duplicate.Warnings = new List<string>(this.Warnings);
        if (this.Metadata is not null)
        {
            duplicate.Metadata = new Dictionary<string, object>(this.Metadata, this.Metadata.Comparer);
        }

        // The cache is carried over so the duplicate need not divide the curve again. If no
        // indices were stored, the duplicate has none either.
        if (this._hasCachedPolyline)
        {
            duplicate._cachedPolyline = new Polyline(this._cachedPolyline);
            duplicate._hasCachedPolyline = true;
            if (this._cachedSegmentIndices is not null)
                duplicate._cachedSegmentIndices = new List<int>(this._cachedSegmentIndices);
        }
        return duplicate;
    }

    public ToolpathData Clone() => this.Duplicate();

    public void InvalidateCachedPolyline()
    {
        this._hasCachedPolyline = false;
        this._cachedPolyline = null;
        this._cachedSegmentIndices = null;
    }

    public void SetCachedPolyline(Polyline polyline)
    {
        if (polyline is null)
        {
            this.InvalidateCachedPolyline();
            return;
        }

        // Stores a copy so later edits to the caller's polyline do not change the cache. Segment
        // indices are left as they were, so a later index query returns any previously stored
        // indices, or an empty list if there were none.
        this._cachedPolyline = new Polyline(polyline);
        this._hasCachedPolyline = true;
    }

    public Polyline GetCachedPolyline(double fallbackSegmentLength = 0)
    {
        if (this._hasCachedPolyline)
        {
            // Each call returns a new copy, so callers may modify the result without touching the
            // cache.
            return new Polyline(this._cachedPolyline);
        }

        if (this.PathGeometry is null)
        {
            // With no curve, the indices become an empty list, but the flag stays false, so
            // nothing is cached.
            this._cachedSegmentIndices = new List<int>();
            return new Polyline();
        }

        Polyline polyline;
        if (this.PathGeometry is PolylineCurve polylineCurve)
        {
            // For a polyline curve, each segment maps to its own index. For example, 4 points give
            // 3 segments and the indices [0, 1, 2].
            polyline = polylineCurve.ToPolyline();
            this._cachedSegmentIndices = new List<int>(polyline.SegmentCount);
            for (int i = 0; i < polyline.SegmentCount; i++)
                this._cachedSegmentIndices.Add(i);
        }
        else
        {
            double segmentLength = this.SegmentLength;
            // The step length falls back in order: first this toolpath's SegmentLength, then the
            // caller's fallback, then 0.1 for FDM or 0.3 for other types. For example,
            // SegmentLength 0 with fallback 0 on an FDM path divides at 0.1.
            if (segmentLength <= 1e-6)
            {
                segmentLength = fallbackSegmentLength > 1e-6
                    ? fallbackSegmentLength
                    : (this.Type == ToolpathType.FDM ? 0.1 : 0.3);
            }

            // The divider returns the points together with a segment index for each one, and both
            // are kept as returned.
            var divided = CurveDivider.DivideWithIndices(this.PathGeometry, segmentLength, false);
            polyline = new Polyline(divided.Points);
            this._cachedSegmentIndices = divided.SegmentIndices;
        }

        // One copy is cached and a separate copy is returned, keeping the cache private.
        this._cachedPolyline = new Polyline(polyline);
        this._hasCachedPolyline = true;
        return new Polyline(this._cachedPolyline);
    }

    public List<int> GetCachedSegmentIndices(double fallbackSegmentLength = 0)
    {
        // The cache is rebuilt when either the polyline or the indices are missing. Polyline and
        // indices are produced together by GetCachedPolyline.
        if (!this._hasCachedPolyline || this._cachedSegmentIndices is null)
        {
            this.GetCachedPolyline(fallbackSegmentLength);
        }

        return this._cachedSegmentIndices is null
            ? new List<int>()
            : new List<int>(this._cachedSegmentIndices);
    }

    public int[] GetCachedSegmentIndicesArray(double fallbackSegmentLength = 0)
    {
        if (!this._hasCachedPolyline || this._cachedSegmentIndices is null)
        {
            this.GetCachedPolyline(fallbackSegmentLength);
        }

        // Returns an empty array rather than null when there are no indices.
        if (this._cachedSegmentIndices is null || this._cachedSegmentIndices.Count == 0)
        {
            return Array.Empty<int>();
        }

        var indices = new int[this._cachedSegmentIndices.Count];
        this._cachedSegmentIndices.CopyTo(indices);
        return indices;
    }

    public bool TryGetHeightfieldInitializer(out object initializer)
    {
        initializer = null;
        // With the default metadata comparer, key case does not matter. Missing metadata reports
        // false with a null initializer.
        return this.Metadata is not null &&
            this.Metadata.TryGetValue("heightfield.initializer.mesh", out initializer);
    }

    public void SetHeightfieldInitializer(object initializer)
    {
        // Recreates the metadata with the case-insensitive comparer if it was set to null.
        this.Metadata ??= new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
        if (initializer is null)
        {
            // Passing null clears the initializer instead of storing a null value.
            this.Metadata.Remove("heightfield.initializer.mesh");
        }
        else
        {
            this.Metadata["heightfield.initializer.mesh"] = initializer;
        }
    }
}

/// <summary>
/// Grasshopper wrapper for a toolpath.
/// </summary>
public class ToolpathGoo : GH_GeometricGoo<ToolpathData>, IGH_PreviewData
{
    public override string TypeName => "Toolpath";

    public override string TypeDescription => "A toolpath for a fabrication process";

    public ToolpathGoo()
    {
        this.Value = new ToolpathData();
    }

    public ToolpathGoo(ToolpathData native_data)
    {
        this.Value = native_data;
    }

    public ToolpathGoo(ToolpathGoo other)
    {
        this.Value = other.Value.Duplicate();
    }

    public override IGH_Goo Duplicate() => new ToolpathGoo(this);

    /// <summary>
    /// Requires a non-null curve that Rhino also reports as valid.
    /// </summary>
    public override bool IsValid => this.Value?.PathGeometry is not null && this.Value.PathGeometry.IsValid;

    public override string ToString() => $"Toolpath [{this.Value.PathGeometry.GetLength()} mm]";

    /// <summary>
    /// Uses Rhino's accurate bounding box of the curve rather than the faster estimate.
    /// </summary>
    public override BoundingBox Boundingbox => this.Value.PathGeometry.GetBoundingBox(true);

    public override bool IsReferencedGeometry => false;

    /// <summary>
    /// The polyline cache lives on ToolpathData and is not cleared here.
    /// </summary>
    public override void ClearCaches() { }

    public override IGH_GeometricGoo DuplicateGeometry() => new ToolpathGoo(this.Value.Duplicate());

    public override BoundingBox GetBoundingBox(Transform xform) => xform.TransformBoundingBox(this.Boundingbox);

    public override IGH_GeometricGoo Morph(SpaceMorph xmorph)
    {
        var newToolpath = this.Value.Duplicate();
        // Morphs the duplicate's curve in place; the data's cached polyline is then cleared.
        xmorph.Morph(newToolpath.PathGeometry);
        newToolpath.InvalidateCachedPolyline();
        return new ToolpathGoo(newToolpath);
    }

    public override IGH_GeometricGoo Transform(Transform xform)
    {
        var newToolpath = this.Value.Duplicate();
        // Transforms in place through the existing curve reference, so the setter does not run and
        // the copied polyline cache is cleared afterwards.
        newToolpath.PathGeometry.Transform(xform);
        newToolpath.InvalidateCachedPolyline();
        return new ToolpathGoo(newToolpath);
    }

    public BoundingBox ClippingBox => this.Boundingbox;

    public void DrawViewportWires(GH_PreviewWireArgs args)
    {
        if (this.IsValid)
        {
            // Only valid toolpaths are drawn, as curves. DrawViewportMeshes draws nothing.
            args.Pipeline.DrawCurve(this.Value.PathGeometry, args.Color);
        }
    }

    public void DrawViewportMeshes(GH_PreviewMeshArgs args) { }
}
