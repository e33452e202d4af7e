using System;

namespace TalleRix.Services;

/// <summary>What TalleRix itself identifies as.</summary>
/// <remarks>
/// The version comes from the assembly's own version number. A local run of the source has no
/// meaningful version and says so rather than showing the placeholder number.
/// </remarks>
public static class AppInfo
{
    public static string VersionLabel => Label(typeof(AppInfo).Assembly.GetName().Version);

    internal static string Label(Version? version) =>
        version is null || version == new Version(1, 0, 0, 0)
            ? "TalleRix (development build)"
            : $"TalleRix {version.ToString(3)}";
}
