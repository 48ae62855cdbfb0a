// The start: Rhino and Grasshopper load this project's plug-ins; neither can run here, so this
// program does their part and no more. It loads the Rhino plug-in (.rhp) as Rhino does at startup,
// loads each .gha as Grasshopper does (its GH_AssemblyPriority first; Abort skips the file), prints
// what loaded, solves one short definition of root plug-in components and prints its outputs.
using System.Reflection;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.PlugIns;

internal static class Program
{
    /// <summary>
    /// Paths are relative to the solution root chosen in Main and load in this order, so the .rhp
    /// loads before any .gha; a file missing from disk is reported as not built and skipped.
    /// </summary>
    private static readonly string[] PlugInFiles =
    {
        "003_Toolpaths/bin/Debug/net48/ToolpathsLicensing.rhp",
        "002_Toolpaths/bin/Debug/net48/Toolpaths.gha",
        "007_ToolpathsFdm/bin/Debug/net48/Toolpaths.Fdm.gha",
        "001_Toolpaths/bin/Debug/net48/Toolpaths.Cnc.gha",
        "006_Toolpaths/bin/Debug/net48/Toolpaths.Extensions.gha",
    };

    /// <summary>
    /// Holds every document object created from a .gha whose priority loaders did not abort;
    /// SolveDefinition finds its components here by Name.
    /// </summary>
    private static readonly List<IGH_DocumentObject> Registered = new List<IGH_DocumentObject>();

    private static int Main(string[] args)
    {
        string root = args.Length > 0 ? args[0] : FindRoot();
        var plugIns = new List<PlugIn>();
        foreach (string relative in PlugInFiles)
        {
            string path = Path.Combine(root, relative);
            if (!File.Exists(path))
            {
                Console.WriteLine($"[host] not built: {relative}");
                continue;
            }
            Assembly assembly = Assembly.LoadFrom(path);
            // The extension alone picks the loader, so any other file is treated as a Grasshopper
            // assembly. LoadRhinoPlugIn is a lazy iterator, and AddRange enumerating it here is
            // what actually creates and loads its plug-ins and runs its commands.
            if (path.EndsWith(".rhp")) plugIns.AddRange(LoadRhinoPlugIn(assembly));
            else LoadGrasshopperPlugIn(assembly);
        }
        RhinoApp.ProcessUiQueue();

        int status = SolveDefinition();

        // Only plug-ins from .rhp files are shut down, after the solve whatever its result, so the
        // exit code stays the one SolveDefinition returned.
        foreach (var plugIn in plugIns)
        {
            plugIn.ShutdownForHost();
            Console.WriteLine($"[host] {plugIn.Name}: shut down");
        }
        return status;
    }

    private static string FindRoot()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        // Walks up one parent at a time until a folder holds Toolpaths.sln. BaseDirectory ends in
        // a separator, and GetDirectoryName of such a path returns the same folder, so TrimEnd is
        // what makes each step reach the parent; at the filesystem root GetDirectoryName gives
        // null and the search ends in the fallback below.
        while (dir != null && !File.Exists(Path.Combine(dir, "Toolpaths.sln")))
            dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
        return dir ?? Directory.GetCurrentDirectory();
    }

    private static IEnumerable<PlugIn> LoadRhinoPlugIn(Assembly assembly)
    {
        // For each concrete plug-in type, the plug-in is loaded first, then every command type of
        // the same assembly is created and run once, interactively, against the active document.
        foreach (Type type in Creatable(assembly, typeof(PlugIn)))
        {
            var plugIn = (PlugIn)Activator.CreateInstance(type);
            LoadReturnCode code = plugIn.LoadForHost(out string error);
            Console.WriteLine($"[host] Rhino plug-in {plugIn.Name} {plugIn.Id}: {code} {error}");
            foreach (Type commandType in Creatable(assembly, typeof(Command)))
            {
                var command = (Command)Activator.CreateInstance(commandType);
                Console.WriteLine($"[host] command {command.EnglishName}: {command.Run(RhinoDoc.ActiveDoc, RunMode.Interactive)}");
            }
            yield return plugIn;
        }
    }

    private static void LoadGrasshopperPlugIn(Assembly assembly)
    {
        string name = Path.GetFileName(assembly.Location);
        foreach (Type type in Creatable(assembly, typeof(GH_AssemblyPriority)))
        {
            var priority = (GH_AssemblyPriority)Activator.CreateInstance(type);
            // Priority loaders run before any object is created; the first one that returns Abort
            // ends the method, so none of that assembly's objects are registered.
            if (priority.PriorityLoad() == GH_LoadingInstruction.Abort)
            {
                Console.WriteLine($"[host] {name}: priority load aborted, skipped");
                return;
            }
        }
        var objects = Creatable(assembly, typeof(IGH_DocumentObject))
            .Select(t => (IGH_DocumentObject)Activator.CreateInstance(t)).ToList();
        Registered.AddRange(objects);
        Console.WriteLine($"[host] {name}: {objects.Count} objects registered");
        foreach (var o in objects) Console.WriteLine($"[host]   {o.Category}/{o.SubCategory}: {o.Name}");
    }

    /// <summary>
    /// Abstract types and types without a public parameterless constructor are left out, since
    /// Activator.CreateInstance could not build them.
    /// </summary>
    private static IEnumerable<Type> Creatable(Assembly assembly, Type baseType) =>
        assembly.GetExportedTypes().Where(t => baseType.IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null);

    /// <summary>Three lines out of order -> Curve Divider (2 mm) -> Sort Curves.</summary>
    private static int SolveDefinition()
    {
        // Components are matched by display Name and the first match wins; if either is missing,
        // nothing is solved and the status is 1.
        var divider = Registered.OfType<GH_Component>().FirstOrDefault(c => c.Name == "Curve Divider");
        var sorter = Registered.OfType<GH_Component>().FirstOrDefault(c => c.Name == "Sort Curves");
        if (divider == null || sorter == null)
        {
            Console.WriteLine("[host] the root plug-in is not loaded: no definition to solve");
            return 1;
        }
        var path = new GH_Path(0);
        var lines = new[]
        {
            new LineCurve(new Point3d(0, 20, 0), new Point3d(10, 20, 0)),
            new LineCurve(new Point3d(0, 0, 0), new Point3d(10, 0, 0)),
            new LineCurve(new Point3d(10, 10, 0), new Point3d(0, 10, 0)),
        };
        // The three lines become items 0 to 2 of branch {0} on the first input, and the other two
        // inputs get one item each, 2.0 and true, which the printed summary calls L and Sub. The
        // sorter's first input is wired to the divider's first output, so it receives whatever the
        // divider computes.
        for (int i = 0; i < lines.Length; i++) divider.Params.Input[0].AddVolatileData(path, i, lines[i]);
        divider.Params.Input[1].AddVolatileData(path, 0, 2.0);
        divider.Params.Input[2].AddVolatileData(path, 0, true);
        sorter.Params.Input[0].AddSource(divider.Params.Output[0]);

        var document = new GH_Document();
        document.AddObject(divider, false);
        document.AddObject(sorter, false);
        document.SolveUntilIdle();

        Console.WriteLine("[host] definition: 3 lines -> Curve Divider (L=2, Sub=true) -> Sort Curves");
        foreach (var component in new[] { divider, sorter })
        {
            foreach (string message in component.RuntimeMessages(GH_RuntimeMessageLevel.Warning).Concat(component.RuntimeMessages(GH_RuntimeMessageLevel.Error)))
                Console.WriteLine($"[host] {component.Name}: {message}");
            foreach (var output in component.Params.Output)
                foreach (var goo in output.VolatileData.AllData(true))
                    Console.WriteLine($"[host] {component.Name}.{output.Name}: {Describe(goo)}");
        }
        // Status 0 needs the sorter's first output to hold exactly one item per input line, three
        // here; no output or any other count gives 1.
        return sorter.Params.Output[0].VolatileDataCount == lines.Length ? 0 : 1;
    }

    private static string Describe(Grasshopper.Kernel.Types.IGH_Goo goo)
    {
        // Curves readable as a polyline print their point count and end points; anything else
        // falls back to the goo's own text.
        if (goo.CastTo(out Curve curve) && curve.TryGetPolyline(out Polyline polyline))
            return $"polyline of {polyline.Count} points from {Format(polyline[0])} to {Format(polyline[polyline.Count - 1])}";
        return goo.ToString();
    }

    private static string Format(Point3d p) => $"({p.X:0.##}, {p.Y:0.##}, {p.Z:0.##})";
}
