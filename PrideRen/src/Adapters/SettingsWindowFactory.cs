/*
 * Shows one reused on-screen display window that lists monitor entries, and hides it 1.5 seconds
 * after the latest call. Because the timer restarts on every call, the display stays up while
 * updates keep arriving. An empty list is ignored, and Dispose closes the window.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using PrideRen.App.Views;

namespace Adapters;

internal sealed class SettingsWindowFactory : IDisposable
{
     private readonly DispatcherTimer hideTimer;
     private OsdWindow? window;

     public SettingsWindowFactory()
     {
          this.hideTimer = new DispatcherTimer
          {
               Interval = TimeSpan.FromMilliseconds(1500d)
          };
          this.hideTimer.Tick += this.OnHideTimerTick;
     }

     public void ShowOsd(IReadOnlyList<global::PrideRen.App.SystemServices.OsdMonitorEntry> entries)
     {
          if (entries.Count == 0)
          {
               return;
          }
          this.window ??= new OsdWindow();
          this.window.DataContext = entries;
          this.window.ShowNearBottom();
          this.hideTimer.Stop();
          this.hideTimer.Start();
     }

     public void Dispose()
     {
          this.hideTimer.Stop();
          this.window?.Close();
     }

     private void OnHideTimerTick(object? sender, EventArgs e)
     {
          this.hideTimer.Stop();
          // The window is hidden rather than closed, so the next ShowOsd can reuse it.
          this.window?.Hide();
     }
}
