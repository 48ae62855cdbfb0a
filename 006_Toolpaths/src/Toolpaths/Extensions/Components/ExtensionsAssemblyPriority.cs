/*
 * Runs before this Grasshopper assembly's components load and decides whether the load continues.
 * It finds the license file for the assembly and verifies it against the assembly's declared major
 * version through the shared LicenseService instance, then checks whether the Private feature is
 * enabled. Any exception, or a disabled Private feature, returns Abort; otherwise the load
 * proceeds.
 */
using Grasshopper.Kernel;
using Rhino;
using System;
using System.Reflection;
using Toolpaths.Licensing;

namespace Toolpaths.Extensions.Components
{
    public class ExtensionsAssemblyPriority : GH_AssemblyPriority
    {
        public override GH_LoadingInstruction PriorityLoad()
        {
            try
            {
                var asm = typeof(ExtensionsAssemblyPriority).Assembly;
                ToolpathsDebugLog.Write("Extensions priority load start.");
                var licPath = LicenseIO.GetLicensePathForAssembly(asm);
                // Passed to verification as the expected major version.
                int expectedMajor = AssemblyVersionHelper.GetDeclaredMajor(asm);
                var ok = LicenseService.Instance.VerifyFromFileAndSet(licPath, expectedMajor, out var status);
                ToolpathsDebugLog.Write($"Extensions verify result={ok} status={status}");

                // The gate is the feature flag, not ok, so the load proceeds whenever Private is
                // enabled, even if this verify call returned false.
                if (!LicenseService.Instance.IsFeatureEnabled(FeatureFlags.Private))
                {
                    RhinoApp.WriteLine("[Toolpaths.Extensions] Private feature not licensed: " + status + ". Aborting.");
                    ToolpathsDebugLog.Write("Extensions private feature not licensed after verification. Aborting load.");
                    return GH_LoadingInstruction.Abort;
                }

                ToolpathsDebugLog.Write("Extensions private feature licensed, proceeding.");
                return GH_LoadingInstruction.Proceed;
            }
            catch (Exception ex)
            {
                // Any failure while locating or verifying the license aborts the load instead of
                // letting the exception escape.
                RhinoApp.WriteLine("[Toolpaths.Extensions] Startup error: " + ex.Message);
                ToolpathsDebugLog.Write("Extensions startup error: " + ex.Message);
                return GH_LoadingInstruction.Abort;
            }
        }
    }
}
