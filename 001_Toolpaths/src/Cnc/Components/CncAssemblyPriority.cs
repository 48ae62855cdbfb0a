/*
 * Verifies the license file next to this assembly against the assembly's declared major version
 * during Grasshopper's priority load. The plugin is allowed to load only if the license service
 * then reports the CNC edition as licensed; any exception also aborts the load.
 */
using Grasshopper;
using Grasshopper.Kernel;
using System;
using Toolpaths.Licensing;

namespace Toolpaths.Cnc.Components
{
    public class CncAssemblyPriority : GH_AssemblyPriority
    {
        public override GH_LoadingInstruction PriorityLoad()
        {
            try
            {
                ToolpathsDebugLog.Write("CNC priority load start.");
                var asm = typeof(CncAssemblyPriority).Assembly;
                var path = LicenseIO.GetLicensePathForAssembly(asm);
                var major = AssemblyVersionHelper.GetDeclaredMajor(asm);
                // Verification records its outcome in the shared `LicenseService` instance; its
                // return value is only logged.
                var ok = LicenseService.Instance.VerifyFromFileAndSet(path, major, out var status);
                Rhino.RhinoApp.WriteLine($"[Toolpaths.CNC] License file: {path}");
                ToolpathsDebugLog.Write($"CNC verify result={ok} status={status}");
                // The load decision rests on the service's state after verification, not on `ok`.
                if (!LicenseService.Instance.IsLicensed(Edition.Cnc))
                {
                    Rhino.RhinoApp.WriteLine($"[Toolpaths.CNC] Not licensed: {status}. Aborting.");
                    ToolpathsDebugLog.Write("CNC not licensed after verification. Aborting load.");
                    return GH_LoadingInstruction.Abort;
                }
                Rhino.RhinoApp.WriteLine("[Toolpaths.CNC] Licensed -> Proceed.");
                ToolpathsDebugLog.Write("CNC licensed, proceeding.");
                return GH_LoadingInstruction.Proceed;
            }
            catch (Exception ex)
            {
                // Any failure during verification aborts loading instead of letting unlicensed
                // components load.
                Rhino.RhinoApp.WriteLine("[Toolpaths.CNC] Startup error: " + ex.Message);
                ToolpathsDebugLog.Write("CNC startup error: " + ex.Message);
                return GH_LoadingInstruction.Abort;
            }
        }
    }
}
