using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Rhino.Geometry;

namespace Toolpaths.Core.Infill;

/// <summary>
/// Result of FDM infill path generation.
/// </summary>
public sealed class FdmInfillGenerationResult
{
    private static readonly IReadOnlyList<Curve> EmptyCurves = System.Array.Empty<Curve>();
    private static readonly IReadOnlyList<string> EmptyErrors = System.Array.Empty<string>();

    private FdmInfillGenerationResult(
        bool success,
        IReadOnlyList<Curve> paths,
        IReadOnlyList<string> errors,
        string? debugInfo = null)
    {
        Success = success;
        // The null fallbacks guarantee that all collections and DebugInfo are non-null for
        // callers.
        Paths = paths ?? EmptyCurves;
        ClippedLines = EmptyCurves;
        Errors = errors ?? EmptyErrors;
        DebugInfo = debugInfo ?? string.Empty;
    }

    private FdmInfillGenerationResult(
        bool success,
        IReadOnlyList<Curve> paths,
        IReadOnlyList<Curve> clippedLines,
        IReadOnlyList<string> errors,
        string? debugInfo = null)
    {
        Success = success;
        Paths = paths ?? EmptyCurves;
        ClippedLines = clippedLines ?? EmptyCurves;
        Errors = errors ?? EmptyErrors;
        DebugInfo = debugInfo ?? string.Empty;
    }

    /// <summary>
    /// Gets a value indicating whether generation completed successfully.
    /// </summary>
    public bool Success { get; }

    /// <summary>
    /// Gets the generated infill paths.
    /// </summary>
    public IReadOnlyList<Curve> Paths { get; }

    /// <summary>
    /// Gets the FDM corrected infill lines clipped so their interior stays inside the cap region.
    /// </summary>
    public IReadOnlyList<Curve> ClippedLines { get; }

    /// <summary>
    /// Gets the collected error messages.
    /// </summary>
    public IReadOnlyList<string> Errors { get; }

    /// <summary>
    /// Gets additional debug information.
    /// </summary>
    public string DebugInfo { get; }

    /// <summary>
    /// Creates a success result with optional paths.
    /// </summary>
    public static FdmInfillGenerationResult CreateSuccess(IEnumerable<Curve>? paths, string? debugInfo = null)
    {
        if (paths == null)
            return new FdmInfillGenerationResult(true, EmptyCurves, EmptyErrors, debugInfo);

        // An existing List is wrapped without copying, so changes the caller later makes to it
        // show up in Paths.
        if (paths is not List<Curve> list)
            list = paths.ToList();

        return new FdmInfillGenerationResult(true, new ReadOnlyCollection<Curve>(list), EmptyErrors, debugInfo);
    }

    /// <summary>
    /// Creates a success result with optional paths and clipped lines.
    /// </summary>
    public static FdmInfillGenerationResult CreateSuccess(IEnumerable<Curve>? paths, IEnumerable<Curve>? clippedLines, string? debugInfo = null)
    {
        paths ??= EmptyCurves;
        clippedLines ??= EmptyCurves;

        if (paths is not List<Curve> pathsList)
            pathsList = paths.ToList();

        if (clippedLines is not List<Curve> clippedList)
            clippedList = clippedLines.ToList();

        return new FdmInfillGenerationResult(
            true,
            new ReadOnlyCollection<Curve>(pathsList),
            new ReadOnlyCollection<Curve>(clippedList),
            EmptyErrors,
            debugInfo);
    }

    /// <summary>
    /// Creates a failure result with a single error.
    /// </summary>
    public static FdmInfillGenerationResult Failure(string error)
    {
        // A blank message still produces a failed result, but with an empty Errors list.
        if (string.IsNullOrWhiteSpace(error))
            return new FdmInfillGenerationResult(false, EmptyCurves, EmptyErrors);

        return new FdmInfillGenerationResult(
            false,
            EmptyCurves,
            new ReadOnlyCollection<string>(new List<string> { error }));
    }

    /// <summary>
    /// Creates a failure result with multiple errors.
    /// </summary>
    public static FdmInfillGenerationResult Failure(IEnumerable<string> errors)
    {
        if (errors == null)
            return new FdmInfillGenerationResult(false, EmptyCurves, EmptyErrors);

        // Blank entries are dropped; Success stays false even when no message is left.
        var errorList = errors.Where(e => !string.IsNullOrWhiteSpace(e)).ToList();
        if (errorList.Count == 0)
            return new FdmInfillGenerationResult(false, EmptyCurves, EmptyErrors);

        return new FdmInfillGenerationResult(
            false,
            EmptyCurves,
            new ReadOnlyCollection<string>(errorList));
    }
}
