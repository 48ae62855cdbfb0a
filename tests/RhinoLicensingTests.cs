/*
 * Loads the Rhino licensing plug-in as the host would, with each saved activation mode. It then
 * drives the plug-in's named callbacks, its mode command and its shutdown, and checks what reaches
 * the command line and the broadcast callback. The plug-in sends broadcasts carrying a reason and
 * answers the request callback while loaded. Each test registers the broadcast callback before
 * loading and removes it in finally, so no handler leaks into the next test. Console output is
 * captured around each call. Queued UI work runs inside that capture so its messages are caught
 * too.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Runtime;
using Toolpaths.Licensing;
using ToolpathsLicensing;
using Xunit;

namespace Toolpaths.Tests;

/// <summary>The Rhino licensing plug-in (003) loaded, asked, run and shut down as Rhino would, through the stand-in.</summary>
[Collection("Licence")]
public class RhinoLicensingTests
{
    /// <summary>
    /// Names of the two named callbacks: the plug-in broadcasts on the first and answers the
    /// second.
    /// </summary>
    private const string Broadcast = "toolpaths.cloudlicense.broadcast", Request = "toolpaths.cloudlicense.request";
    /// <summary>
    /// The licence file as the plug-in itself resolves it, from its own assembly.
    /// </summary>
    private static string LicencePath => LicenseIO.GetLicensePathForAssembly(typeof(ToolpathsLicensingPlugin).Assembly);

    /// <summary>Runs the action with Rhino's command line (the console) captured, then runs the queued UI work.</summary>
    private static string CommandLine(Action action)
    {
        // Console.Out is shared by the whole process; the old writer is restored in finally even
        // when the action throws.
        var old = Console.Out;
        var log = new StringWriter();
        Console.SetOut(TextWriter.Synchronized(log));
        // Draining the UI queue inside the capture puts messages from queued work into the
        // returned log.
        try { action(); RhinoApp.ProcessUiQueue(); }
        finally { Console.SetOut(old); }
        return log.ToString();
    }

    private static void SaveMode(LicenseActivationMode mode, string? key)
    {
        // Unknown is stored by clearing the preference, since TrySave refuses Unknown; a null key
        // deletes the licence file instead of writing one.
        Assert.True(mode == LicenseActivationMode.Unknown ? LicenseActivationPreferenceStore.TryClear(out _) : LicenseActivationPreferenceStore.TrySave(mode, out _));
        Directory.CreateDirectory(Path.GetDirectoryName(LicencePath)!);
        if (key == null) File.Delete(LicencePath); else File.WriteAllText(LicencePath, key);
    }

    [Theory]
    [InlineData(LicenseActivationMode.Unknown, null, "Licensing dialog error (startup)")]
    [InlineData(LicenseActivationMode.LocalKey, "not-a-key", "Local license not found (startup).")]
    [InlineData(LicenseActivationMode.CloudZoo, null, "Failed to dispatch Cloud Zoo lease request")]
    [InlineData(LicenseActivationMode.Disabled, null, "Licensing disabled for this session")]
    public void OnLoad_applies_the_saved_mode_and_licenses_nothing(LicenseActivationMode mode, string? key, string expected)
    {
        SaveMode(mode, key);
        var reasons = new List<string>();
        HostUtils.RegisterNamedCallback(Broadcast, (_, e) => { if (e.TryGetString("reason", out var r)) reasons.Add(r); });
        var plugIn = new ToolpathsLicensingPlugin();
        Rhino.PlugIns.LoadReturnCode code = default;
        try
        {
            string log = CommandLine(() => code = plugIn.LoadForHost(out _));

            Assert.Equal(Rhino.PlugIns.LoadReturnCode.Success, code);
            Assert.Contains(expected, log);
            // The first broadcast after load carries the reason host-onload.
            Assert.Equal("host-onload", reasons[0]);
            // None of the four modes leaves any feature active after load.
            Assert.Equal(FeatureFlags.None, LicenseService.Instance.GetSnapshot().ActiveFeatures);
            // The Cloud Zoo preference is saved only when a lease arrives; the stand-in never sends one.
            Assert.Equal(mode, LicenseActivationPreferenceStore.GetSavedMode());
            // Cloud Zoo mode names the product in its lease request and then reports the failed
            // request.
            if (mode == LicenseActivationMode.CloudZoo)
            {
                Assert.Contains("for product 7114239b-360f-416a-a531-29881b1b93f2", log);
                Assert.Contains("Licensing dialog error (cloud-request-failed)", log);
            }
        }
        finally
        {
            plugIn.ShutdownForHost();
            HostUtils.RemoveNamedCallback(Broadcast);
        }
    }

    [Fact]
    public void Sync_request_command_and_shutdown()
    {
        SaveMode(LicenseActivationMode.Disabled, null);
        var reasons = new List<string>();
        HostUtils.RegisterNamedCallback(Broadcast, (_, e) => { if (e.TryGetString("reason", out var r)) reasons.Add(r); });
        var plugIn = new ToolpathsLicensingPlugin();
        try
        {
            CommandLine(() => plugIn.LoadForHost(out _));
            // While loaded, the request callback is answered and makes the plug-in broadcast with
            // reason sync-request.
            using (var args = new NamedParametersEventArgs()) Assert.True(HostUtils.ExecuteNamedCallback(Request, args));
            Assert.Equal("sync-request", reasons.Last());

            // The command opens the Eto dialog; with no Eto platform it fails, is logged and counts as cancelled.
            Result result = default;
            string log = CommandLine(() => result = new ToolpathsLicenseModeCommand().Run(RhinoDoc.ActiveDoc, RunMode.Interactive));
            Assert.Equal(Result.Cancel, result);
            Assert.Contains("Licensing dialog error (command)", log);

            // A lease applied just before shutdown must be cleared by shutdown, leaving no cloud
            // features.
            LicenseService.Instance.ApplyCloudLease(FeatureFlags.Fdm, DateTime.UtcNow.AddDays(1));
            log = CommandLine(plugIn.ShutdownForHost);
            Assert.Contains("Cloud lease cleared on shutdown.", log);
            Assert.Equal(FeatureFlags.None, LicenseService.Instance.GetSnapshot().CloudFeatures);
            // After shutdown the request callback is no longer registered, so executing it returns
            // false.
            using (var args = new NamedParametersEventArgs()) Assert.False(HostUtils.ExecuteNamedCallback(Request, args));
        }
        finally
        {
            // Clearing again in finally keeps a failed assertion from leaving a cloud lease for
            // the next licence test.
            LicenseService.Instance.ClearCloudLease();
            HostUtils.RemoveNamedCallback(Broadcast);
        }
    }
}
