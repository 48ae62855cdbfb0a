/*
 * Resolves the per-user Toolpaths directory once and builds the licence file path and the cloud
 * lease snapshot path under it. The base folder is chosen by OS. On macOS it is
 * Library/Application Support under the documents folder or HOME. Otherwise it is the
 * ApplicationData folder, with ~/.config used when that is empty. The application's base directory
 * is the last resort.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Toolpaths.Licensing;

internal static class LicensePaths
{
    private const string FolderName = "Toolpaths";

    public static string GetLicenseFilePath() =>
        Path.Combine(RootDir, "toolpaths.lic");

    public static string GetSnapshotFilePath() =>
        Path.Combine(RootDir, "toolpaths.cloudlease.bin");

    public static string RootDirectory => RootDir;

    /// <summary>
    /// Static initialisers run in textual order, but this is the only non-const static field, so
    /// the members above can read it safely.
    /// </summary>
    private static readonly string RootDir = InitializeRootDirectory();

    private static string InitializeRootDirectory()
    {
        string? baseDir = null;
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                string? home = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                if (string.IsNullOrEmpty(home))
                    home = Environment.GetEnvironmentVariable("HOME");
                if (!string.IsNullOrEmpty(home))
                    baseDir = Path.Combine(home, "Library", "Application Support");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                baseDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            }
            else
            {
                baseDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                if (string.IsNullOrEmpty(baseDir))
                {
                    // Linux/Unix platforms rely on ~/.config as the default config root.
                    string? home = Environment.GetEnvironmentVariable("HOME");
                    if (!string.IsNullOrEmpty(home))
                        baseDir = Path.Combine(home, ".config");
                }
            }
        }
        catch
        {
        }

        // This is also reached if a platform lookup threw, because the catch leaves baseDir null
        // or at its last assigned value.
        if (string.IsNullOrEmpty(baseDir))
            baseDir = AppContext.BaseDirectory;

        var root = Path.Combine(baseDir!, FolderName);
        try
        {
            // A failure to create the directory is ignored, so the returned path may not exist
            // yet.
            Directory.CreateDirectory(root);
        }
        catch
        {
        }

        return root;
    }
}
