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
}
