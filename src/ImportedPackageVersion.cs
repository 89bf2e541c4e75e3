namespace NugetUpdate;

/// <summary>
/// A package version pin declared in a loaded MSBuild file.
/// </summary>
/// <param name="Id">The NuGet package id from the <c>Include</c> attribute.</param>
/// <param name="Version">The exact version from the <c>Version</c> attribute.</param>
/// <param name="SourceFile">The file that declared the pin.</param>
public sealed record ImportedPackageVersion(string Id, string Version, string SourceFile);
