/*
 * Reads the entry assembly's informational version once, caches it, and formats it for short and
 * display use, with special handling for any version that contains "-beta".
 */
using System.Reflection;
using MultiTables.i18n;

namespace MultiTables.Services;

public static class VersionHelper
{
    private static string? _informationalVersion;

    private static string InformationalVersion =>
        _informationalVersion ??= Assembly.GetEntryAssembly()?
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";

    public static string GetShortVersion()
    {
        var version = InformationalVersion;
        // "1.2.3+abc" gives "1.2.3", and "1.2.3-beta.4+abc" also gives "1.2.3".
        if (!version.Contains("-beta"))
            return version.Split('+')[0];
        return version.Split('-')[0];
    }

    public static string GetDisplayVersion()
    {
        var version = InformationalVersion;
        if (string.IsNullOrEmpty(version))
            return Strings.Version_Default;

        if (!version.Contains("-beta"))
            return Strings.Version + " " + version.Split('+')[0];

        var plusIndex = version.IndexOf('+');
        if (plusIndex > 0)
        {
            var baseVersion = version.Substring(0, plusIndex);
            var build = version.Substring(plusIndex + 1);
            // "1.2.3-beta.4+abcdef123" becomes the localized Version text followed by
            // "1.2.3-beta.4 (build: abcdef1)"; build ids are cut to seven characters.
            return $"{Strings.Version} {baseVersion} (build: {(build.Length > 7 ? build.Substring(0, 7) : build)})";
        }
        return Strings.Version + " " + version;
    }
}
