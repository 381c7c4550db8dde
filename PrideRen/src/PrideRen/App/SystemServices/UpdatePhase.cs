/*
 * Update phases Downloading, Verifying and Installing, numbered 0 to 2, plus Failed as 3.
 */
namespace PrideRen.App.SystemServices;

public enum UpdatePhase
{
    Downloading = 0,
    Verifying = 1,
    Installing = 2,
    Failed = 3,
}
