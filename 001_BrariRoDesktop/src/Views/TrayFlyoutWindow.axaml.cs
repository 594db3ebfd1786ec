/*
 * Shows a fixed-width window at the bottom-right corner of the primary screen's working area and
 * hides it when it loses focus. Visibility changes are copied into the view model's IsFlyoutOpen
 * flag. When layout produces a height that differs from the cached one by a pixel or more, the
 * window is moved so its bottom edge stays one margin above the working area's bottom.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using BrariRo.Desktop.ViewModels;
using System.Linq;

namespace BrariRo.Desktop.Views;

public partial class TrayFlyoutWindow : Window
{
    private const int EdgeMargin = 12;
    private double _cachedHeight = 460; // initial estimate, updated from layout
    private const double KnownWidth = 280;
    /// <summary>
    /// True only while ShowNearTray runs, so the Deactivated handler does not hide the window while
    /// it is being shown.
    /// </summary>
    private bool _positioning;

    public TrayFlyoutWindow()
    {
        InitializeComponent();

        Deactivated += (_, _) =>
        {
            if (_positioning)
                return;

            Hide();
            if (DataContext is TrayFlyoutViewModel vm)
                vm.IsFlyoutOpen = false;
        };

        PropertyChanged += (_, e) =>
        {
            if (e.Property == IsVisibleProperty && DataContext is TrayFlyoutViewModel vm)
                vm.IsFlyoutOpen = IsVisible;
        };

        // Track height changes: when content grows,
        // re-position the window upward so it stays above the taskbar.
        LayoutUpdated += OnLayoutUpdated;
    }

    private void OnLayoutUpdated(object? sender, EventArgs e)
    {
        if (!IsVisible)
            return;
        var actualH = Bounds.Height;
        if (actualH <= 0)
            return;
        // Ignores sub-pixel changes, so the window is not moved for rounding differences.
        if (Math.Abs(actualH - _cachedHeight) < 1)
            return;

        _cachedHeight = actualH;
        Position = CalculatePosition();
    }

    public void ShowNearTray()
    {
        _positioning = true;
        try
        {
        Position = CalculatePosition();
        Show();
        Activate();

        if (DataContext is TrayFlyoutViewModel vm)
            vm.IsFlyoutOpen = true;
        }
        finally
        {
        _positioning = false;
        }
    }

    private PixelPoint CalculatePosition()
    {
        var screen = Screens.Primary ?? Screens.All.FirstOrDefault();
        if (screen == null)
            return default;

        var wa = screen.WorkingArea;
        var scale = screen.Scaling;

        // Use cached height for correct bottom positioning
        var x = (int)(wa.Right - KnownWidth * scale - EdgeMargin * scale);
        var y = (int)(wa.Bottom - _cachedHeight * scale - EdgeMargin * scale);
        return new PixelPoint(x, y);
    }
}
