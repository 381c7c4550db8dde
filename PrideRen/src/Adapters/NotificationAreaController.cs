/*
 * Shows an identify overlay for each monitor whose route key matches a screen device name, then
 * closes all of them after a fixed 1.8-second timer. Every ShowIdentify call stops the timer and
 * closes earlier overlays first, so repeated calls never stack windows. The tick handler and
 * Dispose use the same close-and-clear step.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Windows.Threading;
using PrideRen.App.ViewModels;
using PrideRen.App.Views;

namespace Adapters;

internal sealed class NotificationAreaController : IDisposable
{
     private const int IdentifyDurationMs = 1800;
     private readonly DispatcherTimer hideTimer;
     private readonly List<IdentifyWindow> windows = [];

     public NotificationAreaController()
     {
          this.hideTimer = new DispatcherTimer
          {
               Interval = TimeSpan.FromMilliseconds(1800d)
          };
          this.hideTimer.Tick += this.OnHideTimerTick;
     }

     public void ShowIdentify(IReadOnlyList<MonitorItemViewModel> monitors)
     {
          this.hideTimer.Stop();
          this.CloseWindows();
          var screens = Screen.AllScreens;
          foreach (var monitor in monitors)
          {
               // Device names are compared case-insensitively, and a monitor with no matching
               // screen is skipped.
               var screen = Array.Find(screens, (candidate => string.Equals(candidate.DeviceName, monitor.Snapshot.RouteKey, StringComparison.OrdinalIgnoreCase)));
               if (screen is not {})
               {
                    continue;
               }
               var window = new IdentifyWindow();
               window.ShowOn(monitor.WindowsDisplayNumber, monitor.Name, screen.Bounds);
               this.windows.Add(window);
          }
          // The timer starts only when at least one overlay opened, so an empty or unmatched list
          // leaves nothing running.
          if (this.windows.Count > 0)
          {
               this.hideTimer.Start();
          }
     }

     private void CloseWindows()
     {
          foreach (var window in this.windows)
          {
               window.Close();
          }
          this.windows.Clear();
     }

     public void Dispose()
     {
          this.hideTimer.Stop();
          this.CloseWindows();
     }

     private void OnHideTimerTick(object? sender, EventArgs e)
     {
          this.hideTimer.Stop();
          this.CloseWindows();
     }
}
