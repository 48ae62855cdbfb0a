using System.Runtime.CompilerServices;

namespace Toolpaths.Tests;

/// <summary>Points the per-user config folder at a temp folder before any test touches it.</summary>
internal static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "toolpaths-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, ".config"));
        // Grasshopper and Rhino load plug-ins from their .gha and .rhp files; the runtime's probing looks for .dll only.
        AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
        {
            string name = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, new System.Reflection.AssemblyName(e.Name).Name);
            string file = new[] { name + ".gha", name + ".rhp" }.FirstOrDefault(File.Exists);
            return file == null ? null : System.Reflection.Assembly.LoadFrom(file);
        };
    }

    public static string TempDir()
    {
        string dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
