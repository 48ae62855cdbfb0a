/*
 * Runs when Grasshopper loads the plugin. The static constructor hooks an assembly-resolve
 * handler. PriorityLoad then checks the license file found for the root assembly against that
 * assembly's declared major version, and writes a summary or the error to the Rhino command line
 * and the debug log. Loading always proceeds, whether the check passes, fails or throws. The
 * resolver serves only names starting with "Toolpaths": it returns an already loaded assembly with
 * the same simple name, or else loads a matching .gha and then a .dll from the root assembly's
 * folder.
 */
using System;
using System.IO;
using System.Reflection;
using Grasshopper.Kernel;
using Rhino;
using Toolpaths.Licensing;

namespace Toolpaths
{
    public class RootAssemblyPriority : GH_AssemblyPriority
    {
        /// <summary>
        /// A static constructor runs before the first instance is created, so the resolver is
        /// hooked before PriorityLoad can trigger loading of other Toolpaths assemblies.
        /// </summary>
        static RootAssemblyPriority()
        {
            AppDomain.CurrentDomain.AssemblyResolve += ResolveToolpathsAssemblies;
        }

        public override GH_LoadingInstruction PriorityLoad()
        {
            try
            {
                ToolpathsDebugLog.Write("Root priority load start.");

                Assembly rootAssembly = typeof(RootAssemblyPriority).Assembly;
                string licensePath = LicenseIO.GetLicensePathForAssembly(rootAssembly);
                int declaredMajor = AssemblyVersionHelper.GetDeclaredMajor(rootAssembly);

                // On failure, err carries the reason that is printed below. On success, the
                // snapshot and info are read from the same service instance.
                bool ok = LicenseService.Instance.VerifyFromFileAndSet(licensePath, declaredMajor, out string err);
                if (ok)
                {
                    LicenseSnapshot snapshot = LicenseService.Instance.GetSnapshot();
                    LicenseInfo info = LicenseService.Instance.GetInfo();

                    string summary = StartupLicenseSummaryFormatter.Format(snapshot, info);
                    RhinoApp.WriteLine("[toolpaths] " + summary);
                    ToolpathsDebugLog.Write($"Root local license OK edition={info.EditionFlags} exp={info.ExpiresUtc:u}");
                }
                else
                {
                    RhinoApp.WriteLine("[toolpaths] No/invalid license: " + err);
                    ToolpathsDebugLog.Write("Root local license invalid: " + err);
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("[toolpaths] Root startup error: " + ex.Message);
                ToolpathsDebugLog.Write("Root startup error: " + ex.Message);
            }

            // Proceed is returned on every path, including a failed license check.
            return GH_LoadingInstruction.Proceed;
        }

        private static Assembly ResolveToolpathsAssemblies(object sender, ResolveEventArgs args)
        {
            // Returning null for other names leaves them to other handlers or the default failure.
            if (args.Name == null || !args.Name.StartsWith("Toolpaths"))
                return null;

            try
            {
                var requestedName = new AssemblyName(args.Name);
                var requestedSimpleName = requestedName.Name;

                foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var loadedName = loaded.GetName();
                    if (string.Equals(loadedName.Name, requestedSimpleName, StringComparison.OrdinalIgnoreCase))
                    {
                        return loaded;
                    }
                }

                Assembly rootAssembly = typeof(RootAssemblyPriority).Assembly;
                string rootDir = string.Empty;
                // Location is empty for assemblies loaded from bytes, so the application base
                // directory is used as a fallback.
                if (!string.IsNullOrEmpty(rootAssembly.Location))
                {
                    rootDir = Path.GetDirectoryName(rootAssembly.Location);
                }

                if (string.IsNullOrEmpty(rootDir))
                {
                    rootDir = AppContext.BaseDirectory;
                }

                if (string.IsNullOrEmpty(rootDir))
                    return null;

                // The .gha candidate is tried before the .dll of the same name.
                var ghaCandidate = Path.Combine(rootDir, requestedSimpleName + ".gha");
                if (File.Exists(ghaCandidate))
                {
                    return Assembly.LoadFrom(ghaCandidate);
                }

                var dllCandidate = Path.Combine(rootDir, requestedSimpleName + ".dll");
                if (File.Exists(dllCandidate))
                {
                    return Assembly.LoadFrom(dllCandidate);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and null is returned, so the runtime reports the load failure
                // itself.
                ToolpathsDebugLog.Write("Assembly resolve crash for " + args.Name + ": " + ex.Message);
            }

            return null;
        }
    }
}
