/*
 * Runs the built host executable under Mono as a child process and checks its exit code and the
 * lines it prints. The child gets HOME and XDG_CONFIG_HOME inside a fresh temporary folder. Those
 * lines cover the licence refusal, the plug-ins it registers or skips, and the geometry it solves.
 * The test then expects the log file to exist in that temporary config folder.
 */
using System.Diagnostics;
using Xunit;

namespace Toolpaths.Tests;

/// <summary>The start: host/ run as the README says, with its config folder in a temp HOME.</summary>
public class HostTests
{
    [Fact]
    public void Host_loads_the_plug_ins_keeps_the_licence_checks_and_solves_the_definition()
    {
        string root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Toolpaths.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        var start = new ProcessStartInfo("mono", Path.Combine(root, "host/bin/Debug/net48/Host.exe"))
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        string home = TestEnvironment.TempDir();
        start.EnvironmentVariables["HOME"] = home;
        // Both variables point into the temp folder, so the host's config and log land there
        // rather than in the real home of whoever runs the tests.
        start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");

        using var process = Process.Start(start)!;
        // All output is read before waiting on exit, so the child can't stall on a full stdout
        // pipe while the test waits for it to finish.
        string output = process.StandardOutput.ReadToEnd();
        Assert.True(process.WaitForExit(120000));

        Assert.Equal(0, process.ExitCode);
        Assert.Contains("[toolpaths] No/invalid license: No license key found.", output);
        Assert.Contains("[host] Toolpaths.gha: 14 objects registered", output);
        Assert.Contains("[host] Toolpaths.Cnc.gha: priority load aborted, skipped", output);
        Assert.Contains("[host] Toolpaths.Fdm.gha: priority load aborted, skipped", output);
        Assert.Contains("[host] Toolpaths.Extensions.gha: priority load aborted, skipped", output);
        Assert.Contains("[host] Sort Curves.Geo: polyline of 6 points from (0, 0, 0) to (10, 0, 0)", output);
        // The log file's presence shows the host resolved its config folder from the redirected
        // variables.
        Assert.True(File.Exists(Path.Combine(home, ".config", "Toolpaths", "toolpaths.log")));
    }
}
