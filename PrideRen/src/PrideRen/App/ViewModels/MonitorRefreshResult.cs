/*
 * Three outcomes of a monitor refresh, Failed, Empty and Usable, numbered 0 to 2.
 */
namespace PrideRen.App.ViewModels;

public enum MonitorRefreshResult
{
    Failed = 0,
    Empty = 1,
    Usable = 2,
}
