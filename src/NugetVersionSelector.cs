/*
 * Picks a target version for each package pin in a name-to-version map. Pins are parsed, then
 * every pin's feed versions are fetched in parallel, filtered by the upgrade rules and sorted
 * newest first. With grouping on, concrete pins sharing a nuspec repository url must move to one
 * common version, and the remaining pins take their newest candidate. Unless skipped, a dependency
 * resolver then runs on these results, and all three outcomes form the result.
 */
using Microsoft.Extensions.Logging;
using NuGet.Versioning;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace NugetUpdate;

/// <summary>
/// Resolves target versions for the collected package pins.
/// </summary>
public sealed class NugetVersionSelector(INugetFeed feed, ILogger logger)
{
    // Upper bound on parallel feed requests.
    private const int MaxParallelFeedRequests = 16;

    // Sentinel used when no usable version could be determined.
    private static readonly NuGetVersion Unpinned = new(0, 0, 0);

    /// <summary>
    /// Per-instance cache keyed case-insensitively by package id only, so the first pin seen for an
    /// id fixes the version and cancellation token used for the fetch; Lazy lets concurrent callers
    /// share one feed request.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<string?>>> _repository_url_cache = new(StringComparer.OrdinalIgnoreCase);

    public Task<VersionSelectionResult> SelectAsync(IReadOnlyDictionary<string, string> pinned_versions, VersionSelectionOptions options, CancellationToken cancellation_token)
        => SelectAsync(pinned_versions, options, DependencyContext.Empty, cancellation_token);

    public async Task<VersionSelectionResult> SelectAsync(IReadOnlyDictionary<string, string> pinned_versions, VersionSelectionOptions options, DependencyContext dependency_context, CancellationToken cancellation_token)
    {
        var pins = new List<PackagePin>();
        foreach (var entry in pinned_versions)
        {
            // Unparseable values are dropped here and take no further part, so they never appear
            // in target_versions.
            if (TryParsePin(entry.Key, entry.Value, out var pin))
                pins.Add(pin);
            else
                logger.LogWarning("Skipping package {package_id}: unable to parse version '{version}'", entry.Key, entry.Value);
        }

        var candidates_by_id = await LoadCandidatesAsync(pins, options, cancellation_token);

        var target_versions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var repository_groups = new List<RepositoryGroupSelection>();
        var grouped_package_ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (options.GroupByRepository)
        {
            var groups = await GroupByRepositoryUrlAsync(pins, cancellation_token);
            foreach (var group in groups)
            {
                // Every member of a group is recorded as grouped, even when the group is left
                // untouched and emits no targets, so the loop below never retargets them
                // individually.
                var selection = SelectForGroup(group.Key, group.ToArray(), candidates_by_id, target_versions);
                repository_groups.Add(selection);
                grouped_package_ids.UnionWith(selection.PackageIds);
            }
        }

        foreach (var pin in pins.Where(o => !grouped_package_ids.Contains(o.Id)))
        {
            // Every surviving pin has an entry because LoadCandidatesAsync ran for all of them;
            // candidates are sorted newest first, so index 0 is the best, and an empty list keeps
            // the current version.
            var candidates = candidates_by_id[pin.Id];
            var target = candidates.Length > 0 ? candidates[0] : pin.CurrentVersion;
            EmitTarget(pin, target, target_versions);
        }

        IReadOnlyList<DependencyAdjustment> dependency_adjustments = Array.Empty<DependencyAdjustment>();
        if (!options.SkipDependencyCheck)
        {
            var resolver = new DependencyConstraintResolver(feed, logger, options, dependency_context, pins, candidates_by_id, target_versions, repository_groups);
            dependency_adjustments = await resolver.ResolveAsync(cancellation_token);
        }

        return new VersionSelectionResult(target_versions, repository_groups, dependency_adjustments);
    }

    /// <summary>
    /// Resolves all available versions in parallel for every pin.
    /// </summary>
    private async Task<Dictionary<string, NuGetVersion[]>> LoadCandidatesAsync(List<PackagePin> pins, VersionSelectionOptions options, CancellationToken cancellation_token)
    {
        // A concurrent dictionary because the throttled callbacks write in parallel; it is copied
        // into a plain case-insensitive dictionary once all fetches have finished.
        var candidates_by_id = new ConcurrentDictionary<string, NuGetVersion[]>(StringComparer.OrdinalIgnoreCase);
        await RunThrottledAsync(pins, async pin =>
        {
            // Only concrete prerelease pins ask the feed for prerelease versions; range and empty
            // pins pass false.
            var available_versions = await feed.GetVersionsAsync(pin.Id, pin.IncludePrerelease, cancellation_token);
            candidates_by_id[pin.Id] = available_versions
                .Distinct()
                .Where(version => IsCandidate(pin, version, options))
                .OrderByDescending(version => version, VersionComparer.Default)
                .ToArray();
        }, cancellation_token);
        return new Dictionary<string, NuGetVersion[]>(candidates_by_id, StringComparer.OrdinalIgnoreCase);
    }

    private static bool IsCandidate(PackagePin pin, NuGetVersion version, VersionSelectionOptions options)
    {
        // Example with AllowMajorUpdate off: a pin at 2.3.0 accepts 2.4.0 but not 3.0.0, while a
        // pin at 0.5.0 accepts 1.0.0, since major-zero and prerelease pins may cross majors. Empty
        // pins sit at 0.0.0, so any version above it qualifies.
        var is_upgrade = options.AllowDowngrade || version > pin.CurrentVersion;
        var within_major = pin.CurrentVersion.IsPrerelease
            || options.AllowMajorUpdate
            || pin.CurrentVersion.Major == 0
            || pin.CurrentVersion.Major == version.Major;
        var satisfies_range = pin.VersionRange is null || pin.VersionRange.Satisfies(version);
        return is_upgrade && within_major && satisfies_range;
    }

    private async Task<IReadOnlyList<IGrouping<string, PackagePin>>> GroupByRepositoryUrlAsync(List<PackagePin> pins, CancellationToken cancellation_token)
    {
        var repository_urls = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only exact-version pins are looked up, since the nuspec url is read for CurrentVersion;
        // range and empty pins never join a group.
        await RunThrottledAsync(pins.Where(o => o.IsConcretePin), async pin =>
        {
            var repository_url = await GetRepositoryUrlCachedAsync(pin, cancellation_token);
            if (repository_url is null)
            {
                logger.LogInformation("Package {package_id} {version}: nuspec has no repository url; updated individually", pin.Id, pin.CurrentVersion);
                return;
            }

            repository_urls[pin.Id] = repository_url;
        }, cancellation_token);

        // Pins without a url are left out of every group, so SelectAsync handles them
        // individually; urls differing only in case fall into one group.
        return
        [
            .. pins
                .Where(pin => repository_urls.ContainsKey(pin.Id))
                .GroupBy(pin => repository_urls[pin.Id], StringComparer.OrdinalIgnoreCase)
        ];
    }

    /// <summary>
    /// Lazily fetches and caches the repository url for a pinned version.
    /// </summary>
    private Task<string?> GetRepositoryUrlCachedAsync(PackagePin pin, CancellationToken cancellation_token)
    {
        // GetOrAdd may build several Lazy objects under contention, but only the stored one is
        // ever evaluated.
        var entry = _repository_url_cache.GetOrAdd(pin.Id, _ => new Lazy<Task<string?>>(() => feed.GetRepositoryUrlAsync(pin.Id, pin.CurrentVersion, cancellation_token)));
        return entry.Value;
    }

    /// <summary>
    /// Picks the newest version that all members of a repository group have available.
    /// </summary>
    private RepositoryGroupSelection SelectForGroup(string repository_url, PackagePin[] members, Dictionary<string, NuGetVersion[]> candidates_by_id, Dictionary<string, string> target_versions)
    {
        var package_ids = members.Select(o => o.Id).ToArray();

        // Intersects the candidate lists of all members; GroupBy never yields an empty group, so
        // the set is non-null after the loop.
        HashSet<NuGetVersion>? common_versions = null;
        foreach (var member in members)
        {
            if (common_versions is null)
            {
                common_versions = [.. candidates_by_id[member.Id]];
            }
            else
            {
                common_versions.IntersectWith(candidates_by_id[member.Id]);
            }
        }
        // The newest version any member could reach, reported alongside the chosen target.
        // Example: A offers 2.2.0 and 2.1.0, B only 2.1.0; the target is 2.1.0 and the newest
        // candidate is 2.2.0.
        var newest_candidate = members.SelectMany(member => candidates_by_id[member.Id]).OrderByDescending(version => version, VersionComparer.Default).FirstOrDefault();

        if (common_versions is { Count: > 0 })
        {
            var target = common_versions.OrderByDescending(version => version, VersionComparer.Default).First();
            logger.LogInformation("Repository group {repository_url} ({members}): common target version {target}", repository_url, string.Join(", ", package_ids), target);
            foreach (var member in members)
                EmitTarget(member, target, target_versions);
            return new RepositoryGroupSelection(repository_url, package_ids, target, Array.Empty<string>(), newest_candidate);
        }

        // No member has any candidate: every member keeps its current version, and differing pins
        // are only reported, since without AllowDowngrade no lower version is offered to align
        // them.
        if (newest_candidate is null)
        {
            var distinct_pins = members.Select(o => o.CurrentVersion).Distinct().Count();
            if (distinct_pins > 1)
            {
                logger.LogWarning("Repository group {repository_url}: members are pinned to different versions ({pins}) and no common newer version is available; pass --allow-downgrade to align them", repository_url, string.Join(", ", members.Select(o => $"{o.Id} {o.CurrentVersion}")));
            }

            foreach (var member in members)
                EmitTarget(member, member.CurrentVersion, target_versions);
            return new RepositoryGroupSelection(repository_url, package_ids, null, Array.Empty<string>(), null);
        }

        // Candidates exist but share no version, e.g. A offers only 2.1.0 and B only 2.0.0: the
        // newest 2.1.0 is missing for B, so no member gets a target entry and B is listed as
        // lacking.
        var lacking_members = members.Where(member => !candidates_by_id[member.Id].Contains(newest_candidate)).Select(member => member.Id).ToArray();
        logger.LogWarning("Repository group {repository_url} left untouched: no version is available for every member. Newest candidate {newest_candidate} is missing for {lacking_members}", repository_url, newest_candidate, string.Join(", ", lacking_members));
        return new RepositoryGroupSelection(repository_url, package_ids, null, lacking_members, newest_candidate);
    }

    private void EmitTarget(PackagePin pin, NuGetVersion target, Dictionary<string, string> target_versions)
    {
        if (target != pin.CurrentVersion)
            logger.LogInformation("Package {package_id}: version {target} selected (currently {current})", pin.Id, target, pin.CurrentVersion);

        // A pin still at the 0.0.0 sentinel has no real version to write, so it gets no entry and
        // its existing value is kept.
        if (target == Unpinned)
        {
            logger.LogWarning("Package {package_id}: no resolvable version found; leaving existing entry unchanged", pin.Id);
            return;
        }

        target_versions[pin.Id] = target.ToString();
    }

    private static bool TryParsePin(string package_id, string pinned_version, [NotNullWhen(true)] out PackagePin? pin)
    {
        if (string.IsNullOrEmpty(pinned_version))
        {
            pin = new PackagePin(package_id, Unpinned, null, false, false);
            return true;
        }

        // Exact versions are tried before ranges because a plain version such as 1.2.3 also parses
        // as a range with that minimum; trying first makes it a concrete pin.
        if (NuGetVersion.TryParse(pinned_version, out var version))
        {
            pin = new PackagePin(package_id, version, null, true, version.IsPrerelease);
            return true;
        }

        // Ranges need a lower bound, which becomes the current version for comparisons; a range
        // without one, such as (,2.0], fails here and the pin is skipped.
        if (VersionRange.TryParse(pinned_version, out var range) && range.MinVersion is not null)
        {
            pin = new PackagePin(package_id, range.MinVersion, range, false, false);
            return true;
        }

        pin = null;
        return false;
    }

    /// <summary>
    /// Runs <paramref name="action"/> for every item, limited to <see cref="MaxParallelFeedRequests"/> concurrent invocations.
    /// </summary>
    internal static async Task RunThrottledAsync<T>(IEnumerable<T> items, Func<T, Task> action, CancellationToken cancellation_token)
    {
        using var throttle = new SemaphoreSlim(MaxParallelFeedRequests);
        // Select starts one task per item at once, and the semaphore lets at most sixteen run the
        // action concurrently; WhenAll completes only after every task ends, keeping the semaphore
        // alive until then.
        await Task.WhenAll(items.Select(async item =>
        {
            // The wait comes before try so a cancelled wait, which holds no slot, never calls
            // Release; every started action frees its slot in finally even when it throws.
            await throttle.WaitAsync(cancellation_token);
            try
            {
                await action(item);
            }
            finally
            {
                throttle.Release();
            }
        }));
    }
}

/// <summary>
/// CurrentVersion is the exact pin, a range's lower bound, or the 0.0.0 sentinel for empty values.
/// </summary>
internal sealed record PackagePin(string Id, NuGetVersion CurrentVersion, VersionRange? VersionRange, bool IsConcretePin, bool IncludePrerelease);
