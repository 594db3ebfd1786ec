/*
 * Runs the system tray icon for the main view model. A one-second UI-thread timer rewrites the
 * tooltip with the current download and upload rates, formatted by UnitFormatService. Clicking the
 * icon shows or hides a flyout window bound to the view model's TrayFlyout. ShowMainWindow does
 * nothing until SetMainWindow has supplied a window. Dispose stops the timer and closes the
 * flyout.
 */
using System;
using Avalonia.Controls;
using Avalonia.Threading;
using BrariRo.Desktop.ViewModels;
using BrariRo.Desktop.Views;

namespace BrariRo.Desktop.Services
{
    /// <summary>
    /// Lifecycle + periodic refresh for the system tray icon and its flyout window.
    /// </summary>
    public sealed class TrayIconService : IDisposable
    {
        private readonly TrayIcon _icon;
        private readonly DispatcherTimer _timer;
        private readonly MainWindowViewModel _vm;
        private readonly TrayFlyoutWindow _flyout;
        private Window? _mainWindow;

        public TrayIconService(MainWindowViewModel vm, TrayIcon icon)
        {
            _vm = vm;
            _icon = icon;
            _flyout = new TrayFlyoutWindow { DataContext = vm.TrayFlyout };

            // Started in the constructor, so tooltip updates begin before any other member is
            // called.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += OnTick;
            _timer.Start();

            _icon.Clicked += (_, _) => ToggleFlyout();
        }

        public void SetMainWindow(Window window) => _mainWindow = window;

        private void OnTick(object? sender, EventArgs e)
        {
            var inFmt  = UnitFormatService.Instance.FormatRate(_vm.InBytesPerSec);
            var outFmt = UnitFormatService.Instance.FormatRate(_vm.OutBytesPerSec);
            // Picks up bits/bytes mode changes on the next tick without subscribing to
            // UnitChanged.
            _icon.ToolTipText = $"BrariRo\n↓ {inFmt}  ↑ {outFmt}";
        }

        private void ToggleFlyout()
        {
            // Hiding clears IsFlyoutOpen here; the show branch does not set that flag in this
            // method.
            if (_flyout.IsVisible) { _flyout.Hide(); _vm.TrayFlyout.IsFlyoutOpen = false; return; }
            _flyout.ShowNearTray();
        }

        public void ShowMainWindow()
        {
            if (_mainWindow is null) return;
            _mainWindow.Show();
            // Restores a minimized window before activating it, so Activate brings back a visible
            // window.
            _mainWindow.WindowState = WindowState.Normal;
            _mainWindow.Activate();
        }

        public void Dispose()
        {
            _timer.Stop();
            _flyout.Close();
        }
    }
}
