namespace NugetUpdate;

/// <summary>
/// A lowered indirect dependency constraint written back to the root project file.
/// </summary>
/// <param name="PackageId">The NuGet package id.</param>
/// <param name="FromVersion">The previously fixed version.</param>
/// <param name="ToVersion">The lowered version required by a chosen direct dependency.</param>
/// <param name="Reason">Human-readable explanation recorded in logs.</param>
public sealed record DependencyAdjustment(
    string PackageId,
    string FromVersion,
    string ToVersion,
    string Reason);
