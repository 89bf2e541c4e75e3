namespace NugetUpdate;

using NuGet.Packaging;
using NuGet.Versioning;

/// <summary>
///   Abstracts access to NuGet packages.
/// </summary>
public interface INugetFeed
{
    /// <summary>
    ///   Retrieves all available versions of a package from the configured feeds.
    /// </summary>
    /// <param name="package_id">
    ///   Identifier of the package.
    /// </param>
    /// <param name="include_prerelease">
    ///   Whether to include pre-release versions.
    /// </param>
    /// <param name="cancellation_token">
    ///   Cancellation token.
    /// </param>
    /// <returns>
    ///   All versions, or an empty list if the package was not found.
    /// </returns>
    Task<IReadOnlyList<NuGetVersion>> GetVersionsAsync(string package_id, bool include_prerelease, CancellationToken cancellation_token);

    /// <summary>
    ///   Retrieves the repository URL of a specific package version from its nuspec.
    /// </summary>
    /// <param name="package_id">
    ///   Identifier of the package.
    /// </param>
    /// <param name="version">
    ///   Version of the package.
    /// </param>
    /// <param name="cancellation_token">
    ///   Cancellation token.
    /// </param>
    /// <returns>
    ///   The repository URL or <see langword="null"/> if none is specified.
    /// </returns>
    Task<string?> GetRepositoryUrlAsync(string package_id, NuGetVersion version, CancellationToken cancellation_token);

    /// <summary>
    ///   Retrieves the dependency groups of a specific package version from its nuspec.
    /// </summary>
    /// <param name="package_id">
    ///   Identifier of the package.
    /// </param>
    /// <param name="version">
    ///   Version of the package.
    /// </param>
    /// <param name="cancellation_token">
    ///   Cancellation token.
    /// </param>
    /// <returns>
    ///   The dependency groups or an empty list if the package was not found.
    /// </returns>
    Task<IReadOnlyList<PackageDependencyGroup>> GetDependencyGroupsAsync(string package_id, NuGetVersion version, CancellationToken cancellation_token);
}
