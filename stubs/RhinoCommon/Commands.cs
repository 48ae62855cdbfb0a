// Stand-in for Rhino's RhinoCommon (not the product): commands and plug-ins. Rhino's licensing
// (Cloud Zoo: GetLicense, leases) is a sign-in/licence service: this stand-in always refuses.
using System;

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3, UnknownCommand = 4, CancelModalDialog = 5, ExitRhino = 0x0FFFFFFF }
    public enum RunMode { Interactive = 0, Scripted = 1 }

    public abstract class Command
    {
        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
        /// <summary>Stand-in host: runs the command as Rhino would when its name is typed.</summary>
        public Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success = 1, ErrorShowDialog = 0, ErrorNoDialog = -1 }
    public enum PlugInLoadTime { Disabled = 0, AtStartup = 1, WhenNeeded = 2, WhenNeededIgnoreDockingBars = 6, WhenNeededOrOptionsDialog = 10, WhenNeededOrTabbedDockBar = 18 }
    [Flags] public enum LicenseCapabilities { NoCapabilities = 0, CanBePurchased = 1, CanBeSpecified = 2, CanBeEvaluated = 4, EvaluationIsExpired = 8, SupportsRhinoAccounts = 16, SupportsStandalone = 32, SupportsZooPerUser = 64, SupportsZooPerCore = 128, SupportsLicenseDiscovery = 256 }
    public enum ValidateResult { Success = 0, ErrorShowMessage = 1, ErrorHideMessage = 2, SuccessLicenseIsTemporary = 3 }

    public class LicenseData
    {
    }

    public class LicenseLease
    {
        public string ProductId { get; set; }
        public string ProductEdition { get; set; }
        public DateTime Expiration { get; set; }
    }

    public class LicenseLeaseChangedEventArgs : EventArgs
    {
        public LicenseLease Lease { get; }
    }

    public delegate ValidateResult ValidateProductKeyDelegate(string productKey, out LicenseData licenseData);
    public delegate void OnLeaseChangedDelegate(LicenseLeaseChangedEventArgs args, out System.Drawing.Icon icon);

    public abstract class PlugIn
    {
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;
        /// <summary>Rhino reads a plug-in's id from its assembly's Guid attribute.</summary>
        public Guid Id => GetType().Assembly.GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), false) is [System.Runtime.InteropServices.GuidAttribute g, ..] ? new Guid(g.Value) : Guid.Empty;
        public string Name => GetType().Assembly.GetName().Name;
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }
        /// <summary>Rhino's licence service is not here: the request is refused and no lease ever arrives.</summary>
        protected bool GetLicense(LicenseCapabilities capabilities, string textMask, ValidateProductKeyDelegate validateProductKeyDelegate, OnLeaseChangedDelegate leaseChangedDelegate) => false;
        /// <summary>Stand-in host: loads the plug-in as Rhino does at startup.</summary>
        public LoadReturnCode LoadForHost(out string errorMessage) { errorMessage = string.Empty; return OnLoad(ref errorMessage); }
        /// <summary>Stand-in host: shuts the plug-in down as Rhino does on exit.</summary>
        public void ShutdownForHost() => OnShutdown();
    }
}

namespace Rhino.UI
{
    /// <summary>There is no Rhino window here: no main window.</summary>
    public static class RhinoEtoApp
    {
        public static Eto.Forms.Window MainWindow => null;
    }
}
