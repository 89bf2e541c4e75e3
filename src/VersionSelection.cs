namespace NugetUpdate;

using NuGet.Packaging;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;

/// <summary>
///   Describes how latest package versions are combined, including the repositories grouping and the
///   newest <see cref="NugetPackage.Version">version</see> each package needs so all dependencies resolve together.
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
///   Selects the newest <see cref="NugetPackage.Version">version</see> at which every package in a
///   group can be updated together.
/// </summary>
/// <param name="RepositoryUrl">
///   The repository the packages belong to or <see langword="null"/> for packages without one.
/// </param>
/// <param name="PackageIds">
///   The packages belonging to the group.
/// </param>
/// <param name="TargetVersion">
///   The selected version, the highest version below for which all packages have a newer version or
///   <see langword="null"/> if a common version could not be determined.
/// </param>
/// <param name="PackageIdsLackingCandidate">
///   The packages that could not be grouped into the selected version (when it is not the highest common one).
/// </param>
/// <param name="NewestCandidate">
///   The highest versions for which the packages have a newer version (if it could be determined).
/// </param>
public sealed record RepositoryGroupSelection(
  string? RepositoryUrl,
  IReadOnlyList<string> PackageIds,
  NuGetVersion? TargetVersion,
  IReadOnlyList<string> PackageIdsLackingCandidate,
  NuGetVersion? NewestCandidate);
