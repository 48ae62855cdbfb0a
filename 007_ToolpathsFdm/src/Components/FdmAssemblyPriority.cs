/*
 * Decides whether Grasshopper should keep loading this FDM assembly by checking a license file.
 * The file path is found from the assembly, and the assembly's declared major version goes to the
 * verification. The result is echoed to the Rhino command line and the debug log. Loading proceeds
 * only when the license service reports the Fdm edition as licensed.
 */
using System;
using Grasshopper.Kernel;
using Rhino;
using Toolpaths.Fdm;
using Toolpaths.Licensing;

namespace Toolpaths.Fdm.Components
{
    public class FdmAssemblyPriority : GH_AssemblyPriority
    {
        public override GH_LoadingInstruction PriorityLoad()
        {
            try
            {
                ToolpathsDebugLog.Write("FDM priority load start.");
                var asm = typeof(FdmAssemblyPriority).Assembly;
                string licPath = LicenseIO.GetLicensePathForAssembly(asm);
                int major = AssemblyVersionHelper.GetDeclaredMajor(asm);

                // The boolean result is only logged. The load decision below comes from IsLicensed
                // on the shared service instance.
                bool ok = LicenseService.Instance.VerifyFromFileAndSet(licPath, major, out var status);
                RhinoApp.WriteLine("[Toolpaths.FDM] License file: " + licPath);
                ToolpathsDebugLog.Write($"FDM verify result={ok} status={status}");

                if (!LicenseService.Instance.IsLicensed(Edition.Fdm))
                {
                    RhinoApp.WriteLine("[Toolpaths.FDM] Not licensed: " + status + ". Aborting.");
                    ToolpathsDebugLog.Write("FDM not licensed after verification. Aborting load.");
                    return GH_LoadingInstruction.Abort;
                }

                RhinoApp.WriteLine("[Toolpaths.FDM] Licensed -> Proceed.");
                ToolpathsDebugLog.Write("FDM licensed, proceeding.");
                return GH_LoadingInstruction.Proceed;
            }
            catch (Exception ex)
            {
                // Any exception during path lookup or verification also aborts, so the only way to
                // Proceed is the licensed branch above.
                RhinoApp.WriteLine("[Toolpaths.FDM] Startup error: " + ex.Message);
                ToolpathsDebugLog.Write("FDM startup error: " + ex.Message);
                return GH_LoadingInstruction.Abort;
            }
        }
    }
}
