/*
 * Saves, clears or checks the license file located for this assembly and reports the outcome.
 * Clear takes priority over Save; with neither set, the file is only re-verified against the
 * assembly's declared major version. Afterwards the shared LicenseService instance is queried for
 * its snapshot and info to build the status text, the expiry and the file path outputs.
 */
using System;
using System.Drawing;
using System.Reflection;
using Grasshopper.Kernel;
using Rhino; // for RhinoApp log
using Toolpaths.Licensing;
using Toolpaths.Properties;

namespace Toolpaths.Components
{
    public class Licensing_Component : GH_Component
    {
        public Licensing_Component()
          : base("Toolpaths License",
                 "License",
                 "Activate and check Toolpaths license.",
                 "Toolpaths",
                 "Utils")
        { }

        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddBooleanParameter("Save", "Save", "When true, save the key to .lic and activate.", GH_ParamAccess.item, false);
            p.AddBooleanParameter("Clear", "Clear", "When true, delete .lic and clear activation.", GH_ParamAccess.item, false);
            p.AddTextParameter("Key", "Key", "License key: PREFIX.<payload_b64url>.<sig_b64url>. Multiple keys can be added; each line will be appended to toolpaths.lic.", GH_ParamAccess.item, "");
        }

        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddTextParameter("Status", "Status", "Status message including source and unlocked features.", GH_ParamAccess.item);
            p.AddTextParameter("Expires (UTC)", "Expires", "License expiry.", GH_ParamAccess.item);
            p.AddTextParameter("Path", "Path", "Full path to the .lic file used.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess da)
        {
            // These defaults make unwired inputs fall through to the status-only branch.
            bool doSave = false; bool doClear = false; string key = string.Empty;
            da.GetData(0, ref doSave);
            da.GetData(1, ref doClear);
            da.GetData(2, ref key);

            string msg = string.Empty;
            var asm = typeof(Licensing_Component).Assembly;
            var licPath = LicenseIO.GetLicensePathForAssembly(asm);
            string err = null;

            // When both toggles are true, Clear wins and Save is ignored for this solution.
            if (doClear)
            {
                // The in-memory service state is cleared only after TryClear succeeds.
                if (LicenseIO.TryClear(licPath, out err))
                {
                    LicenseService.Instance.Clear();
                    msg = "License cleared. Restart may be required.";
                    RhinoApp.WriteLine("[toolpaths] " + msg);
                }
                else
                {
                    msg = "Failed to clear: " + err;
                    RhinoApp.WriteLine("[toolpaths] " + msg);
                }
            }
            else if (doSave)
            {
                // A blank or whitespace key is rejected before the file is touched.
                if (string.IsNullOrWhiteSpace(key))
                {
                    msg = "No key provided.";
                    RhinoApp.WriteLine("[toolpaths] " + msg);
                }
                else if (LicenseIO.TrySaveKey(licPath, key, out err))
                {
                    // Activate from file with version masking
                    int declaredMajor = AssemblyVersionHelper.GetDeclaredMajor(asm);
                    // err2 becomes the message in both outcomes; on success the restart hint is
                    // appended.
                    if (LicenseService.Instance.VerifyFromFileAndSet(licPath, declaredMajor, out var err2))
                    {
                        msg = err2 + " Restart Grasshopper if components are not visible.";
                        RhinoApp.WriteLine("[toolpaths] " + msg);
                    }
                    else
                    {
                        msg = err2;
                        RhinoApp.WriteLine("[toolpaths] " + msg);
                    }
                }
                else
                {
                    msg = "Failed to save: " + err;
                    RhinoApp.WriteLine("[toolpaths] " + msg);
                }
            }
            else
            {
                // Status only: verify and activate with version masking
                int declaredMajor = AssemblyVersionHelper.GetDeclaredMajor(asm);
                // This branch leaves msg empty, so the summary below supplies the status; diag is
                // not used.
                LicenseService.Instance.VerifyFromFileAndSet(licPath, declaredMajor, out var diag);
            }

            var snap = LicenseService.Instance.GetSnapshot();
            var info = LicenseService.Instance.GetInfo();
            var flags = snap?.ActiveFeatures ?? FeatureFlags.None;
            string src = DetermineSource(snap);
            // With no earlier message the text is "Not licensed." or e.g. "local license active:
            // FDM."; otherwise the current license is appended only when features are active.
            if (string.IsNullOrEmpty(msg))
            {
                msg = flags == FeatureFlags.None
                    ? "Not licensed."
                    : $"{src} license active: {DescribeFeatures(flags)}.";
            }
            else if (flags != FeatureFlags.None)
            {
                msg += $" Current {src} license: {DescribeFeatures(flags)}.";
            }

            da.SetData(0, msg);
            // DateTime.MinValue is reported as an empty string; any other expiry uses the "u"
            // universal sortable format.
            da.SetData(1, info.ExpiresUtc == DateTime.MinValue ? "" : info.ExpiresUtc.ToString("u"));
            da.SetData(2, licPath);
        }

        public override Guid ComponentGuid => new Guid("b81aa1a6-6c9d-4c38-bd3f-5a9c55a5d1a1");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override Bitmap Icon => Resources.Core_Licensing_icon;

        /// <summary>
        /// A null snapshot reports "local"; any cloud features give "cloud", otherwise any active
        /// features give "local", else "unlicensed".
        /// </summary>
        private static string DetermineSource(LicenseSnapshot snapshot)
        {
            if (snapshot == null) return "local";
            if (snapshot.CloudFeatures != FeatureFlags.None) return "cloud";
            if (snapshot.ActiveFeatures != FeatureFlags.None) return "local";
            return "unlicensed";
        }

        /// <summary>
        /// Names are listed in a fixed order, so Fdm | Cnc gives "FDM, CNC"; flags outside these
        /// four add nothing, which can leave an empty string.
        /// </summary>
        private static string DescribeFeatures(FeatureFlags flags)
        {
            if (flags == FeatureFlags.None) return "No features";
            System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
            if ((flags & FeatureFlags.Fdm) != 0) parts.Add("FDM");
            if ((flags & FeatureFlags.Cnc) != 0) parts.Add("CNC");
            if ((flags & FeatureFlags.Private) != 0) parts.Add("Private");
            if ((flags & FeatureFlags.Extra2) != 0) parts.Add("Extra2");
            return string.Join(", ", parts);
        }
    }
}
