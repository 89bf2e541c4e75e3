using NuGet.Versioning;

namespace NugetUpdate;

/// <summary>
/// An explicitly pinned NuGet package version.
/// </summary>
/// <param name="Version">The pinned version.</param>
/// <param name="Source">The project or imported props/shared-config file that fixed the version.</param>
public sealed record FixedPackageVersion(NuGetVersion Version, string Source);
