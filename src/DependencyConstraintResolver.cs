/*
 * Runs a repeated check over the target set. Each round collects every fixed version and every
 * effective target, and loads their dependency lists through one cached lazy task per package and
 * version. It then walks the dependents in sorted order and applies at most one decision per
 * dependent before the next round starts. Decisions rewrite the shared _target_versions dictionary
 * in place, record a DependencyAdjustment and may mark a unit as held back, which blocks later
 * raises of that unit. Raises, lowerings and holdbacks move every member of a unit to one common
 * version. The loop ends when a round changes nothing, or after MaxRounds with a warning.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using NuGet.Frameworks;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Versioning;

// Resolves conflicts between the dependency declarations of the targeted packages. A target
// set can violate a declared requirement even when every package is on its newest acceptable
// version. This step reads the dependencies after selection and corrects the target set:
// first by raising the required package, then by moving it to a lower version that the
// requirement accepts, and otherwise by backing the consuming package away from its target.
namespace NugetUpdate;

internal sealed class DependencyConstraintResolver
{
    /// <summary>
    /// Caps the outer loop in ResolveAsync, so raises and holdbacks that keep undoing each other
    /// stop here and the adjustments made so far are still returned.
    /// </summary>
    private const int MaxRounds = 50;

    /// <summary>
    /// Version 0.0.0 marks a package without a usable version: TryGetVersion treats a target that
    /// parses to it as absent, and MoveUnitToCurrentPins removes the target instead of writing it
    /// when a pin's current version equals it.
    /// </summary>
    private static readonly NuGetVersion Unpinned = new NuGetVersion(0, 0, 0);

    private readonly INugetFeed _feed;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    private readonly VersionSelectionOptions _options;
    private readonly DependencyContext _context;
    /// <summary>
    /// Ids present in the context's fixed versions are left out. Fixed packages are therefore never
    /// raised, lowered or held back, and CanRaise and IsMovedInThisRun return false for them.
    /// </summary>
    private readonly Dictionary<string, PackagePin> _pins;
    /// <summary>
    /// Versions each package may be lowered to; GetCommonCandidates intersects these lists across a
    /// unit, while raises query the feed instead.
    /// </summary>
    private readonly Dictionary<string, NuGetVersion[]> _candidates_by_id;
    /// <summary>
    /// Stored by reference, not copied, so the caller's dictionary carries the corrected targets
    /// once MoveUnit and MoveUnitToCurrentPins have run.
    /// </summary>
    private readonly Dictionary<string, string> _target_versions;
    /// <summary>
    /// Every pinned member of a repository group maps to the same array of that group's pinned
    /// members; an id absent here forms a unit of one through GetUnitMembers.
    /// </summary>
    private readonly Dictionary<string, string[]> _unit_members = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Entries are only ever added, so once any member is held back or returned to its pin,
    /// CanRaise refuses the whole unit for the rest of the run.
    /// </summary>
    private readonly HashSet<string> _held_back = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds each formatted conflict message so that a conflict found again in a later round is
    /// logged only once.
    /// </summary>
    private readonly HashSet<string> _reported_violations = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<DependencyAdjustment> _adjustments = new();
    /// <summary>
    /// The Lazy wrapper makes concurrent GetOrAdd callers for the same key share one feed request,
    /// and the same task is returned for every later call in the run.
    /// </summary>
    private readonly ConcurrentDictionary<string, System.Lazy<Task<IReadOnlyList<PackageDependency>>>> _dependencies = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by id and prerelease flag, so a prerelease query and a stable query for one package
    /// are cached separately.
    /// </summary>
    private readonly ConcurrentDictionary<string, System.Lazy<Task<IReadOnlyList<NuGetVersion>>>> _available_versions = new(StringComparer.OrdinalIgnoreCase);

    public DependencyConstraintResolver(
        INugetFeed feed,
        Microsoft.Extensions.Logging.ILogger logger,
        VersionSelectionOptions options,
        DependencyContext context,
        IEnumerable<PackagePin> pins,
        Dictionary<string, NuGetVersion[]> candidates_by_id,
        Dictionary<string, string> target_versions,
        IEnumerable<RepositoryGroupSelection> repository_groups)
    {
        _feed = feed;
        _logger = logger;
        _options = options;
        _context = context;
        _candidates_by_id = candidates_by_id;
        _target_versions = target_versions;
        // Fixed versions take precedence over pins: a pin for a fixed id is dropped here, and
        // TryGetVersion reports the fixed version for that id.
        _pins = pins
            .Where(pin => !context.FixedVersions.ContainsKey(pin.Id))
            .ToDictionary(pin => pin.Id, StringComparer.OrdinalIgnoreCase);

        foreach (RepositoryGroupSelection group in repository_groups)
        {
            // Only pinned ids join a unit. If an id appears in two groups, the later group's array
            // replaces the earlier mapping for that id only.
            string[] member_ids = group.PackageIds.Where(_pins.ContainsKey).ToArray();
            foreach (string member_id in member_ids)
                _unit_members[member_id] = member_ids;
        }
    }

    /// <summary>
    /// Returns the adjustments list itself, in the order moves were made. This includes moves that
    /// a later round superseded.
    /// </summary>
    public async Task<IReadOnlyList<DependencyAdjustment>> ResolveAsync(CancellationToken cancellation_token)
    {
        for (int round = 0; round < MaxRounds; round++)
        {
            // Recomputed each round because earlier moves change the targets. It is materialized
            // so that the loading step and the checks below share one snapshot.
            List<(string Id, NuGetVersion Version)> dependents = EnumerateDependents().ToList();
            // Starts dependency loads for every dependent through the shared cache, so the
            // sequential checks below await tasks that are already running or finished.
            await NugetVersionSelector.RunThrottledAsync(
                dependents,
                dependent => GetDependenciesAsync(dependent.Id, dependent.Version, cancellation_token),
                cancellation_token);

            bool changed = false;
            foreach ((string dependent_id, NuGetVersion dependent_version) in dependents)
            {
                // An earlier decision in this round may have moved this dependent. Its snapshot
                // version is then stale, and the dependent is checked again next round.
                if (!TryGetVersion(dependent_id, out NuGetVersion? current_dependent_version) ||
                    current_dependent_version != dependent_version)
                    continue; // a different decision in this round was already applied

                IReadOnlyList<PackageDependency> dependencies = await GetDependenciesAsync(dependent_id, dependent_version, cancellation_token);
                foreach (PackageDependency dependency in dependencies)
                {
                    if (!TryGetVersion(dependency.Id, out NuGetVersion? dependency_version))
                        continue; // not restored in this run, nothing to compare against
                    if (dependency.VersionRange.Satisfies(dependency_version))
                        continue;

                    // Only the first violation that leads to a decision is acted on. The rest of
                    // this list may be stale once targets move, so it is rechecked next round.
                    if (await ResolveViolationAsync(dependent_id, dependent_version, dependency, dependency_version, cancellation_token))
                    {
                        changed = true;
                        break;
                    }
                }
            }

            // An unresolved conflict makes ResolveViolationAsync return false and does not set
            // changed, so conflicts that cannot be resolved still let the loop end.
            if (!changed)
                return _adjustments;
        }

        _logger.LogWarning(
            "Dependency check did not settle after {rounds} rounds; the remaining targets may not restore",
            MaxRounds);
        return _adjustments;
    }

    private IEnumerable<(string Id, NuGetVersion Version)> EnumerateDependents()
    {
        // Fixed versions come first, then targeted ids, each sorted case-insensitively, so
        // decisions are applied in the same order on every run.
        foreach (KeyValuePair<string, FixedPackageVersion> fixed_version in _context.FixedVersions.OrderBy(o => o.Key, StringComparer.OrdinalIgnoreCase))
            yield return (fixed_version.Key, fixed_version.Value.Version);

        foreach (string package_id in _target_versions.Keys.Order(StringComparer.OrdinalIgnoreCase).ToArray())
        {
            // Ids that are also fixed were already yielded above. TryGetVersion drops targets that
            // fail to parse or equal 0.0.0.
            if (TryGetVersion(package_id, out NuGetVersion? version) && !_context.FixedVersions.ContainsKey(package_id))
                yield return (package_id, version);
        }
    }

    // Returns true when a decision was applied and the dependency graph should be
    // re-read from the feed before the next decision.
    private async Task<bool> ResolveViolationAsync(
        string dependent_id,
        NuGetVersion dependent_version,
        PackageDependency dependency,
        NuGetVersion dependency_version,
        CancellationToken cancellation_token)
    {
        // Resolution order matters: raising the dependency is tried before lowering it, and
        // lowering it before backing the consumer away.
        VersionRange required_range = dependency.VersionRange;
        string requirement = $"{dependent_id} {dependent_version} requires {dependency.Id} {required_range}";

        // Raising helps only when the version is below the requirement's minimum. For example,
        // 1.2.0 against [2.0.0, ) qualifies, while 1.2.0 against [1.0.0, 1.1.0] is above the range
        // and falls through to the later steps.
        if (IsBelowMinimum(required_range, dependency_version) && CanRaise(dependency.Id))
        {
            NuGetVersion? raise_to = await FindRaiseAsync(dependency.Id, required_range, cancellation_token);
            if (raise_to is not null)
            {
                MoveUnit(dependency.Id, raise_to, requirement, hold_back: false);
                return true;
            }
        }

        // The dependency may be lowered only if this run moved it, and only to a candidate still
        // above every member's current pin; a lowered unit is marked held back.
        if (IsMovedInThisRun(dependency.Id))
        {
            NuGetVersion? lower_candidate = FindLowerCandidate(dependency.Id, required_range.Satisfies);
            if (lower_candidate is not null)
            {
                MoveUnit(dependency.Id, lower_candidate, requirement, hold_back: true);
                return true;
            }

            if (UnitCurrentVersionsSatisfy(dependency.Id, required_range))
            {
                // The current pin satisfies the requirement, so the unit goes back to it.
                MoveUnitToCurrentPins(dependency.Id, requirement);
                return true;
            }
        }

        // The dependency cannot move to a version the requirement accepts. Back the
        // consuming package away from the version it was moved to in this run.
        if (IsMovedInThisRun(dependent_id))
        {
            // Searches below the dependent's current target. When no lower version works, the
            // dependent's unit returns to its pins, or loses its targets where it has no pin.
            NuGetVersion? holdback = await FindHoldBackAsync(dependent_id, cancellation_token);
            if (holdback is not null)
                MoveUnit(dependent_id, holdback, requirement, hold_back: true);
            else
                MoveUnitToCurrentPins(dependent_id, requirement);
            // Returns true in both branches because the dependent's target changed either way.
            return true;
        }

        // Reached when neither side moved in this run, or when the dependency was moved but no
        // lowering or revert applies. Targets stay as they are.
        ReportUnresolved(requirement, dependency.Id, dependency_version);
        return false;
    }

    // A still-lower candidate of the consuming package whose own requirements can all be
    // resolved: satisfied by the dependency's current version, or raisable with the
    // resolver's own raise path.
    private async Task<NuGetVersion?> FindHoldBackAsync(string package_id, CancellationToken cancellation_token)
    {
        string[] member_ids = GetUnitMembers(package_id);
        if (!TryGetVersion(package_id, out NuGetVersion? unit_target))
            return null;

        // Candidates arrive newest first and lie strictly below the unit's target and above every
        // member's current pin, so the first accepted one is the highest holdback that is still an
        // update.
        foreach (NuGetVersion version in GetCommonCandidates(member_ids)
            .Where(version => version < unit_target && IsAboveEveryCurrentPin(member_ids, version)))
        {
            bool accepted = true;
            foreach (string member_id in member_ids)
            {
                // Each member is checked at the same candidate version because the unit moves as a
                // whole.
                if (!await AreRequirementsSatisfiableAsync(member_id, version, cancellation_token))
                {
                    accepted = false;
                    break;
                }
            }

            if (accepted)
                return version;
        }

        return null;
    }

    /// <summary>
    /// Returns false at the first dependency that is violated and cannot be raised. An empty
    /// dependency list is satisfiable.
    /// </summary>
    private async Task<bool> AreRequirementsSatisfiableAsync(
        string package_id,
        NuGetVersion version,
        CancellationToken cancellation_token)
    {
        string[] member_ids = GetUnitMembers(package_id);
        IReadOnlyList<PackageDependency> dependencies = await GetDependenciesAsync(package_id, version, cancellation_token);
        foreach (PackageDependency dependency in dependencies)
        {
            // Dependencies that are not restored, or that are already satisfied, impose nothing. A
            // member of the same unit moves with it, so it is checked at the candidate version. A
            // violation counts as resolvable only through the raise path, not by lowering.
            bool in_unit = member_ids.Contains(dependency.Id, StringComparer.OrdinalIgnoreCase);
            // For a unit member, TryGetVersion is skipped and the candidate version stands in. For
            // example, with unit members A and B and candidate 3.1.0, a requirement from A on B
            // [3.1.0] is satisfied.
            NuGetVersion? dependency_version = version;
            if ((!in_unit && !TryGetVersion(dependency.Id, out dependency_version)) ||
                dependency.VersionRange.Satisfies(dependency_version))
                continue;

            // Raisability is only tested here: FindRaiseAsync reads the feed but changes no
            // target.
            bool raisable = !in_unit && IsBelowMinimum(dependency.VersionRange, dependency_version) &&
                            CanRaise(dependency.Id) &&
                            await FindRaiseAsync(dependency.Id, dependency.VersionRange, cancellation_token) is not null;
            if (!raisable)
                return false;
        }

        return true;
    }

    // A single version that restores the whole unit, is newer than its current target,
    // stays inside its pin ranges, satisfies the requirement that asked for it and
    // is available for every member of the unit.
    private async Task<NuGetVersion?> FindRaiseAsync(string package_id, VersionRange required_range, CancellationToken cancellation_token)
    {
        // Returns null when the unit has no effective target to compare against.
        string[] member_ids = GetUnitMembers(package_id);
        if (!TryGetVersion(package_id, out NuGetVersion? unit_target))
            return null;

        HashSet<NuGetVersion>? common_versions = null;
        foreach (string member_id in member_ids)
        {
            // Callers reach this point only after CanRaise found the id pinned, and unit members
            // are pinned by construction.
            PackagePin pin = _pins[member_id];
            // A prerelease minimum widens the feed query to prereleases even when the pin excludes
            // them. This lets [2.0.0-beta1, ) be met by a later beta.
            bool include_prerelease = pin.IncludePrerelease || required_range.MinVersion?.IsPrerelease == true;
            IReadOnlyList<NuGetVersion> available_versions = await GetAvailableVersionsAsync(member_id, include_prerelease, cancellation_token);
            IEnumerable<NuGetVersion> member_versions = available_versions
                .Where(version => pin.VersionRange is null || pin.VersionRange.Satisfies(version));
            // The first member seeds the set and later members intersect it. What remains are
            // versions that every member publishes within its pin range.
            if (common_versions is null)
            {
                common_versions = [.. member_versions];
            }
            else
            {
                common_versions.IntersectWith(member_versions);
            }
        }

        // Raises must be strictly newer than the current target and accepted by the requirement.
        NuGetVersion[] raise_versions = (common_versions ?? new HashSet<NuGetVersion>())
            .Where(version => version > unit_target && required_range.Satisfies(version))
            .OrderByDescending(version => version, VersionComparer.Default)
            .ToArray();
        if (raise_versions.Length == 0)
            return null;

        if (_options.AllowMajorUpdate)
            return raise_versions[0];

        // Without major updates, the newest raise within the current major wins; otherwise the
        // newest in the lowest major above it. For example, with target 1.4.0 and raises 3.0.0,
        // 2.5.0 and 2.1.0, major 2 is chosen and 2.5.0 is returned.
        int major = raise_versions.Any(version => version.Major == unit_target.Major)
            ? unit_target.Major
            : raise_versions.Min(version => version.Major);
        return raise_versions.First(version => version.Major == major);
    }

    private NuGetVersion? FindLowerCandidate(string package_id, Func<NuGetVersion, bool> accepts)
    {
        string[] member_ids = GetUnitMembers(package_id);
        if (!TryGetVersion(package_id, out NuGetVersion? unit_target))
            return null;

        // Returns the newest common candidate below the target, above every current pin and
        // accepted by the predicate, or null when there is none.
        return GetCommonCandidates(member_ids).FirstOrDefault(version =>
            version < unit_target && IsAboveEveryCurrentPin(member_ids, version) && accepts(version));
    }

    // Candidates shared by every member of the unit, newest first.
    private IEnumerable<NuGetVersion> GetCommonCandidates(string[] member_ids)
    {
        HashSet<NuGetVersion>? common_versions = null;
        foreach (string member_id in member_ids)
        {
            // A member with no candidate list adds an empty set, which empties the intersection,
            // so no lowering is possible for that unit.
            NuGetVersion[] versions = _candidates_by_id.GetValueOrDefault(member_id) ?? System.Array.Empty<NuGetVersion>();
            if (common_versions is null)
            {
                common_versions = [.. versions];
            }
            else
            {
                common_versions.IntersectWith(versions);
            }
        }

        return (common_versions ?? new HashSet<NuGetVersion>()).OrderByDescending(version => version, VersionComparer.Default);
    }

    /// <summary>
    /// The comparison is strict, so a version equal to a current pin never qualifies; returning to
    /// the pin goes through MoveUnitToCurrentPins. A pin at 0.0.0 lets any higher version pass.
    /// </summary>
    private bool IsAboveEveryCurrentPin(string[] member_ids, NuGetVersion version)
        => member_ids.All(member_id => _pins[member_id].CurrentVersion < version);

    private bool UnitCurrentVersionsSatisfy(string package_id, VersionRange required_range)
    {
        // Checks the named package's own pin. An unpinned package at 0.0.0 never satisfies.
        PackagePin pin = _pins[package_id];
        return pin.CurrentVersion != Unpinned && required_range.Satisfies(pin.CurrentVersion);
    }

    private void MoveUnit(string package_id, NuGetVersion version, string reason, bool hold_back)
    {
        foreach (string member_id in GetUnitMembers(package_id))
        {
            // The previous version is null when the member had no target before this move.
            string? previous_version = _target_versions.GetValueOrDefault(member_id);
            string new_version = version.ToString();
            _target_versions[member_id] = new_version;
            _adjustments.Add(new DependencyAdjustment(member_id, previous_version, new_version, reason));

            if (hold_back)
            {
                // Marks the member held back, so CanRaise refuses the whole unit from now on.
                _held_back.Add(member_id);
                _logger.LogWarning(
                    "Package {package_id}: held back to {to_version} (selected {from_version}) because {reason}",
                    member_id,
                    new_version,
                    previous_version,
                    reason);
            }
            else
            {
                _logger.LogInformation(
                    "Package {package_id}: raised to {to_version} (selected {from_version}) because {reason}",
                    member_id,
                    new_version,
                    previous_version,
                    reason);
            }
        }
    }

    private void MoveUnitToCurrentPins(string package_id, string reason)
    {
        // Puts every member back on its current pin, or drops its target when it has none.
        foreach (string member_id in GetUnitMembers(package_id))
        {
            PackagePin pin = _pins[member_id];
            string? previous_version = _target_versions.GetValueOrDefault(member_id);
            // Even a revert to the current pin counts as held back and blocks later raises of the
            // unit.
            _held_back.Add(member_id);

            if (pin.CurrentVersion == Unpinned)
            {
                // Once its target is removed, TryGetVersion fails for the member, and later checks
                // skip it as not restored.
                _target_versions.Remove(member_id);
                _adjustments.Add(new DependencyAdjustment(member_id, previous_version, null, reason));
                _logger.LogWarning(
                    "Package {package_id}: left unpinned (selected {from_version}) because {reason}",
                    member_id,
                    previous_version,
                    reason);
            }
            else
            {
                string new_version = pin.CurrentVersion.ToString();
                _target_versions[member_id] = new_version;
                _adjustments.Add(new DependencyAdjustment(member_id, previous_version, new_version, reason));
                _logger.LogWarning(
                    "Package {package_id}: kept at its current pin {to_version} (selected {from_version}) because {reason}",
                    member_id,
                    new_version,
                    previous_version,
                    reason);
            }
        }
    }

    private void ReportUnresolved(string requirement, string dependency_id, NuGetVersion dependency_version)
    {
        // Fixed versions carry their own source label. Otherwise the version came from a pin in
        // the central package props file.
        string pin_source = _context.FixedVersions.TryGetValue(dependency_id, out FixedPackageVersion? fixed_version)
            ? fixed_version.Source
            : "Directory.Packages.props";
        string message = $"{requirement}, but {dependency_id} is pinned at {dependency_version} ({pin_source})";
        // HashSet.Add returns false for a duplicate, so the same conflict found in later rounds is
        // logged only once.
        if (!_reported_violations.Add(message))
            return;

        _logger.LogWarning(
            "Unresolved dependency conflict: {message}. Neither side can move in this run; restore reports NU1109/NU1605 (pin below the minimum) or NU1608 (pin above the range)",
            message);
    }

    // A package can be raised only when it is pinned here and no member of its unit
    // was held back.
    private bool CanRaise(string package_id)
        => _pins.ContainsKey(package_id) &&
           GetUnitMembers(package_id).All(member_id => !_held_back.Contains(member_id));

    private bool IsMovedInThisRun(string package_id)
    {
        if (!_pins.ContainsKey(package_id))
            return false;

        // True when any member's effective version differs from its current pin. A member whose
        // target was removed has no version and counts as unmoved.
        return GetUnitMembers(package_id).Any(member_id =>
            TryGetVersion(member_id, out NuGetVersion? version) && version != _pins[member_id].CurrentVersion);
    }

    /// <summary>
    /// An id outside every repository group becomes a unit of one.
    /// </summary>
    private string[] GetUnitMembers(string package_id)
        => _unit_members.GetValueOrDefault(package_id) ?? new[] { package_id };

    private bool TryGetVersion(string package_id, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out NuGetVersion? version)
    {
        // Fixed versions win over targets, which matches the way the constructor drops pins for
        // fixed ids.
        if (_context.FixedVersions.TryGetValue(package_id, out FixedPackageVersion? fixed_version))
        {
            version = fixed_version.Version;
            return true;
        }

        if (_target_versions.TryGetValue(package_id, out string? target_version) &&
            NuGetVersion.TryParse(target_version, out version) &&
            version != Unpinned)
        {
            return true;
        }

        version = null;
        return false;
    }

    private static bool IsBelowMinimum(VersionRange range, NuGetVersion version)
    {
        // A range without a minimum never counts as below, so such violations cannot be fixed by
        // raising.
        if (!range.HasLowerBound)
            return false;

        // The default comparer ignores build metadata. An exclusive minimum equal to the version
        // also counts as below, as in version 2.0 against (2.0, ).
        int comparison = VersionComparer.Default.Compare(version, range.MinVersion!);
        return comparison < 0 || (comparison == 0 && !range.IsMinInclusive);
    }

    private Task<IReadOnlyList<PackageDependency>> GetDependenciesAsync(string package_id, NuGetVersion version, CancellationToken cancellation_token)
    {
        // The normalized string makes 1.0 and 1.0.0 share one entry. The load keeps the token of
        // whichever caller created the entry.
        Lazy<Task<IReadOnlyList<PackageDependency>>> lazy_task = _dependencies.GetOrAdd(
            package_id + "/" + version.ToNormalizedString(),
            _ => new Lazy<Task<IReadOnlyList<PackageDependency>>>(() => LoadDependenciesAsync(package_id, version, cancellation_token)));

        return lazy_task.Value;
    }

    // Dependencies of the groups nearest to the project's target frameworks; ranges that
    // accept every version are skipped.
    private async Task<IReadOnlyList<PackageDependency>> LoadDependenciesAsync(string package_id, NuGetVersion version, CancellationToken cancellation_token)
    {
        IReadOnlyList<PackageDependencyGroup> groups = await _feed.GetDependencyGroupsAsync(package_id, version, cancellation_token);
        if (groups.Count == 0)
            return Array.Empty<PackageDependency>();

        // With no target frameworks, all groups are merged. Otherwise the nearest group is taken
        // per framework, frameworks without a match are dropped by OfType, and Distinct avoids
        // counting a group twice when several frameworks pick it.
        IEnumerable<PackageDependencyGroup> relevant_groups = _context.TargetFrameworks.Count == 0
            ? groups
            : _context.TargetFrameworks
                .Select(framework => NuGetFrameworkUtility.GetNearest(groups, framework, group => group.TargetFramework))
                .OfType<PackageDependencyGroup>()
                .Distinct();

        // A missing range or VersionRange.All accepts every version and could never be violated.
        return [.. relevant_groups
            .SelectMany(group => group.Packages)
            .Where(dependency => dependency.VersionRange is not null && !dependency.VersionRange.Equals(VersionRange.All))];
    }

    private Task<IReadOnlyList<NuGetVersion>> GetAvailableVersionsAsync(string package_id, bool include_prerelease, CancellationToken cancellation_token)
    {
        // The first caller's prerelease flag and token start the feed request, and later callers
        // with the same key reuse its task.
        Lazy<Task<IReadOnlyList<NuGetVersion>>> lazy_task = _available_versions.GetOrAdd(
            $"{package_id}/{include_prerelease}",
            _ => new Lazy<Task<IReadOnlyList<NuGetVersion>>>(
                () => _feed.GetVersionsAsync(package_id, include_prerelease, cancellation_token)));

        return lazy_task.Value;
    }
}
