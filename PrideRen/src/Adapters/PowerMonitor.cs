/*
 * Reads the machine's AC line and battery state and reports changes to registered handlers.
 * Handlers are kept in one combined delegate that is updated with a compare-and-swap loop, so
 * concurrent adds and removes cannot lose entries. Refresh subscribes once to the system
 * power-mode event, and Dispose unsubscribes. Only StatusChange notifications trigger a fresh
 * read, which is passed to every handler. Current performs a new read each time rather than
 * returning a cached value.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Adapters;
using Microsoft.Win32;

namespace Adapters
{
     internal readonly record struct PowerState2(DisplayEventKind LineStatus, int? BatteryPercent);
}

namespace PowerEvents
{
     internal sealed class PresetCommandRouter : IDisplayEventSource, IDisposable
     {
          private bool subscribed;

          private Action<PowerState2>? changed;

          public PowerState2 Current => ReadPowerState();

          public void AddChangedHandler(Action<PowerState2> handler)
          {
               // The loop retries until no other thread replaced the delegate between the read and
               // the swap. CompareExchange returns the value it found, and that value equals
               // observed only when the new delegate was stored.
               var current = this.changed;

               Action<PowerState2>? observed;

               do
               {
                    observed = current;
                    var combined = (Action<PowerState2>?)Delegate.Combine(observed, handler);
                    current = Interlocked.CompareExchange(ref this.changed, combined, observed);
               }
               while (!ReferenceEquals(current, observed));
          }

          public void RemoveChangedHandler(Action<PowerState2> handler)
          {
               var current = this.changed;

               Action<PowerState2>? observed;

               do
               {
                    observed = current;
                    // Removing a handler that was never added leaves the delegate unchanged, and
                    // removing the last one yields null.
                    var remaining = (Action<PowerState2>?)Delegate.Remove(observed, handler);
                    current = Interlocked.CompareExchange(ref this.changed, remaining, observed);
               }
               while (!ReferenceEquals(current, observed));
          }

          public void Refresh()
          {
               if (this.subscribed)
               {
                    return;
               }
               SystemEvents.PowerModeChanged += this.OnPowerModeChanged;
               this.subscribed = true;
          }

          private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
          {
               if (e.Mode == PowerModes.StatusChange)
               {
                    this.changed?.Invoke(ReadPowerState());
               }
          }

          private static PowerState2 ReadPowerState()
          {
               var status = SystemInformation.PowerStatus;
               // Line status is carried in display event kinds: Offline becomes Changed, Online
               // becomes Disconnected, and Unknown or any other value becomes Connected.
               var lineStatus = status.PowerLineStatus switch
               {
                    PowerLineStatus.Offline => DisplayEventKind.Changed,
                    PowerLineStatus.Online => DisplayEventKind.Disconnected,
                    _ => DisplayEventKind.Connected,
               };
               var fraction = status.BatteryLifePercent;
               int? percent;
               // A fraction that is NaN, infinite or outside 0 to 1 gives no percentage; the
               // negated comparisons also reject NaN. Otherwise the value is rounded away from
               // zero, so 0.125 gives 12.5 and then 13.
               if (!float.IsFinite(fraction) || !(fraction >= 0f) || !(fraction <= 1f))
               {
                    percent = null;
               }
               else
               {
                    percent = (int)Math.Round((double)(fraction * 100f), MidpointRounding.AwayFromZero);
               }
               return new PowerState2(lineStatus, percent);
          }

          public void Dispose()
          {
               if (!this.subscribed)
               {
                    return;
               }
               SystemEvents.PowerModeChanged -= this.OnPowerModeChanged;
               this.subscribed = false;
          }
     }
}
