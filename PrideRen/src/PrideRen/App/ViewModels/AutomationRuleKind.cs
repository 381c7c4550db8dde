/*
 * Ten automation rule kinds, from battery and power through session, resume, display, schedule,
 * idle and application, numbered 0 to 9.
 */
namespace PrideRen.App.ViewModels;

public enum AutomationRuleKind
{
    Battery = 0,
    AcPower = 1,
    LowBattery = 2,
    SessionLock = 3,
    SessionUnlock = 4,
    Resume = 5,
    DisplaySet = 6,
    Schedule = 7,
    Idle = 8,
    Application = 9,
}
