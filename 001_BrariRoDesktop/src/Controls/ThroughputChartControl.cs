/*
 * Draws a live chart of two throughput series on a shared, auto-scaled vertical axis. Optional
 * CPU, memory and GPU series use a fixed 0–100 scale, and an optional latency series uses its own
 * millisecond scale. Every series places sample i at x = width * i / (totalCount - 1), where
 * totalCount is the length of the longer throughput list, so all layers line up. Render paints its
 * layers in a fixed order. The pointer handlers only store the hover position and request a
 * repaint. A press turns the pointer's X into a sample index and raises SampleClicked. Property
 * changes, theme changes, and IP lookups that resolve while the pointer hovers all trigger a
 * repaint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using BrariRo.Desktop.Services;
using BrariRo.Desktop.ViewModels;

namespace BrariRo.Desktop.Controls;

/// <summary>
/// Lightweight chart that renders throughput, optional hardware usage and latency series,
/// anomaly markers, a hover detail card and a scrub marker while paused.
/// </summary>
public sealed class ThroughputChartControl : Control
{
    /// <summary>
    /// The download-side rate series. Its length, together with OutValues, sets totalCount, which
    /// is the number of x slots that every other series is spread across. Values are scaled against
    /// maxRate in Render and formatted through FormatRate in the labels and the card.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyList<double>> InValuesProperty =
        AvaloniaProperty.Register<ThroughputChartControl, IReadOnlyList<double>>(nameof(InValues), Array.Empty<double>());

    public static readonly StyledProperty<IReadOnlyList<double>> OutValuesProperty =
        AvaloniaProperty.Register<ThroughputChartControl, IReadOnlyList<double>>(nameof(OutValues), Array.Empty<double>());

    /// <summary>
    /// CpuValues, MemoryValues and GpuValues are percentages. They are always clamped to 0..100 and
    /// drawn against that fixed range, whatever the throughput scale is.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyList<double>> CpuValuesProperty =
        AvaloniaProperty.Register<ThroughputChartControl, IReadOnlyList<double>>(nameof(CpuValues), Array.Empty<double>());

    public static readonly StyledProperty<IReadOnlyList<double>> MemoryValuesProperty =
        AvaloniaProperty.Register<ThroughputChartControl, IReadOnlyList<double>>(nameof(MemoryValues), Array.Empty<double>());

    public static readonly StyledProperty<IReadOnlyList<double>> GpuValuesProperty =
        AvaloniaProperty.Register<ThroughputChartControl, IReadOnlyList<double>>(nameof(GpuValues), Array.Empty<double>());

    /// <summary>
    /// A series is drawn only when its Show flag is set and its list is non-empty. The flag alone
    /// still adds the matching row to the hover card, using frame data or 0 when the list is empty.
    /// </summary>
    public static readonly StyledProperty<bool> ShowCpuProperty =
        AvaloniaProperty.Register<ThroughputChartControl, bool>(nameof(ShowCpu), false);

    public static readonly StyledProperty<bool> ShowMemoryProperty =
        AvaloniaProperty.Register<ThroughputChartControl, bool>(nameof(ShowMemory), false);

    public static readonly StyledProperty<bool> ShowGpuProperty =
        AvaloniaProperty.Register<ThroughputChartControl, bool>(nameof(ShowGpu), false);

    /// <summary>
    /// Latency in milliseconds. A negative entry marks a dropped sample: it is left out of the
    /// line, and it gets no scrub or hover dot.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyList<double>> LatencyValuesProperty =
        AvaloniaProperty.Register<ThroughputChartControl, IReadOnlyList<double>>(nameof(LatencyValues), Array.Empty<double>());

    public static readonly StyledProperty<bool> ShowLatencyProperty =
        AvaloniaProperty.Register<ThroughputChartControl, bool>(nameof(ShowLatency), false);

    public static readonly StyledProperty<string> LatencyModeProperty =
        AvaloniaProperty.Register<ThroughputChartControl, string>(nameof(LatencyMode), "UNKNOWN");

    /// <summary>
    /// Telemetry frames used by the hover card and for placing anomaly markers by time. The card
    /// treats them as lined up with the end of InValues, so the last frame belongs to the last
    /// sample.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyList<TelemetryFrame>> DisplayedFramesProperty =
        AvaloniaProperty.Register<ThroughputChartControl, IReadOnlyList<TelemetryFrame>>(nameof(DisplayedFrames), Array.Empty<TelemetryFrame>());

    /// <summary>
    /// Each clip is drawn as a diamond at its own timestamp. It is also matched to a hovered frame
    /// when the two are within 1.5 seconds of each other.
    /// </summary>
    public static readonly StyledProperty<IReadOnlyList<AnomalyClipItemViewModel>> AnomalyClipsProperty =
        AvaloniaProperty.Register<ThroughputChartControl, IReadOnlyList<AnomalyClipItemViewModel>>(nameof(AnomalyClips), Array.Empty<AnomalyClipItemViewModel>());

    public static readonly StyledProperty<string> InLabelProperty =
        AvaloniaProperty.Register<ThroughputChartControl, string>(nameof(InLabel), "Download");

    public static readonly StyledProperty<string> OutLabelProperty =
        AvaloniaProperty.Register<ThroughputChartControl, string>(nameof(OutLabel), "Upload");

    /// <summary>
    /// While paused, a dashed marker is drawn at ScrubFraction times the width. The fraction is
    /// clamped to 0..1, and the default of 1.0 puts the marker on the newest sample at the right
    /// edge.
    /// </summary>
    public static readonly StyledProperty<bool> IsPausedProperty =
        AvaloniaProperty.Register<ThroughputChartControl, bool>(nameof(IsPaused), false);

    public static readonly StyledProperty<double> ScrubFractionProperty =
        AvaloniaProperty.Register<ThroughputChartControl, double>(nameof(ScrubFraction), 1.0d);

    /// <summary>
    /// A shared, semi-transparent gray pen for the four horizontal gridlines. It is static because
    /// it never depends on the theme.
    /// </summary>
    private static readonly IPen GridPen = new Pen(new SolidColorBrush(Color.FromArgb(32, 128, 128, 128)), 1.0);

    public IReadOnlyList<double> InValues
    {
        get => GetValue(InValuesProperty);
        set => SetValue(InValuesProperty, value);
    }

    public IReadOnlyList<double> OutValues
    {
        get => GetValue(OutValuesProperty);
        set => SetValue(OutValuesProperty, value);
    }

    public IReadOnlyList<double> CpuValues
    {
        get => GetValue(CpuValuesProperty);
        set => SetValue(CpuValuesProperty, value);
    }

    public IReadOnlyList<double> MemoryValues
    {
        get => GetValue(MemoryValuesProperty);
        set => SetValue(MemoryValuesProperty, value);
    }

    public IReadOnlyList<double> GpuValues
    {
        get => GetValue(GpuValuesProperty);
        set => SetValue(GpuValuesProperty, value);
    }

    public bool ShowCpu
    {
        get => GetValue(ShowCpuProperty);
        set => SetValue(ShowCpuProperty, value);
    }

    public bool ShowMemory
    {
        get => GetValue(ShowMemoryProperty);
        set => SetValue(ShowMemoryProperty, value);
    }

    public bool ShowGpu
    {
        get => GetValue(ShowGpuProperty);
        set => SetValue(ShowGpuProperty, value);
    }

    public IReadOnlyList<double> LatencyValues
    {
        get => GetValue(LatencyValuesProperty);
        set => SetValue(LatencyValuesProperty, value);
    }

    public bool ShowLatency
    {
        get => GetValue(ShowLatencyProperty);
        set => SetValue(ShowLatencyProperty, value);
    }

    public string LatencyMode
    {
        get => GetValue(LatencyModeProperty);
        set => SetValue(LatencyModeProperty, value);
    }

    public IReadOnlyList<TelemetryFrame> DisplayedFrames
    {
        get => GetValue(DisplayedFramesProperty);
        set => SetValue(DisplayedFramesProperty, value);
    }

    public IReadOnlyList<AnomalyClipItemViewModel> AnomalyClips
    {
        get => GetValue(AnomalyClipsProperty);
        set => SetValue(AnomalyClipsProperty, value);
    }

    public string InLabel
    {
        get => GetValue(InLabelProperty);
        set => SetValue(InLabelProperty, value);
    }

    public string OutLabel
    {
        get => GetValue(OutLabelProperty);
        set => SetValue(OutLabelProperty, value);
    }

    public bool IsPaused
    {
        get => GetValue(IsPausedProperty);
        set => SetValue(IsPausedProperty, value);
    }

    public double ScrubFraction
    {
        get => GetValue(ScrubFractionProperty);
        set => SetValue(ScrubFractionProperty, value);
    }

    /// <summary>
    /// Registers one class handler per property, so that changing any listed property repaints
    /// every instance of this control. A property missing from this list does not cause a repaint
    /// on its own when it changes.
    /// </summary>
    static ThroughputChartControl()
    {
        InValuesProperty.Changed.AddClassHandler<ThroughputChartControl>((c, _) => c.InvalidateVisual());
        OutValuesProperty.Changed.AddClassHandler<ThroughputChartControl>((c, _) => c.InvalidateVisual());
        CpuValuesProperty.Changed.AddClassHandler<ThroughputChartControl>((c, _) => c.InvalidateVisual());
        MemoryValuesProperty.Changed.AddClassHandler<ThroughputChartControl>((c, _) => c.InvalidateVisual());
        GpuValuesProperty.Changed.AddClassHandler<ThroughputChartControl>((c, _) => c.InvalidateVisual());
        ShowCpuProperty.Changed.AddClassHandler<ThroughputChartControl>((c, _) => c.InvalidateVisual());
        ShowMemoryProperty.Changed.AddClassHandler<ThroughputChartControl>((c, _) => c.InvalidateVisual());
        ShowGpuProperty.Changed.AddClassHandler<ThroughputChartControl>((c, _) => c.InvalidateVisual());
        LatencyValuesProperty.Changed.AddClassHandler<ThroughputChartControl>((c, _) => c.InvalidateVisual());
        ShowLatencyProperty.Changed.AddClassHandler<ThroughputChartControl>((c, _) => c.InvalidateVisual());
        LatencyModeProperty.Changed.AddClassHandler<ThroughputChartControl>((c, _) => c.InvalidateVisual());
        DisplayedFramesProperty.Changed.AddClassHandler<ThroughputChartControl>((c, _) => c.InvalidateVisual());
        IsPausedProperty.Changed.AddClassHandler<ThroughputChartControl>((c, _) => c.InvalidateVisual());
        ScrubFractionProperty.Changed.AddClassHandler<ThroughputChartControl>((c, _) => c.InvalidateVisual());
    }

    /// <summary>
    /// Pointer state written by the pointer handlers and read by Render. It is in control
    /// coordinates, and only X is used to pick the hovered sample.
    /// </summary>
    private bool _isHovering;
    private Point _hoverPoint;

    /// <summary>
    /// Raised with the sample index nearest a pointer press. The index is always in
    /// 0..totalCount-1.
    /// </summary>
    public event Action<int>? SampleClicked;

    /// <summary>
    /// Subscribes to two singleton events. Each handler captures only a WeakReference, so the
    /// long-lived services do not keep this control reachable; once the control is collected, the
    /// handlers do nothing. Posting to the UI thread lets these events be raised from any thread.
    /// </summary>
    public ThroughputChartControl()
    {
        var weakSelf = new WeakReference<ThroughputChartControl>(this);
        // A resolved IP lookup only matters while the hover card is visible, because the card is
        // the only place that reads the IP cache. It shows the generic endpoint line until the
        // lookup is cached.
        BrariRo.Desktop.Services.DesktopIpLookupService.Instance.IpResolved += (ip, info) =>
        {
            if (weakSelf.TryGetTarget(out var self) && self._isHovering)
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() => self.InvalidateVisual());
            }
        };

        // Render re-reads every theme colour from ActiveTheme, so requesting a repaint is enough
        // to apply a new theme.
        BrariRo.Desktop.Services.ThemeService.Instance.ThemeChanged += (sender, theme) =>
        {
            if (weakSelf.TryGetTarget(out var self))
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() => self.InvalidateVisual());
            }
        };
    }

    /// <summary>
    /// Entering and moving share the same logic, so every pointer move repaints the whole chart
    /// with the new crosshair position.
    /// </summary>
    protected override void OnPointerEntered(Avalonia.Input.PointerEventArgs e)
    {
        base.OnPointerEntered(e);
        _isHovering = true;
        _hoverPoint = e.GetPosition(this);
        InvalidateVisual();
    }

    protected override void OnPointerMoved(Avalonia.Input.PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        _isHovering = true;
        _hoverPoint = e.GetPosition(this);
        InvalidateVisual();
    }

    /// <summary>
    /// Only the flag is cleared. The stale _hoverPoint stays, but Render ignores it while
    /// _isHovering is false.
    /// </summary>
    protected override void OnPointerExited(Avalonia.Input.PointerEventArgs e)
    {
        base.OnPointerExited(e);
        _isHovering = false;
        InvalidateVisual();
    }

    /// <summary>
    /// Uses the same rounding as the hover snap and the scrub dots, so a click selects the sample
    /// under the crosshair. For example, with width 300 and 61 samples, a click at x=152 gives a
    /// fraction of 0.507, then 0.507*60 = 30.4, which rounds to index 30. It returns early for
    /// fewer than two samples, because the spacing divides by totalCount - 1.
    /// </summary>
    protected override void OnPointerPressed(Avalonia.Input.PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        var bounds = Bounds;
        if (bounds.Width <= 0) return;
        var inVals = InValues;
        var outVals = OutValues;
        int totalCount = Math.Max(inVals.Count, outVals.Count);
        if (totalCount <= 1) return;

        Point p = e.GetPosition(this);
        double fraction = Math.Clamp(p.X / bounds.Width, 0.0, 1.0);
        int sampleIdx = Math.Clamp((int)Math.Round(fraction * (totalCount - 1)), 0, totalCount - 1);
        SampleClicked?.Invoke(sampleIdx);
    }

    /// <summary>
    /// Layers are painted in this order: grid, hardware areas, latency, throughput, scrub marker,
    /// hover crosshair with card, anomaly diamonds, then scale labels. Later layers cover earlier
    /// ones, so throughput sits over the hardware fills and the diamonds sit over the card.
    /// </summary>
    public override void Render(DrawingContext ctx)
    {
        var bounds = Bounds;
        double w = bounds.Width;
        double h = bounds.Height;
        // A control with no size has nothing to draw.
        if (w <= 0 || h <= 0) return;

        var inVals = InValues;
        var outVals = OutValues;
        int totalCount = Math.Max(inVals.Count, outVals.Count);
        // Nothing is drawn when both throughput lists are empty, even if hardware or latency data
        // exists, because totalCount defines the x spacing.
        if (totalCount == 0) return;

        // Falls back to the built-in dark theme when no theme is active.
        var theme = BrariRo.Desktop.Services.ThemeService.Instance.ActiveTheme ?? BrariRo.Desktop.Services.ThemeService.DefaultDark;

        // Each theme colour string is parsed separately. A missing or unparsable value falls back
        // to the fixed colour given here.
        Color dlColor = Color.TryParse(theme.DownloadColor, out var dlc) ? dlc : Color.Parse("#2DA4FF");
        Color ulColor = Color.TryParse(theme.UploadColor, out var ulc) ? ulc : Color.Parse("#FF6B35");
        Color scrubMarkerColor = Color.TryParse(theme.WarningColor, out var smc) ? smc : Color.Parse("#F59E0B");
        Color hoverLineColor = Color.TryParse(theme.AccentColor, out var hlc) ? hlc : Color.Parse("#38BDF8");
        Color cpuColor = Color.TryParse(theme.CpuColor, out var cpc) ? cpc : Color.Parse("#A855F7");
        Color memColor = Color.TryParse(theme.MemoryColor, out var memc) ? memc : Color.Parse("#10B981");
        Color gpuColor = Color.TryParse(theme.GpuColor, out var gpuc) ? gpuc : Color.Parse("#06B6D4");

        // The area fills reuse each line's hue with low alpha (48 of 255 for throughput, 32 for
        // hardware) so that overlapping areas stay readable.
        var dlFill = new SolidColorBrush(Color.FromArgb(48, dlColor.R, dlColor.G, dlColor.B));
        var ulFill = new SolidColorBrush(Color.FromArgb(48, ulColor.R, ulColor.G, ulColor.B));
        var cpuFill = new SolidColorBrush(Color.FromArgb(32, cpuColor.R, cpuColor.G, cpuColor.B));
        var memFill = new SolidColorBrush(Color.FromArgb(32, memColor.R, memColor.G, memColor.B));
        var gpuFill = new SolidColorBrush(Color.FromArgb(32, gpuColor.R, gpuColor.G, gpuColor.B));

        // The latency colour is fixed rather than themed. The card's RTT row uses the same value.
        Color latencyColor = Color.Parse("#F59E0B");
        var latencyFill = new SolidColorBrush(Color.FromArgb(37, latencyColor.R, latencyColor.G, latencyColor.B));
        var latencyPen = new Pen(new SolidColorBrush(latencyColor), 2.0);
        var dlPen = new Pen(new SolidColorBrush(dlColor), 2.0);
        var ulPen = new Pen(new SolidColorBrush(ulColor), 2.0);

        var cpuPen = new Pen(new SolidColorBrush(cpuColor), 1.8);
        var memPen = new Pen(new SolidColorBrush(memColor), 1.8);
        var gpuPen = new Pen(new SolidColorBrush(gpuColor), 1.8);

        var scrubMarkerPen = new Pen(new SolidColorBrush(scrubMarkerColor), 1.5, DashStyle.Dash);
        var hoverLinePen = new Pen(new SolidColorBrush(hoverLineColor), 1.2, DashStyle.Dash);

        // Starting at 1.0 keeps the divisor above zero when every rate is zero. The 10% headroom
        // keeps the peak off the top edge. For example, a peak of 500 gives a maxRate of 550, so
        // the peak sits at about 91% of the height.
        double maxRate = 1.0d;
        foreach (double v in inVals) maxRate = Math.Max(maxRate, v);
        foreach (double v in outVals) maxRate = Math.Max(maxRate, v);
        maxRate *= 1.10d;

        // With i from 1 to 4 the lines fall at 25%, 50%, 75% and 100% of the height; the i=4 line
        // is the top edge.
        for (int i = 1; i <= 4; i++)
        {
            double y = h - (h * i / 4.0);
            ctx.DrawLine(GridPen, new Point(0, y), new Point(w, y));
        }

        // Hardware series are spaced by totalCount rather than by their own length. A hardware
        // list shorter than the throughput lists therefore covers only the left part of the chart.
        if (ShowCpu && CpuValues.Count > 0)
        {
            DrawHardwareSeries(ctx, CpuValues, totalCount, w, h, cpuPen, cpuFill);
        }
        if (ShowMemory && MemoryValues.Count > 0)
        {
            DrawHardwareSeries(ctx, MemoryValues, totalCount, w, h, memPen, memFill);
        }
        if (ShowGpu && GpuValues.Count > 0)
        {
            DrawHardwareSeries(ctx, GpuValues, totalCount, w, h, gpuPen, gpuFill);
        }

        // Compute dedicated latency max mapping so dynamic spikes don't flatten standard throughput graphs
        double maxLatency = Math.Max(50.0, LatencyValues.Where(v => v > 0).DefaultIfEmpty(50.0).Max() * 1.10);

        // maxLatency never drops below 50 ms. For example, a peak of 120 ms gives 132 ms at the
        // top edge, while a peak of 30 ms gives 33 ms, which is raised to 50.
        if (ShowLatency && LatencyValues.Count > 0)
        {
            DrawLatencySeries(ctx, LatencyValues, totalCount, w, h, maxLatency, latencyPen, latencyFill);
        }

        // Both throughput series share maxRate, so their heights can be compared directly. They
        // are drawn after the other series so they stay on top.
        DrawSeries(ctx, inVals, totalCount, w, h, maxRate, dlPen, dlFill);
        DrawSeries(ctx, outVals, totalCount, w, h, maxRate, ulPen, ulFill);

        // The dashed line sits at the exact fraction, while the dots take their values from the
        // nearest rounded sample but keep the line's x. For example, a fraction of 0.5 with 61
        // samples draws at w/2 using sample 30.
        if (IsPaused && totalCount > 1)
        {
            double frac = Math.Clamp(ScrubFraction, 0.0, 1.0);
            double x = w * frac;
            ctx.DrawLine(scrubMarkerPen, new Point(x, 0), new Point(x, h));

            int si = Math.Clamp((int)Math.Round(frac * (totalCount - 1)), 0, totalCount - 1);
            // Each list is bounds-checked on its own, because either throughput list can be
            // shorter than totalCount.
            if (si < inVals.Count)
            {
                double y = h - (h * inVals[si] / maxRate);
                ctx.DrawEllipse(new SolidColorBrush(dlColor), new Pen(Brushes.White, 1.5), new Point(x, y), 4, 4);
            }
            if (si < outVals.Count)
            {
                double y = h - (h * outVals[si] / maxRate);
                ctx.DrawEllipse(new SolidColorBrush(ulColor), new Pen(Brushes.White, 1.5), new Point(x, y), 4, 4);
            }

            // The dots use the same 0..100 clamp as DrawHardwareSeries, so they sit on the drawn
            // line.
            if (ShowCpu && si < CpuValues.Count)
            {
                double y = h - (h * Math.Clamp(CpuValues[si], 0, 100) / 100.0);
                ctx.DrawEllipse(new SolidColorBrush(cpuColor), new Pen(Brushes.White, 1.5), new Point(x, y), 3.5, 3.5);
            }
            if (ShowMemory && si < MemoryValues.Count)
            {
                double y = h - (h * Math.Clamp(MemoryValues[si], 0, 100) / 100.0);
                ctx.DrawEllipse(new SolidColorBrush(memColor), new Pen(Brushes.White, 1.5), new Point(x, y), 3.5, 3.5);
            }
            if (ShowGpu && si < GpuValues.Count)
            {
                double y = h - (h * Math.Clamp(GpuValues[si], 0, 100) / 100.0);
                ctx.DrawEllipse(new SolidColorBrush(gpuColor), new Pen(Brushes.White, 1.5), new Point(x, y), 3.5, 3.5);
            }
            
            // A dropped latency sample (negative value) gets no dot. Its height uses the same
            // clamp and scale as DrawLatencySeries.
            if (ShowLatency && si < LatencyValues.Count && LatencyValues[si] >= 0)
            {
                double y = h - (h * Math.Clamp(LatencyValues[si], 0, maxLatency) / maxLatency);
                ctx.DrawEllipse(new SolidColorBrush(latencyColor), new Pen(Brushes.White, 1.5), new Point(x, y), 4.0, 4.0);
            }
        }

        // Unlike the scrub marker, the crosshair is moved to the snapped sample's exact x. For
        // example, with w=300 and 61 samples, hovering at x=152 snaps to index 30 and draws at
        // x=150.
        if (_isHovering && totalCount > 1)
        {
            int snapIdx = Math.Clamp((int)Math.Round((Math.Clamp(_hoverPoint.X, 0, w) / w) * (totalCount - 1)), 0, totalCount - 1);
            double snapX = w * snapIdx / (totalCount - 1.0);
            ctx.DrawLine(hoverLinePen, new Point(snapX, 0), new Point(snapX, h));

            // Draw circles at intersections of download and upload lines
            double snapInRate = snapIdx < inVals.Count ? inVals[snapIdx] : 0;
            // A list too short for snapIdx reads as rate 0, which puts its dot on the bottom edge.
            // Both throughput dots are always drawn.
            double snapOutRate = snapIdx < outVals.Count ? outVals[snapIdx] : 0;
            double snapInY = h - (h * snapInRate / maxRate);
            double snapOutY = h - (h * snapOutRate / maxRate);

            ctx.DrawEllipse(new SolidColorBrush(dlColor), new Pen(Brushes.White, 1.5), new Point(snapX, snapInY), 4.5, 4.5);
            ctx.DrawEllipse(new SolidColorBrush(ulColor), new Pen(Brushes.White, 1.5), new Point(snapX, snapOutY), 4.5, 4.5);

            if (ShowCpu && snapIdx < CpuValues.Count)
            {
                double y = h - (h * Math.Clamp(CpuValues[snapIdx], 0, 100) / 100.0);
                ctx.DrawEllipse(new SolidColorBrush(cpuColor), new Pen(Brushes.White, 1.5), new Point(snapX, y), 4.0, 4.0);
            }
            if (ShowMemory && snapIdx < MemoryValues.Count)
            {
                double y = h - (h * Math.Clamp(MemoryValues[snapIdx], 0, 100) / 100.0);
                ctx.DrawEllipse(new SolidColorBrush(memColor), new Pen(Brushes.White, 1.5), new Point(snapX, y), 4.0, 4.0);
            }
            if (ShowGpu && snapIdx < GpuValues.Count)
            {
                double y = h - (h * Math.Clamp(GpuValues[snapIdx], 0, 100) / 100.0);
                ctx.DrawEllipse(new SolidColorBrush(gpuColor), new Pen(Brushes.White, 1.5), new Point(snapX, y), 4.0, 4.0);
            }
            
            if (ShowLatency && snapIdx < LatencyValues.Count && LatencyValues[snapIdx] >= 0)
            {
                double y = h - (h * Math.Clamp(LatencyValues[snapIdx], 0, maxLatency) / maxLatency);
                ctx.DrawEllipse(new SolidColorBrush(latencyColor), new Pen(Brushes.White, 1.5), new Point(snapX, y), 4.5, 4.5);
            }

            // The card is drawn after the dots so that it covers them where they overlap.
            RenderHoverHudCard(ctx, snapIdx, snapX, w, h, snapInRate, snapOutRate, dlColor, ulColor, cpuColor, memColor, gpuColor, theme);
        }

        // Render Anomaly Markers on timeline bottom boundary
        if (AnomalyClips != null && AnomalyClips.Count > 0 && DisplayedFrames != null && DisplayedFrames.Count > 1)
        {
            // Markers are placed by time between the first and last frame timestamps, not by
            // sample index. A span of zero seconds is skipped to avoid dividing by zero. Clip
            // times are converted from Unix milliseconds to local DateTime before being compared
            // with frame timestamps.
            DateTime tStart = DisplayedFrames.First().Timestamp;
            DateTime tEnd = DisplayedFrames.Last().Timestamp;
            double totalSeconds = (tEnd - tStart).TotalSeconds;
            if (totalSeconds > 0)
            {
                var anomalyFill = new SolidColorBrush(Color.Parse("#FFAA00"));
                var anomalyPen = new Pen(Brushes.White, 1.2);

                foreach (var clip in AnomalyClips)
                {
                    DateTime clipTime = DateTimeOffset.FromUnixTimeMilliseconds(clip.TimestampUtcMs).LocalDateTime;
                    if (clipTime >= tStart && clipTime <= tEnd)
                    {
                        double xFrac = (clipTime - tStart).TotalSeconds / totalSeconds;
                        // Keeping x at least 6 px from each edge keeps the 5 px half-width diamond
                        // fully inside. y = h - 14 sets it just above the bottom edge.
                        double x = Math.Clamp(xFrac * w, 6, w - 6);
                        double y = h - 14;

                        // A closed diamond of four vertices, 5 px from its centre to each point,
                        // filled orange with a white outline.
                        var geo = new StreamGeometry();
                        using (var gctx = geo.Open())
                        {
                            gctx.BeginFigure(new Point(x, y - 5), true);
                            gctx.LineTo(new Point(x + 5, y), true);
                            gctx.LineTo(new Point(x, y + 5), true);
                            gctx.LineTo(new Point(x - 5, y), true);
                            gctx.EndFigure(true);
                        }
                        ctx.DrawGeometry(anomalyFill, anomalyPen, geo);
                    }
                }
            }
        }

        // The label shows maxRate including its headroom, so it reads as the value at the top
        // edge, not the observed peak.
        var maxLabel = new FormattedText(
            BrariRo.Desktop.Services.UnitFormatService.Instance.FormatRate(maxRate),
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            Typeface.Default,
            10,
            Brushes.Gray);
        ctx.DrawText(maxLabel, new Point(2, 2));

        // Only one right-side scale is shown, and latency takes precedence over percentages. The
        // labels mark the top edge and the midline gridline. Their right offsets are fixed pixel
        // estimates of the text width.
        if (ShowLatency)
        {
            // Draw dynamic ms scales on the right to map custom RTT line
            var msTopLabel = new FormattedText(
                $"{Math.Round(maxLatency)} ms",
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                Typeface.Default,
                9,
                new SolidColorBrush(latencyColor));
            ctx.DrawText(msTopLabel, new Point(w - 38, 2));

            var msHalfLabel = new FormattedText(
                $"{Math.Round(maxLatency / 2)} ms",
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                Typeface.Default,
                9,
                new SolidColorBrush(latencyColor));
            ctx.DrawText(msHalfLabel, new Point(w - 38, h / 2 - 6));
        }
        else if (ShowCpu || ShowMemory || ShowGpu)
        {
            var pct100Label = new FormattedText(
                "100%",
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                Typeface.Default,
                9,
                Brushes.Gray);
            ctx.DrawText(pct100Label, new Point(w - 28, 2));

            var pct50Label = new FormattedText(
                "50%",
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                Typeface.Default,
                9,
                Brushes.Gray);
            ctx.DrawText(pct50Label, new Point(w - 24, h / 2 - 6));
        }
    }

    /// <summary>
    /// Finds the frame for the hovered sample and collects the text rows. It sizes the card from
    /// the row count, places the card beside the crosshair, and draws the rows from top to bottom,
    /// advancing textY as it goes.
    /// </summary>
    private void RenderHoverHudCard(
        DrawingContext ctx,
        int snapIdx,
        double snapX,
        double w,
        double h,
        double snapInRate,
        double snapOutRate,
        Color inColor,
        Color outColor,
        Color cpuColor,
        Color memoryColor,
        Color gpuColor,
        Desktop.Models.BrariRoTheme theme)
    {
        var frs = DisplayedFrames;
        TelemetryFrame? frame = null;
        if (frs.Count > 0)
        {
            // Frames are aligned to the newest end of InValues. For example, with 60 values and 40
            // frames the offset is 20, so snapIdx 25 maps to frame 5. snapIdx 10 gives -10, which
            // the clamp turns into the first frame.
            int idx = snapIdx - (InValues.Count - frs.Count);
            idx = Math.Clamp(idx, 0, frs.Count - 1);
            if (idx >= 0 && idx < frs.Count)
            {
                frame = frs[idx];
            }
        }

        // Counts samples back from the right end of InValues and labels that count in seconds. The
        // text matches elapsed time only when samples are one second apart.
        int secondsAgo = InValues.Count - 1 - snapIdx;
        // Without a frame, the title is a 1-based sample number; for example, snapIdx 0 shows
        // "Sample #1".
        string timestampText = frame == null ? $"Sample #{snapIdx + 1}" :
            $"{frame.Timestamp:HH:mm:ss} ({(secondsAgo == 0 ? "Live" : $"-{secondsAgo}s ago")})";

        string dlText = "↓ " + BrariRo.Desktop.Services.UnitFormatService.Instance.FormatRate(snapInRate);
        string ulText = "↑ " + BrariRo.Desktop.Services.UnitFormatService.Instance.FormatRate(snapOutRate);

        var hardwareStats = new List<(string Text, Color Color)>();
        if (ShowCpu)
        {
            // Prefers the frame's value, then the CpuValues entry, then 0 when neither is
            // available.
            double cpuPct = frame?.CpuPercent ?? (snapIdx < CpuValues.Count ? CpuValues[snapIdx] : 0);
            hardwareStats.Add(($"CPU: {cpuPct:F1}%", cpuColor));
        }
        if (ShowMemory)
        {
            // The detailed RAM row appears only when the total is known. Bytes are divided by 1024
            // three times, so 8589934592 bytes shows as 8.0 GB.
            if (frame != null && frame.MemoryTotalBytes > 0)
            {
                double usedGb = frame.MemoryUsedBytes / 1024.0 / 1024.0 / 1024.0;
                double totalGb = frame.MemoryTotalBytes / 1024.0 / 1024.0 / 1024.0;
                hardwareStats.Add(($"RAM: {frame.MemoryPercent:F1}% ({usedGb:F1} / {totalGb:F1} GB)", memoryColor));
            }
            else
            {
                double memPct = frame?.MemoryPercent ?? (snapIdx < MemoryValues.Count ? MemoryValues[snapIdx] : 0);
                hardwareStats.Add(($"RAM: {memPct:F1}%", memoryColor));
            }
        }
        if (ShowGpu)
        {
            // The VRAM detail is added only when some VRAM use is reported. Otherwise the row
            // shows the percentage alone.
            if (frame != null && frame.GpuVramUsedBytes > 0)
            {
                double vramGb = frame.GpuVramUsedBytes / 1024.0 / 1024.0 / 1024.0;
                hardwareStats.Add(($"GPU: {frame.GpuPercent:F1}% ({vramGb:F1} GB VRAM)", gpuColor));
            }
            else
            {
                double gpuPct = frame?.GpuPercent ?? (snapIdx < GpuValues.Count ? GpuValues[snapIdx] : 0);
                hardwareStats.Add(($"GPU: {gpuPct:F1}%", gpuColor));
            }
        }
        // The RTT row needs a frame with a non-negative RTT, matching the dropped-sample rule of
        // the latency series. It is shown regardless of ShowLatency.
        if (frame != null && frame.GatewayRttMs >= 0)
        {
            hardwareStats.Add(($"RTT: {frame.GatewayRttMs:F1} ms", Color.Parse("#F59E0B")));
        }

        var appLines = new List<string>();
        string remoteLine = "";
        string infraLine = "";

        // Takes the three processes with the most combined bytes. Entries with zero total are
        // skipped, so fewer than three rows can appear.
        if (frame != null && frame.ProcessSummaries.Count > 0)
        {
            var top = frame.ProcessSummaries.OrderByDescending(p => p.BytesReceived + p.BytesSent).Take(3).ToList();
            foreach (var proc in top)
            {
                double tot = proc.BytesReceived + proc.BytesSent;
                if (tot > 0)
                {
                    string dlStr = BrariRo.Desktop.Services.UnitFormatService.FormatBytes(proc.BytesReceived);
                    string ulStr = BrariRo.Desktop.Services.UnitFormatService.FormatBytes(proc.BytesSent);
                    appLines.Add($"{proc.ProcessName}: ↓{dlStr}  ↑{ulStr}");
                }
            }

            // Reads only the IP cache. On a cache miss the generic endpoint row is shown, and the
            // IpResolved handler repaints once the lookup arrives. A public address gets flag,
            // place and owner rows; a private address gets the lock row.
            if (!string.IsNullOrWhiteSpace(frame.TopRemoteAddress))
            {
                string ip = frame.TopRemoteAddress;
                ushort port = frame.TopRemotePort;
                
                var info = DesktopIpLookupService.Instance.GetCached(ip);
                if (info != null && !info.IsPrivate)
                {
                    string flag = DesktopIpLookupService.GetCountryFlag(info.CountryCode);
                    string country = !string.IsNullOrWhiteSpace(info.City) ? $"{info.City}, {info.Country}" : info.Country;
                    remoteLine = $"{flag} {country} · {ip}:{port}";
                    string netOwner = !string.IsNullOrWhiteSpace(info.Org) ? info.Org : info.Isp;
                    if (!string.IsNullOrWhiteSpace(netOwner))
                    {
                        infraLine = !string.IsNullOrWhiteSpace(info.AsNumber) ? $"{netOwner} ({info.AsNumber})" : netOwner;
                    }
                }
                else if (info != null && info.IsPrivate)
                {
                    remoteLine = $"🔒 Local/Private Network · {ip}:{port}";
                }
                else
                {
                    remoteLine = $"🌐 Remote Endpoint: {ip}:{port}";
                }
            }
        }

        // Picks the first clip in list order whose timestamp is within 1500 ms of the hovered
        // frame's.
        AnomalyClipItemViewModel? hoverAnomaly = null;
        if (frame != null && AnomalyClips != null && AnomalyClips.Count > 0)
        {
            long frameMs = new DateTimeOffset(frame.Timestamp).ToUnixTimeMilliseconds();
            hoverAnomaly = AnomalyClips.FirstOrDefault(c => Math.Abs(c.TimestampUtcMs - frameMs) <= 1500L);
        }

        // The height counts 2 fixed rows (title and rates), the hardware rows, the app rows (at
        // least 1 for the placeholder), the remote and owner rows, and the anomaly row, at 17 px
        // each plus 26 px of padding. For example, CPU only, three apps, and both network rows
        // give 8 rows and a height of 162.
        double cardWidth = 310;
        int numHardware = hardwareStats.Count;
        int numApps = Math.Max(1, appLines.Count);
        int numInfra = (string.IsNullOrEmpty(remoteLine) ? 0 : 1) + (string.IsNullOrEmpty(infraLine) ? 0 : 1);
        int numAnomalyLines = hoverAnomaly != null ? 1 : 0;
        int totalLines = 2 + (numHardware > 0 ? numHardware : 0) + numApps + numInfra + numAnomalyLines;
        double cardHeight = 26 + totalLines * 17;

        // The card opens 14 px to the right of the crosshair and flips to the left when it would
        // come within 10 px of the right edge. For example, with w=800 and snapX=500, 514+310 =
        // 824 > 790, so boxX becomes 176.
        double boxX = snapX + 14;
        if (boxX + cardWidth > w - 10)
        {
            boxX = snapX - cardWidth - 14;
        }
        double boxY = 8;

        // Card colours come from the theme, each with its own fixed fallback, just like the series
        // colours in Render.
        var fillColor = Color.TryParse(theme.CardBackgroundColor, out var cc) ? cc : Color.Parse("#0B1120");
        var borderColor = Color.TryParse(theme.BorderColor, out var bcc) ? bcc : Color.Parse("#1E293B");
        var fgColor = Color.TryParse(theme.ForegroundColor, out var fgc) ? fgc : Color.Parse("#FFFFFF");
        var mutedColor = Color.TryParse(theme.MutedForegroundColor, out var mcc) ? mcc : Color.Parse("#94A3B8");
        var accentColor = Color.TryParse(theme.AccentColor, out var acc) ? acc : Color.Parse("#38BDF8");

        var backgroundBrush = new SolidColorBrush(fillColor);
        var borderBrush = new SolidColorBrush(borderColor);
        var titleBrush = new SolidColorBrush(fgColor);
        var cardRect = new Avalonia.RoundedRect(new Rect(boxX, boxY, cardWidth, cardHeight), 6);
        ctx.DrawRectangle(backgroundBrush, new Pen(borderBrush, 1.2), cardRect);

        var textTitle = new FormattedText(
            timestampText,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.SemiBold),
            11,
            titleBrush);
        ctx.DrawText(textTitle, new Point(boxX + 10, boxY + 6));

        var clickTxt = new FormattedText(
            "(Click to scrub)",
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            Typeface.Default,
            9,
            new SolidColorBrush(mutedColor));
        // The hint is pushed toward the right side of the card by a fixed offset, sharing the
        // title's line.
        ctx.DrawText(clickTxt, new Point(boxX + cardWidth - 76, boxY + 7));

        // The rates row starts 25 px below the card top. Upload sits in a fixed column 140 px in
        // from the card's left.
        double textY = boxY + 25;
        var inDetail = new FormattedText(
            dlText,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Bold),
            11,
            new SolidColorBrush(inColor));
        ctx.DrawText(inDetail, new Point(boxX + 10, textY));

        var outDetail = new FormattedText(
            ulText,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Bold),
            11,
            new SolidColorBrush(outColor));
        ctx.DrawText(outDetail, new Point(boxX + 140, textY));

        // Each hardware row moves down 17 px, the same per-row height used when sizing the card.
        if (hardwareStats.Count > 0)
        {
            foreach (var hw in hardwareStats)
            {
                textY += 17;
                var statDetail = new FormattedText(
                    hw.Text,
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.SemiBold),
                    10.5,
                    new SolidColorBrush(hw.Color));
                ctx.DrawText(statDetail, new Point(boxX + 10, textY));
            }
        }

        // The anomaly row uses the clip's own trigger colour and falls back to orange when that
        // colour cannot be parsed.
        if (hoverAnomaly != null)
        {
            textY += 18;
            Color trigColor = Color.TryParse(hoverAnomaly.TriggerColor, out var tc) ? tc : Color.Parse("#FFAA00");
            var anomalyText = new FormattedText(
                $"⚡ ANOMALY: [{hoverAnomaly.TriggerDisplayName}] {hoverAnomaly.ProcessName} (Score: {hoverAnomaly.AnomalyScore:F1})",
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.Bold),
                10.5,
                new SolidColorBrush(trigColor));
            ctx.DrawText(anomalyText, new Point(boxX + 10, textY));
        }

        // The placeholder row is why the card height counts at least one app row. The busiest
        // process uses the foreground colour and the rest are muted.
        textY += 20;
        if (appLines.Count == 0)
        {
            var noAppsTxt = new FormattedText(
                "No active process traffic recorded",
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                Typeface.Default,
                10,
                new SolidColorBrush(mutedColor));
            ctx.DrawText(noAppsTxt, new Point(boxX + 10, textY));
            textY += 16;
        }
        else
        {
            for (int i = 0; i < appLines.Count; i++)
            {
                var procDetail = new FormattedText(
                    appLines[i],
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    Typeface.Default,
                    10,
                    new SolidColorBrush(i == 0 ? fgColor : mutedColor));
                ctx.DrawText(procDetail, new Point(boxX + 10, textY));
                textY += 16;
            }
        }

        // The remote row uses the accent colour. The owner row below it uses a smaller, muted
        // font.
        if (!string.IsNullOrEmpty(remoteLine))
        {
            var remDetail = new FormattedText(
                remoteLine,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                Typeface.Default,
                9.5,
                new SolidColorBrush(accentColor));
            ctx.DrawText(remDetail, new Point(boxX + 10, textY));
            textY += 15;
        }

        if (!string.IsNullOrEmpty(infraLine))
        {
            var infDetail = new FormattedText(
                infraLine,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                Typeface.Default,
                9,
                new SolidColorBrush(mutedColor));
            ctx.DrawText(infDetail, new Point(boxX + 10, textY));
        }
    }

    /// <summary>
    /// Builds one point per value with the shared x spacing. It fills a shape that runs from the
    /// baseline under the first point, along the line, and down to the baseline under the last
    /// point, drawn with no pen. It then strokes only the segments between points, so the area has
    /// no outlined vertical or bottom edges.
    /// </summary>
    private static void DrawHardwareSeries(DrawingContext ctx, IReadOnlyList<double> values, int totalCount, double w, double h, IPen pen, IBrush fill)
    {
        if (values.Count == 0) return;

        var points = new Point[values.Count];
        for (int i = 0; i < values.Count; i++)
        {
            double x = w * i / (totalCount - 1.0);
            // Clamping keeps values outside 0..100 within the chart, matching the clamp used for
            // the hover and scrub dots.
            double val = Math.Clamp(values[i], 0, 100.0);
            double y = h - (h * val / 100.0);
            points[i] = new Point(x, y);
        }

        var geo = new StreamGeometry();
        using (var gctx = geo.Open())
        {
            gctx.BeginFigure(new Point(points[0].X, h), isFilled: true);
            gctx.LineTo(points[0], isStroked: true);
            for (int i = 1; i < points.Length; i++)
            {
                gctx.LineTo(points[i], isStroked: true);
            }
            gctx.LineTo(new Point(points[^1].X, h), isStroked: true);
        }
        ctx.DrawGeometry(fill, null, geo);

        for (int i = 1; i < points.Length; i++)
        {
            ctx.DrawLine(pen, points[i - 1], points[i]);
        }
    }

    /// <summary>
    /// Uses the same fill-then-stroke method as DrawHardwareSeries, but scales by maxVal without
    /// clamping. Render passes maxRate, which already sits above the largest rate.
    /// </summary>
    private static void DrawSeries(DrawingContext ctx, IReadOnlyList<double> values, int totalCount, double w, double h, double maxVal, IPen pen, IBrush fill)
    {
        if (values.Count == 0) return;

        var points = new Point[values.Count];
        for (int i = 0; i < values.Count; i++)
        {
            double x = w * i / (totalCount - 1.0);
            double y = h - (h * values[i] / maxVal);
            points[i] = new Point(x, y);
        }

        var geo = new StreamGeometry();
        using (var gctx = geo.Open())
        {
            gctx.BeginFigure(new Point(points[0].X, h), isFilled: true);
            gctx.LineTo(points[0], isStroked: true);
            for (int i = 1; i < points.Length; i++)
            {
                gctx.LineTo(points[i], isStroked: true);
            }
            gctx.LineTo(new Point(points[^1].X, h), isStroked: true);
        }
        ctx.DrawGeometry(fill, null, geo);

        for (int i = 1; i < points.Length; i++)
        {
            ctx.DrawLine(pen, points[i - 1], points[i]);
        }
    }

    /// <summary>
    /// Negative values are skipped, but x still comes from each value's original index. A straight
    /// segment therefore bridges each gap while keeping the later points at their true positions.
    /// For example, [20, -1, 30] with w=200 joins x=0 directly to x=200.
    /// </summary>
    private static void DrawLatencySeries(DrawingContext ctx, IReadOnlyList<double> values, int totalCount, double w, double h, double maxLatency, IPen pen, IBrush fill)
    {
        if (values.Count == 0 || maxLatency <= 0) return;

        var points = new System.Collections.Generic.List<Point>(values.Count);
        for (int i = 0; i < values.Count; i++)
        {
            double val = values[i];
            if (val < 0) continue; // Skip dropped samples (negative values)

            double x = w * i / (totalCount - 1.0);
            double clamped = Math.Clamp(val, 0, maxLatency);
            double y = h - (h * clamped / maxLatency);
            points.Add(new Point(x, y));
        }

        // With fewer than two valid samples there is no line to draw, so the method draws nothing.
        if (points.Count < 2) return;

        var geo = new StreamGeometry();
        using (var gctx = geo.Open())
        {
            gctx.BeginFigure(new Point(points[0].X, h), isFilled: true);
            gctx.LineTo(points[0], isStroked: true);
            for (int i = 1; i < points.Count; i++)
            {
                gctx.LineTo(points[i], isStroked: true);
            }
            gctx.LineTo(new Point(points[^1].X, h), isStroked: true);
            gctx.EndFigure(isClosed: true);
        }
        ctx.DrawGeometry(fill, null, geo);

        for (int i = 1; i < points.Count; i++)
        {
            ctx.DrawLine(pen, points[i - 1], points[i]);
        }
    }
}
