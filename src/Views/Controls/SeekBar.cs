/*
 * A slider drawn in OnRender without a template, whose Value, Minimum, Maximum and Orientation
 * trigger a redraw, with Value binding two-way by default. A left press captures the mouse, each
 * move while dragging maps the pointer position to Value, and release or loss of capture ends the
 * drag. DragStarted and DragCompleted bracket each drag, and IsDragging reports whether one is in
 * progress. OnRender and SetValueFromPoint use the same geometry, with the track inset by half the
 * 16-unit thumb at each end so the thumb center reaches exactly the track ends.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace IptvWpf.Views.Controls;

/// <summary>
/// Lekki suwak rysowany bezpośrednio na DrawingContext.
/// </summary>
public sealed class SeekBar : FrameworkElement
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value),
        typeof(double),
        typeof(SeekBar),
        new FrameworkPropertyMetadata(
            0.0,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Any point tested counts as a hit, not only the drawn track and thumb pixels, so presses in
    /// the empty margins still start a drag.
    /// </summary>
    protected override HitTestResult HitTestCore(PointHitTestParameters hitTestParameters)
        => new PointHitTestResult(this, hitTestParameters.HitPoint);

    public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
        nameof(Minimum),
        typeof(double),
        typeof(SeekBar),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
        nameof(Maximum),
        typeof(double),
        typeof(SeekBar),
        new FrameworkPropertyMetadata(100.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register(
        nameof(Orientation),
        typeof(Orientation),
        typeof(SeekBar),
        new FrameworkPropertyMetadata(Orientation.Horizontal, FrameworkPropertyMetadataOptions.AffectsRender));

    private static readonly SolidColorBrush TrackBrush = CreateBrush(61, 42, 102);
    private static readonly SolidColorBrush FillBrush = CreateBrush(167, 139, 250);
    private static readonly SolidColorBrush ThumbBrush = CreateBrush(196, 181, 253);
    private static readonly SolidColorBrush ThumbStroke = CreateBrush(237, 233, 254);

    public event EventHandler? DragStarted;
    public event EventHandler? DragCompleted;

    /// <summary>
    /// True from a left press until its release or the loss of capture.
    /// </summary>
    public bool IsDragging { get; private set; }

    public SeekBar()
    {
        MinHeight = 22;
        MinWidth = 22;
        SnapsToDevicePixels = true;
        // Focusable so that the press can move keyboard focus here.
        Focusable = true;
    }

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double Minimum
    {
        get => (double)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public Orientation Orientation
    {
        get => (Orientation)GetValue(OrientationProperty);
        set => SetValue(OrientationProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var width = Math.Max(ActualWidth, 0);
        var height = Math.Max(ActualHeight, 0);
        // Too small for a track, so nothing is drawn.
        if (width < 2 || height < 2)
        {
            return;
        }

        var vertical = Orientation == Orientation.Vertical;
        const double trackThickness = 8;
        const double thumbSize = 16;
        var ratio = GetRatio(Value);
        // A new pen is made on each render, while the brushes are frozen statics.
        var scrubberStroke = new Pen(ThumbStroke, 2);

        if (vertical)
        {
            var x = (width - trackThickness) / 2;
            // The track is inset by half the thumb, e.g. height 100 gives a track from 8 to 92, 84
            // units long.
            var trackRect = new Rect(x, thumbSize / 2, trackThickness, Math.Max(0, height - thumbSize));
            drawingContext.DrawRoundedRectangle(TrackBrush, null, trackRect, 4, 4);

            var fillHeight = trackRect.Height * ratio;
            // The fill grows upward from the bottom, e.g. ratio 0.25 fills 21 units with its top
            // at 71, where the thumb center sits.
            var fillRect = new Rect(x, trackRect.Bottom - fillHeight, trackThickness, fillHeight);
            drawingContext.DrawRoundedRectangle(FillBrush, null, fillRect, 4, 4);

            var thumbY = trackRect.Bottom - fillHeight;
            drawingContext.DrawEllipse(ThumbBrush, scrubberStroke, new Point(width / 2, thumbY), thumbSize / 2, thumbSize / 2);
        }
        else
        {
            var y = (height - trackThickness) / 2;
            // Width 216 gives a track from 8 to 208, 200 units long.
            var trackRect = new Rect(thumbSize / 2, y, Math.Max(0, width - thumbSize), trackThickness);
            drawingContext.DrawRoundedRectangle(TrackBrush, null, trackRect, 4, 4);

            var fillRect = new Rect(trackRect.X, y, trackRect.Width * ratio, trackThickness);
            drawingContext.DrawRoundedRectangle(FillBrush, null, fillRect, 4, 4);

            // On that track, ratio 0.5 puts the thumb center at 8 + 100 = 108.
            var thumbX = trackRect.X + trackRect.Width * ratio;
            drawingContext.DrawEllipse(ThumbBrush, scrubberStroke, new Point(thumbX, height / 2), thumbSize / 2, thumbSize / 2);
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        // Capture keeps move and release events arriving even when the pointer leaves the bar
        // mid-drag.
        CaptureMouse();
        IsDragging = true;
        DragStarted?.Invoke(this, EventArgs.Empty);
        // The press itself sets Value, so a click jumps straight to that point.
        SetValueFromPoint(e.GetPosition(this));
        e.Handled = true;
        base.OnMouseLeftButtonDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (IsDragging)
        {
            SetValueFromPoint(e.GetPosition(this));
            e.Handled = true;
        }

        base.OnMouseMove(e);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (IsDragging)
        {
            SetValueFromPoint(e.GetPosition(this));
            IsDragging = false;
            // IsDragging is cleared before the release, so the OnLostMouseCapture that the release
            // raises finds no drag and does not raise DragCompleted a second time.
            ReleaseMouseCapture();
            DragCompleted?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
        }

        base.OnMouseLeftButtonUp(e);
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        // Capture taken away by another element or the system ends the drag without a last value
        // from the pointer.
        if (IsDragging)
        {
            IsDragging = false;
            DragCompleted?.Invoke(this, EventArgs.Empty);
        }

        base.OnLostMouseCapture(e);
    }

    private void SetValueFromPoint(Point point)
    {
        var vertical = Orientation == Orientation.Vertical;
        var size = vertical ? ActualHeight : ActualWidth;
        const double thumbSize = 16;
        // The inset matches OnRender, and the floor of 1 avoids a division by zero when the
        // control is no bigger than the thumb.
        var travel = Math.Max(1.0, size - thumbSize);
        double ratio;

        if (vertical)
        {
            // Inverted so that the top maps to 1, e.g. height 100 and Y 29 gives (29 - 8) / 84 =
            // 0.25, so ratio 0.75.
            ratio = 1 - Math.Clamp((point.Y - thumbSize / 2) / travel, 0.0, 1.0);
        }
        else
        {
            // E.g. width 216 and X 58 gives (58 - 8) / 200 = 0.25, and points in the margins clamp
            // to 0 or 1.
            ratio = Math.Clamp((point.X - thumbSize / 2) / travel, 0.0, 1.0);
        }

        // A linear map, so Minimum 0, Maximum 100 and ratio 0.25 give 25.
        Value = Minimum + ratio * (Maximum - Minimum);
    }

    private double GetRatio(double value)
    {
        var range = Maximum - Minimum;
        // An empty or reversed range draws as empty instead of dividing by zero or going negative.
        if (range <= 0)
        {
            return 0;
        }

        return Math.Clamp((value - Minimum) / range, 0.0, 1.0);
    }

    private static SolidColorBrush CreateBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Frozen so the shared static brushes are read-only and usable by every instance.
        brush.Freeze();
        return brush;
    }
}
