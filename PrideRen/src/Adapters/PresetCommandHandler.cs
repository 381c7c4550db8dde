/*
 * Applies preset automations when the power state from the event source changes. The constructor
 * registers OnPowerChanged, subscribes the source, and records the starting state and low-battery
 * flag. Each later reading that differs from the last one is turned into a transition, and any
 * transition is chained onto the pending task under a lock, so automations apply one after
 * another. A run looks up the automation for its transition, finds the preset by id and applies
 * it, logging a missing preset or a failure. After Dispose, runs that have not yet started skip
 * their work.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using PrideRen.Core.Abstractions;
using PrideRen.Core.Models;
using StringTables;

namespace Adapters;

internal sealed partial class PresetCommandHandler : IDisposable
{
     private readonly PrideRen.Core.Models.AppSettings settings;

     private readonly IDisplayEventSource source;

     private readonly Func<PrideRen.Core.Models.Preset, Task> applyPreset;

     private readonly ILocalLog log;

     private readonly object gate;

     private PowerState2 lastState;

     private bool wasAboveLowBattery;

     private Task pending;

     private bool disposed;

     public PresetCommandHandler(PrideRen.Core.Models.AppSettings settings, IDisplayEventSource source, Func<PrideRen.Core.Models.Preset, Task> applyPreset, ILocalLog log)
     {
          this.gate = new object();
          this.lastState = new PowerState2(DisplayEventKind.Connected, default(int?));
          this.pending = Task.CompletedTask;
          this.settings = settings;
          this.source = source;
          this.applyPreset = applyPreset;
          this.log = log;
          // The handler is attached before Refresh subscribes to system events, so every
          // notification reaches it. lastState is then replaced with a live reading.
          this.source.AddChangedHandler(this.OnPowerChanged);
          this.source.Refresh();
          this.lastState = this.source.Current;
          this.wasAboveLowBattery = this.IsAboveLowBattery(this.lastState);
     }

     private void OnPowerChanged(PowerState2 state)
     {
          // In the power source shown, Connected stands for an unknown line status. Such readings
          // are dropped without updating lastState, and identical readings are dropped as
          // duplicates.
          if (this.disposed || state.LineStatus == DisplayEventKind.Connected || state == this.lastState)
          {
               return;
          }
          var previous = this.lastState;
          this.lastState = state;
          var transition = this.DetectTransition(previous, state);
          if (!transition.HasValue)
          {
               return;
          }
          lock (this.gate)
          {
               // Each run receives the previous pending task and awaits it first, which forms a
               // chain. The lock keeps two concurrent notifications from both chaining onto the
               // same task.
               this.pending = this.RunAutomationAsync(this.pending, transition.Value);
          }
     }

     private bool IsAboveLowBattery(PowerState2 state)
     {
          var threshold = this.GetLowBatteryThreshold();
          // Disconnected counts as above the threshold. Changed counts only when a known
          // percentage is strictly greater than the threshold, so 20 at a threshold of 20 is not
          // above it.
          if (state.LineStatus == DisplayEventKind.Disconnected)
          {
               return true;
          }
          if (state.LineStatus == DisplayEventKind.Changed && state.BatteryPercent is int percent)
          {
               return percent > threshold;
          }
          return false;
     }

     private int GetLowBatteryThreshold()
     {
          return AutomationSettings.NormalizeLowBatteryThreshold((AutomationSettings.FindAutomation<LowBatteryAutomationTrigger>(this.settings)?.Trigger as LowBatteryAutomationTrigger)?.ThresholdPercent);
     }

     private async Task RunAutomationAsync(Task previous, PowerState transition)
     {
          try
          {
               // A failure in the earlier run is swallowed so it cannot block later transitions; a
               // run's own errors are logged below.
               await previous.ConfigureAwait(false);
          }
          catch
          {
          }

          if (this.disposed)
          {
               return;
          }

          try
          {
               // Off selects the battery automation, On selects the low-battery automation, and
               // any other transition selects the AC power automation. When no enabled automation
               // is found, the run ends quietly.
               Guid? presetId = transition switch
               {
                    PowerState.Off => AutomationSettings.FindEnabledAutomation<BatteryAutomationTrigger>(this.settings)?.PresetId,
                    PowerState.On => AutomationSettings.FindEnabledAutomation<LowBatteryAutomationTrigger>(this.settings)?.PresetId,
                    _ => AutomationSettings.FindEnabledAutomation<AcPowerAutomationTrigger>(this.settings)?.PresetId,
               };

               if (!presetId.HasValue)
               {
                    return;
               }

               var preset = this.settings.Presets.FirstOrDefault(candidate => candidate.Id == presetId.Value);

               if (preset is null)
               {
                    this.log.Information(StringTable.LoadString3893(), StringTable.LoadString3894() + presetId.Value + StringTable.LoadString3895() + DescribeTransition(transition) + StringTable.LoadString3896());
                    return;
               }

               this.log.Information(StringTable.LoadString3893(), StringTable.LoadString3897() + DescribeTransition(transition) + StringTable.LoadString3898() + preset.Name + StringTable.K());

               await this.applyPreset(preset).ConfigureAwait(false);
          }
          catch (Exception ex)
          {
               this.log.Error(StringTable.LoadString3893(), StringTable.LoadString3897() + DescribeTransition(transition) + StringTable.LoadString3899(), ex);
          }
     }

     private static string DescribeTransition(PowerState transition)
     {
          return transition switch
          {
               PowerState.Off => StringTable.aEs(),
               PowerState.On => StringTable.aES(),
               _ => StringTable.aET(),
          };
     }

     /// <summary>
     /// Returns the tail of the chain under the same lock, so awaiting it waits for every run
     /// queued so far.
     /// </summary>
     internal Task Pending
     {
          get
          {
               lock (this.gate)
               {
                    return this.pending;
               }
          }
     }

     public void Dispose()
     {
          if (this.disposed)
          {
               return;
          }
          this.disposed = true;
          this.source.RemoveChangedHandler(this.OnPowerChanged);
          this.source.Dispose();
     }
}
