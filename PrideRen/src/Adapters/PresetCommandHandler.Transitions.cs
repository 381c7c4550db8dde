using PrideRen.Core.Models;

namespace Adapters;

internal sealed partial class PresetCommandHandler
{
    /// <summary>
    /// Reads a power change as the automation it starts. In PowerState2, Changed means on battery,
    /// Disconnected means on AC power and Connected means unknown. The charge falling on battery
    /// from above the low-battery threshold to at or below it gives On (the low-battery preset)
    /// when an enabled low-battery automation exists; AC counts as above, so unplugging at a low charge
    /// counts too. Otherwise a move from AC to battery gives Off (the battery preset) and one from
    /// battery to AC gives Dimmed (the AC preset). A move from the unknown state only learns the
    /// state and gives null.
    /// </summary>
    private PowerState? DetectTransition(PowerState2 previous, PowerState2 current)
    {
        var wasAbove = this.wasAboveLowBattery;
        var isAbove = this.IsAboveLowBattery(current);
        var onBattery = current.LineStatus == DisplayEventKind.Changed;
        // An unknown charge on battery keeps the last known side of the threshold.
        if (!onBattery || current.BatteryPercent.HasValue)
        {
            this.wasAboveLowBattery = isAbove;
        }

        if (onBattery && current.BatteryPercent.HasValue && wasAbove && !isAbove &&
            AutomationSettings.FindEnabledAutomation<LowBatteryAutomationTrigger>(this.settings) is not null)
        {
            return PowerState.On;
        }

        if (previous.LineStatus == DisplayEventKind.Connected || previous.LineStatus == current.LineStatus)
        {
            return null;
        }

        return onBattery ? PowerState.Off : PowerState.Dimmed;
    }
}
