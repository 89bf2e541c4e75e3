namespace NugetUpdate;

using NuGet.Packaging;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;

/// <summary>
///   Describes how latest package versions are combined, including the repositories grouping and the
///   newest version each package needs so all dependencies resolve together.
/// </summary>
/// <param name="AllowMajorUpdate">
///   Whether to update a package to a new major version when the specified criteria allow it.
/// </param>
/// <param name="GroupByRepository">
///   Whether packages from the same repository should be grouped and updated to a common version.
/// </param>
/// <param name="AllowDowngrade">
///   Whether a package may move to a version below the one currently in use.
/// </param>
/// <param name="SkipDependencyCheck">
///   Whether to skip the dependency resolution step entirely.
/// </param>
public sealed record VersionSelectionOptions(
  bool AllowMajorUpdate = false,
  bool GroupByRepository = false,
  bool AllowDowngrade = false,
  bool SkipDependencyCheck = false);

/// <summary>
///   The result of combining latest package versions.
/// </summary>
/// <param name="TargetVersions">
///   The final version to which each package should be updated, keyed by package id.
/// </param>
/// <param name="RepositoryGroups">
///   The repositories grouping that was used.
/// </param>
/// <param name="DependencyAdjustments">
///   The adjustments made so dependencies resolve together.
/// </param>
public sealed record VersionSelectionResult(
  IReadOnlyDictionary<string, string> TargetVersions,
  IReadOnlyList<RepositoryGroupSelection> RepositoryGroups,
  IReadOnlyList<DependencyAdjustment> DependencyAdjustments);

/// <summary>
///   The newest version at which every package in a repository group can be updated together.
/// </summary>
/// <param name="RepositoryUrl">
///   The repository the packages belong to or <see langword="null"/> for packages without one.
/// </param>
/// <param name="PackageIds">
///   The packages belonging to the group.
/// </param>
/// <param name="TargetVersion">
///   The selected version, the newest candidate that every member has, or <see langword="null"/> if
///   there is none.
/// </param>
/// <param name="PackageIdsLackingCandidate">
///   The members that lack the newest candidate, when no common version exists.
/// </param>
/// <param name="NewestCandidate">
///   The newest candidate of any member, or <see langword="null"/> if no member has one.
/// </param>
public sealed record RepositoryGroupSelection(
  string? RepositoryUrl,
  IReadOnlyList<string> PackageIds,
  NuGetVersion? TargetVersion,
  IReadOnlyList<string> PackageIdsLackingCandidate,
  NuGetVersion? NewestCandidate);
