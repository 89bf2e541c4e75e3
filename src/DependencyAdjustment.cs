namespace NugetUpdate;

/// <summary>
/// A change that the dependency check made to a selected target version.
/// </summary>
/// <param name="PackageId">The NuGet package id.</param>
/// <param name="FromVersion">The target selected before the change.</param>
/// <param name="ToVersion">The new target, or null when the target was dropped.</param>
/// <param name="Reason">The requirement that asked for the change, as recorded in the log.</param>
public sealed record DependencyAdjustment(
    string PackageId,
    string FromVersion,
    string ToVersion,
    string Reason);
