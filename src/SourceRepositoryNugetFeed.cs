/*
 * Looks up package data across the configured NuGet sources in a fixed priority order and returns
 * the first usable answer: version lists, repository URLs from a nuspec, and dependency groups.
 * The constructor builds Sources, which the three lookups then walk in order. Each lookup logs a
 * failing source and moves on to the next one, while cancellation stops the whole lookup. All
 * lookups share one SourceCacheContext, so Dispose should be called only after the lookups have
 * finished.
 */
namespace NugetUpdate;

using Microsoft.Extensions.Logging;
using NuGet.Configuration;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;

/// <summary>
///   Implements <see cref="INugetFeed"/> by querying the configured package sources through <see cref="SourceRepository"/> instances.
/// </summary>
public sealed class SourceRepositoryNugetFeed : INugetFeed, IDisposable
{
    /// <summary>
    ///   The source used when NuGet.Config does not contain one.
    /// </summary>
    private const string DefaultSource = "https://api.nuget.org/v3/index.json";

    private readonly NuGet.Common.ILogger _nuget_logger;
    private readonly ILogger _logger;
    private readonly SourceCacheContext _cache;

    /// <summary>
    ///   Initializes a new instance of the <see cref="SourceRepositoryNugetFeed"/> class
    ///   using the sources from NuGet.Config and <c>nuget.org</c> as the default.
    /// </summary>
    /// <param name="settings">
    ///   NuGet settings used to determine package sources.
    /// </param>
    /// <param name="nuget_logger">
    ///   NuGet protocol logger.
    /// </param>
    /// <param name="logger">
    ///   .NET logger.
    /// </param>
    public SourceRepositoryNugetFeed(ISettings settings, NuGet.Common.ILogger nuget_logger, ILogger logger)
    {
        // NoCache keeps lookups from being answered by a local HTTP cache. The one context is
        // reused by every request this instance makes.
        _cache = new SourceCacheContext { DirectDownload = true, NoCache = true };
        _nuget_logger = nuget_logger;
        _logger = logger;

        // This repository is created every time but is used only when the configuration yields no
        // repositories, through DefaultIfEmpty below.
        var nuget_org_repository = Repository.Factory.GetCoreV3(DefaultSource);
        var provider = new SourceRepositoryProvider(new PackageSourceProvider(settings), Repository.Provider.GetCoreV3());

        // The sort ranks local sources 1, other remote sources 2, and any source whose URL
        // contains "nuget.org" 3. OrderBy is stable, so sources keep their configured order within
        // a rank. For example, [nuget.org, feedX, C:\pkgs] becomes [C:\pkgs, feedX, nuget.org].
        Sources = [.. provider.GetRepositories().DefaultIfEmpty(nuget_org_repository).OrderBy(
          o => o.PackageSource.IsLocal
            ? 1
            : o.PackageSource.Source.Contains("nuget.org")
              ? 3
              : 2)];

        foreach (var source in Sources)
        {
            // The credential fields are null-conditional, so sources without credentials log nulls
            // instead of throwing. Only the username and the clear-text flag are logged.
            _logger.LogInformation("Source repository: {@obj}", new
            {
                source.PackageSource.Name,
                source.PackageSource.Source,
                source.PackageSource.IsEnabled,
                source.PackageSource.IsLocal,
                source.PackageSource.IsHttp,
                source.PackageSource.IsHttps,
                source.PackageSource.IsOfficial,
                source.PackageSource.IsMachineWide,
                source.PackageSource.IsPersistable,
                source.PackageSource.Credentials?.IsPasswordClearText,
                source.PackageSource.Credentials?.Username
            });
        }
    }

    /// <summary>
    ///   Gets the source repositories (local first, nuget.org last).
    /// </summary>
    public IReadOnlyList<SourceRepository> Sources { get; }

    /// <inheritdoc />
    public async Task<IReadOnlyList<NuGetVersion>> GetVersionsAsync(
      string package_id, bool include_prerelease, CancellationToken cancellation_token)
    {
        // The first source that returns at least one listed version wins. A local feed holding
        // only older versions therefore hides newer versions on later sources.
        foreach (var repository in Sources)
        {
            try
            {
                var resource = await repository.GetResourceAsync<PackageMetadataResource>(cancellation_token);
                var metadata = await resource.GetMetadataAsync(
                  package_id,
                  includePrerelease: include_prerelease,
                  includeUnlisted: false,
                  _cache,
                  _nuget_logger,
                  cancellation_token);
                // Unlisted versions are excluded in the query above. An empty result is treated
                // like a missing package and falls through to the next source.
                var versions = metadata.Select(o => o.Identity.Version).ToArray();
                if (versions.Length == 0)
                    continue;

                _logger.LogInformation(
                  "Loaded package metadata for {package_id} from {Source}",
                  package_id,
                  repository.PackageSource.Source);
                return versions;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // A failure skips only this source. The exception filter lets
                // OperationCanceledException propagate, so cancelling aborts the loop instead of
                // trying the remaining sources.
                _logger.LogWarning(
                  "Failed to load package metadata for {package_id}: {Message}",
                  package_id,
                  e.Message);
            }
        }

        // This is reached both when no source has the package and when every source failed, and
        // callers cannot tell these cases apart.
        return Array.Empty<NuGetVersion>();
    }

    /// <inheritdoc />
    public async Task<string?> GetRepositoryUrlAsync(string package_id, NuGetVersion version, CancellationToken cancellation_token)
    {
        foreach (var repository in Sources)
        {
            try
            {
                var resource = await repository.GetResourceAsync<FindPackageByIdResource>(cancellation_token);
                // The entire .nupkg is buffered in memory so that the nuspec can be read from the
                // archive.
                using var nupkg_stream = new MemoryStream();

                var found = await resource.CopyNupkgToStreamAsync(package_id, version, nupkg_stream, _cache, _nuget_logger, cancellation_token);
                if (!found)
                    continue;

                // Copying leaves the stream positioned at its end, so it must be rewound before
                // the archive reader parses it.
                nupkg_stream.Position = 0;
                using var archive_reader = new PackageArchiveReader(nupkg_stream);
                var repository_metadata = archive_reader.NuspecReader.GetRepositoryMetadata();

                _logger.LogInformation(
                  "Read nuspec of {package_id} {version} from {Source}",
                  package_id,
                  version,
                  repository.PackageSource.Source);
                // A package found with a blank repository URL returns null right away, without
                // consulting later sources. Whitespace around the URL is trimmed.
                return string.IsNullOrWhiteSpace(repository_metadata.Url) ? null : repository_metadata.Url.Trim();
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                _logger.LogWarning(
                  "Failed to read nuspec of {package_id} {version}: {Message}",
                  package_id,
                  version,
                  e.Message);
            }
        }

        // Null here covers a package missing from every source as well as every source failing.
        return null;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<PackageDependencyGroup>> GetDependencyGroupsAsync(
      string package_id, NuGetVersion version, CancellationToken cancellation_token)
    {
        foreach (var repository in Sources)
        {
            try
            {
                var resource = await repository.GetResourceAsync<FindPackageByIdResource>(cancellation_token);
                var dependency_info = await resource.GetDependencyInfoAsync(package_id, version, _cache, _nuget_logger, cancellation_token);
                // A null result means this source does not have that version, so the next source
                // is tried.
                if (dependency_info is null)
                    continue;

                // The groups from the first source that knows the version are returned as they
                // are, even if there are none.
                return dependency_info.DependencyGroups;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                _logger.LogWarning(
                  "Failed to read dependencies of {package_id} {version}: {Message}",
                  package_id,
                  version,
                  e.Message);
            }
        }

        // An empty list stands for not found anywhere, or every source failed.
        return Array.Empty<PackageDependencyGroup>();
    }

    /// <summary>
    ///   Disposes the shared cache context, which removes its temporary download folder.
    /// </summary>
    public void Dispose() => _cache.Dispose();
}
