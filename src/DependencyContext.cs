using NuGet.Frameworks;

namespace NugetUpdate;

/// <summary>
/// Information parsed from the root project file that affects the future update state.
/// </summary>
/// <param name="FixedVersions">Map from package id to the explicitly pinned version and the project file that pinned it.</param>
/// <param name="TargetFrameworks">The project's target frameworks; updates are evaluated for every one of these.</param>
public sealed record DependencyContext(
    IReadOnlyDictionary<string, FixedPackageVersion> FixedVersions,
    IReadOnlyList<NuGetFramework> TargetFrameworks)
{
    /// <summary>Parsed context of a project that declares no fixed versions and no target frameworks.</summary>
    public static DependencyContext Empty { get; } = new(
        new Dictionary<string, FixedPackageVersion>(StringComparer.OrdinalIgnoreCase),
        []
    );
}
