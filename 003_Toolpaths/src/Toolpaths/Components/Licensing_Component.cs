/*
 * Saves, clears or re-checks a license file tied to the plugin assembly, then reports the
 * resulting status. SolveInstance performs one action per solve: Clear wins over Save, and with
 * neither set it just re-verifies from the file. Afterwards it reads the snapshot and info from
 * the LicenseService singleton and outputs a status message, the expiry and the file path.
 * DetermineSource and DescribeFeatures turn the snapshot's feature flags into the text used in
 * that message.
 */
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Toolpaths.Licensing;

namespace Toolpaths.Components
{
    /// <summary>
    /// Grasshopper component for activating and inspecting Toolpaths license.
    /// </summary>
    public class Licensing_Component : GH_Component
    {
        /// <summary>
        /// Static constructor for diagnostics.
        /// </summary>
        static Licensing_Component()
        {
            // Any exception from logging is swallowed, because an exception escaping a static
            // constructor would make the type fail to initialize.
            try { Rhino.RhinoApp.WriteLine("[toolpaths] Licensing_Component type loaded."); } catch { }
        }

        /// <summary>
        /// Creates a new Licensing_Component instance.
        /// </summary>
        public Licensing_Component()
            : base("Toolpaths License", "License", "Activate and check Toolpaths license.", "Toolpaths", "Utils")
        { }

        /// <summary>
        /// Registers parameters for the licensing component.
        /// </summary>
        /// <param name="p">Input parameter manager.</param>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // Save and Clear act on every solve while true, so leaving one set repeats the file
            // operation each time the component recomputes.
            p.AddBooleanParameter("Save", "Save", "When true, save the key to .lic and activate.", GH_ParamAccess.item, false);
            p.AddBooleanParameter("Clear", "Clear", "When true, delete .lic and clear activation.", GH_ParamAccess.item, false);
            p.AddTextParameter("Key", "Key", "License key: PREFIX.<payload_b64url>.<sig_b64url>. Multiple keys can be added; each line will be appended to toolpaths.lic.", GH_ParamAccess.item, "");
        }

        /// <summary>
        /// Registers output parameters for the licensing component.
        /// </summary>
        /// <param name="p">Output parameter manager.</param>
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddTextParameter("Status", "Status", "Status message including source and unlocked features.", GH_ParamAccess.item);
            p.AddTextParameter("Expires (UTC)", "Expires", "License expiry.", GH_ParamAccess.item);
            p.AddTextParameter("Path", "Path", "Full path to the .lic file used.", GH_ParamAccess.item);
        }

        /// <summary>
        /// Solves the component instance, managing license activation and status output.
        /// </summary>
        /// <param name="da">Grasshopper data access object.</param>
        protected override void SolveInstance(IGH_DataAccess da)
        {
            bool save = false;
            bool clear = false;
            string key = string.Empty;
            da.GetData(0, ref save);
            da.GetData(1, ref clear);
            da.GetData(2, ref key);

            string message = string.Empty;
            var asm = typeof(Licensing_Component).Assembly;
            // The path is derived from this assembly and used by every branch as well as the Path
            // output.
            string path = LicenseIO.GetLicensePathForAssembly(asm);

            // Checked before Save, so setting both inputs only clears.
            if (clear)
            {
                string err = null;
                if (LicenseIO.TryClear(path, ref err))
                {
                    // The in-memory license is cleared only after the file removal reports
                    // success; on failure the current state is left as it was.
                    LicenseService.Instance.Clear();
                    message = "License cleared. Restart may be required.";
                    Rhino.RhinoApp.WriteLine($"[toolpaths] {message}");
                }
                else
                {
                    message = $"Failed to clear: {err}";
                    Rhino.RhinoApp.WriteLine($"[toolpaths] {message}");
                }
            }
            else if (save)
            {
                // Blank or whitespace-only keys are rejected before any file is touched.
                if (string.IsNullOrWhiteSpace(key))
                {
                    message = "No key provided.";
                    Rhino.RhinoApp.WriteLine($"[toolpaths] {message}");
                }
                else
                {
                    string err = null;
                    if (LicenseIO.TrySaveKey(path, key, ref err))
                    {
                        // The assembly's declared major version is passed to verification along
                        // with the saved file path.
                        var major = AssemblyVersionHelper.GetDeclaredMajor(asm);
                        if (LicenseService.Instance.VerifyFromFileAndSet(path, major, out var statusMessage))
                        {
                            message = $"{statusMessage} Restart Grasshopper if components are not visible.";
                            Rhino.RhinoApp.WriteLine($"[toolpaths] {message}");
                        }
                        else
                        {
                            message = statusMessage;
                            Rhino.RhinoApp.WriteLine($"[toolpaths] {message}");
                        }
                    }
                    else
                    {
                        message = $"Failed to save: {err}";
                        Rhino.RhinoApp.WriteLine($"[toolpaths] {message}");
                    }
                }
            }
            else
            {
                // Passive path: verification runs without setting a message, so the status text is
                // built entirely from the snapshot below.
                var major = AssemblyVersionHelper.GetDeclaredMajor(asm);
                LicenseService.Instance.VerifyFromFileAndSet(path, major, out _);
            }

            var snapshot = LicenseService.Instance.GetSnapshot();
            var info = LicenseService.Instance.GetInfo();
            // A null snapshot is treated as having no features.
            var activeFeatures = snapshot?.ActiveFeatures ?? FeatureFlags.None;
            var source = DetermineSource(snapshot);

            // Without an action message, the status comes from the active features alone.
            // Otherwise the current license is appended, e.g. after a save with FDM and CNC
            // active: "... Current local license: FDM, CNC."
            if (string.IsNullOrEmpty(message))
            {
                message = activeFeatures == FeatureFlags.None
                    ? "Not licensed."
                    : $"{source} license active: {DescribeFeatures(activeFeatures)}.";
            }
            else if (activeFeatures != FeatureFlags.None)
            {
                message += $" Current {source} license: {DescribeFeatures(activeFeatures)}.";
            }

            da.SetData(0, message);
            // DateTime.MinValue marks no known expiry and becomes an empty string; otherwise the
            // "u" format gives the universal sortable pattern ending in Z.
            da.SetData(1, info.ExpiresUtc == DateTime.MinValue ? string.Empty : info.ExpiresUtc.ToString("u"));
            da.SetData(2, path);
        }

        /// <summary>
        /// Gets the unique identifier for this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("b81aa1a6-6c9d-4c38-bd3f-5a9c55a5d1a1");

        /// <summary>
        /// Gets the Grasshopper exposure for this component.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        
        protected override System.Drawing.Bitmap Icon => null;

        /// <summary>
        /// Any cloud feature makes the source "cloud" regardless of the active set. A null snapshot
        /// reports "local", and a snapshot with no cloud and no active features reports
        /// "unlicensed".
        /// </summary>
        private static string DetermineSource(LicenseSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return "local";
            }

            if (snapshot.CloudFeatures != FeatureFlags.None)
            {
                return "cloud";
            }

            return snapshot.ActiveFeatures == FeatureFlags.None
                ? "unlicensed"
                : "local";
        }

        /// <summary>
        /// Names are listed in the fixed order FDM, CNC, Private, Extra2. Flags set only outside
        /// these four bits produce an empty string rather than "No features".
        /// </summary>
        private static string DescribeFeatures(FeatureFlags flags)
        {
            if (flags == FeatureFlags.None)
            {
                return "No features";
            }

            var names = new List<string>();
            if ((flags & FeatureFlags.FDM) != 0) names.Add("FDM");
            if ((flags & FeatureFlags.CNC) != 0) names.Add("CNC");
            if ((flags & FeatureFlags.Private) != 0) names.Add("Private");
            if ((flags & FeatureFlags.Extra2) != 0) names.Add("Extra2");

            return string.Join(", ", names);
        }
    }
}
