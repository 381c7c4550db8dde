using PrideRen.Core.Models;

namespace PrideRen.Core.Abstractions;

/// <summary>
/// Resolves the foreground application and lists or describes candidate executables.
/// </summary>
public interface IApplicationProcessProvider
{
    ForegroundApplicationResolution ResolveForegroundApplication();

    IReadOnlyList<ApplicationCandidate> GetRunningApplications();

    ApplicationCandidate DescribeExecutable(string executablePath);

    /// <summary>
    /// One candidate per process that owns a window, used to repair window placements saved under
    /// an older packaged-application path. A provider that can't list windows offers none.
    /// </summary>
    IReadOnlyList<ApplicationCandidate> GetWindowPlacementRepairCandidates() => [];
}
