/*
 * Pairs a monitor name with a value clamped to 0–100 for a 72-unit bar and a percentage caption.
 */
using System;

namespace PrideRen.App.SystemServices;

internal sealed record OsdMonitorEntry(string Name, int Value)
{
     private const double BarMaxWidth = 72d;

     public double BarWidth => Math.Clamp(this.Value, 0, 100) / 100d * 72d;

     public string ValueCaption => $"{Math.Clamp(this.Value, 0, 100)}%";
}
