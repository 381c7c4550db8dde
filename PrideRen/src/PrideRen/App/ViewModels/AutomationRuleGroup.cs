/*
 * Splits automation rules into two groups, Event as 0 and Condition as 1.
 */
namespace PrideRen.App.ViewModels;

public enum AutomationRuleGroup
{
    Event = 0,
    Condition = 1,
}
