namespace PrideRen.Core.Models;

public sealed record ApplicationIdentity(string ExecutableName, string ExecutablePath);

public sealed record ApplicationCandidate(ApplicationIdentity Identity, string DisplayName);

public sealed record ForegroundApplicationResolution(ForegroundApplicationResolutionKind Kind, ApplicationIdentity Application);
