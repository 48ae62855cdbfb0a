/*
 * Finds the major version an assembly declares. It tries the informational version attribute first
 * and then the assembly name's version, and it returns 0 when neither yields a number. Prerelease
 * text after the first hyphen is cut off before parsing. A string that Version cannot parse falls
 * back to its leading digits.
 */
namespace Toolpaths.Licensing;

using System;
using System.Globalization;
using System.Reflection;

public static class AssemblyVersionHelper
{
    public static int GetDeclaredMajor(Assembly assembly)
    {
        // A null assembly and any failure to read a version both end in 0, so callers cannot tell
        // "no version" apart from a declared major of 0.
        if (assembly == null)
            return 0;

        if (TryGetMajorFromInformationalVersion(assembly, out var majorFromInfo))
            return majorFromInfo;

        // This is reached only when the informational version is missing or yields no integer, for
        // example "v2.0".
        try
        {
            var name = assembly.GetName();
            var version = name?.Version;
            if (version != null)
                return version.Major;
        }
        catch
        {
        }

        return 0;
    }

    private static bool TryGetMajorFromInformationalVersion(Assembly assembly, out int major)
    {
        major = 0;

        try
        {
            var attribute = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            if (attribute == null)
                return false;

            var informational = attribute.InformationalVersion;
            if (string.IsNullOrWhiteSpace(informational))
                return false;

            // For example, "3.2.1-beta" becomes "3.2.1" and parses to 3. Build metadata such as
            // "+abc" is not stripped here, so Version.TryParse fails on it and the leading-digit
            // path below is used instead.
            string trimmed = TrimPrerelease(informational);

            if (Version.TryParse(trimmed, out var parsedVersion))
            {
                major = parsedVersion.Major;
                return true;
            }

            // Version.TryParse needs at least two components, so a bare "7" fails above and
            // arrives here, giving "7" and a major of 7.
            string majorSegment = ExtractLeadingInteger(trimmed);
            if (int.TryParse(majorSegment, NumberStyles.Integer, CultureInfo.InvariantCulture, out major))
                return true;
        }
        catch
        {
        }

        return false;
    }

    private static string TrimPrerelease(string version)
    {
        var hyphenIndex = version.IndexOf('-');
        return hyphenIndex >= 0 ? version.Substring(0, hyphenIndex) : version;
    }

    private static string ExtractLeadingInteger(string version)
    {
        if (string.IsNullOrEmpty(version))
            return "0";

        var index = 0;
        while (index < version.Length && char.IsDigit(version[index]))
        {
            index++;
        }

        // With no leading digit, the text before the first dot is returned. For "v2.0" that is
        // "v2", which int.TryParse then rejects.
        if (index == 0)
        {
            var dotIndex = version.IndexOf('.');
            if (dotIndex > 0)
                return version.Substring(0, dotIndex);

            return "0";
        }

        return version.Substring(0, index);
    }
}
