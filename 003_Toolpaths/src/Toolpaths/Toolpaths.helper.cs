/*
 * Runs a license check when Grasshopper loads the assembly. It derives the license file path from
 * the assembly and checks the file against the assembly's declared major version through the
 * LicenseService singleton. The outcome goes to the Rhino command line and to a debug log.
 */
using System;
using Grasshopper;
using Grasshopper.Kernel;
using Rhino;

namespace Toolpaths
{
    public class RootAssemblyPriority : Grasshopper.Kernel.GH_AssemblyPriority
    {
        public override GH_LoadingInstruction PriorityLoad()
        {
            try
            {
                Toolpaths.Licensing.ToolpathsDebugLog.Write("Root priority load start.");
                var asm = typeof(RootAssemblyPriority).Assembly;
                RhinoApp.WriteLine("[toolpaths] Root PriorityLoad. Assembly: " + asm.Location);

                var licenseFile = Toolpaths.Licensing.LicenseIO.GetLicensePathForAssembly(asm);
                var major = Toolpaths.Licensing.AssemblyVersionHelper.GetDeclaredMajor(asm);
                string? failReason;
                // failReason is read only when verification returns false; on success the
                // service's stored info is queried instead.
                var ok = Toolpaths.Licensing.LicenseService.Instance.VerifyFromFileAndSet(licenseFile, major, out failReason);

                RhinoApp.WriteLine("[toolpaths] License file: " + licenseFile);
                if (ok)
                {
                    var info = Toolpaths.Licensing.LicenseService.Instance.GetInfo();
                    RhinoApp.WriteLine($"[toolpaths] License OK. Edition={info.EditionFlags}, Trial={info.IsTrial}, Exp={info.ExpiresUtc:u}");
                    Toolpaths.Licensing.ToolpathsDebugLog.Write($"Root local license OK edition={info.EditionFlags} exp={info.ExpiresUtc:u}");
                }
                else
                {
                    RhinoApp.WriteLine("[toolpaths] No/invalid license: " + failReason);
                    Toolpaths.Licensing.ToolpathsDebugLog.Write("Root local license invalid: " + failReason);
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("[toolpaths] Root startup error: " + ex.Message);
                Toolpaths.Licensing.ToolpathsDebugLog.Write($"Root startup error: {ex.Message}");
            }
            // Proceed is returned on every path, including a failed check or a thrown exception,
            // so loading of the plugin is never blocked here.
            return GH_LoadingInstruction.Proceed;
        }
    }
}
