/*
 * Draws five stars and lets the user choose a score from 0 to 5 in half steps, with the mouse, the
 * arrow keys or UI Automation. One frozen star geometry is drawn in the Empty brush, then drawn
 * again in the Fill brush, clipped to the filled fraction of each star. Hovering previews a score
 * without changing Value, and clicking sets it, or clears it when the click matches the current
 * value. Value binds two-way by default, and Peer exposes it to screen readers as a slider.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Input;
using System.Windows.Media;

namespace Lanlevex.Companion.Controls;

/// <summary>Five stars in half steps, with one geometry that paints both the empty and the filled stars.</summary>
public sealed class StarRating : FrameworkElement
{
    /// <summary>
    /// Stars sit 38 apart, so the control is 5 × 30 + 4 × 8 = 182 wide.
    /// </summary>
    const double Size = 30, Gap = 8;
    static readonly Geometry Star = CreateStar();

    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(StarRating),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty FillProperty =
        DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(StarRating),
            new FrameworkPropertyMetadata(Brushes.Orange, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty EmptyProperty =
        DependencyProperty.Register(nameof(Empty), typeof(Brush), typeof(StarRating),
            new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty FocusBrushProperty =
        DependencyProperty.Register(nameof(FocusBrush), typeof(Brush), typeof(StarRating),
            new FrameworkPropertyMetadata(Brushes.DodgerBlue, FrameworkPropertyMetadataOptions.AffectsRender));

    double hover;

    public StarRating()
    {
        Focusable = true;
        FocusVisualStyle = null;
        Cursor = Cursors.Hand;
        Width = 5 * Size + 4 * Gap;
        Height = Size + 6;
        GotKeyboardFocus += (_, _) => InvalidateVisual();
        LostKeyboardFocus += (_, _) => InvalidateVisual();
    }

    /// <summary>
    /// Only this setter rounds and clamps; bindings and direct SetValue calls bypass it. Rounding
    /// is to even at midpoints, so 3.3 becomes 3.5 but 1.25 becomes 1.0.
    /// </summary>
    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, Math.Clamp(Math.Round(value * 2) / 2, 0, 5)); }
    public Brush Fill { get => (Brush)GetValue(FillProperty); set => SetValue(FillProperty, value); }
    public Brush Empty { get => (Brush)GetValue(EmptyProperty); set => SetValue(EmptyProperty, value); }
    public Brush FocusBrush { get => (Brush)GetValue(FocusBrushProperty); set => SetValue(FocusBrushProperty, value); }

    protected override void OnRender(DrawingContext context)
    {
        // The transparent fill makes the gaps between stars hit-testable too.
        context.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
        // A hover of 0 means no hover, since At never returns less than 0.5.
        var shown = hover > 0 ? hover : Value;
        for (var index = 0; index < 5; index++)
        {
            context.PushTransform(new TranslateTransform(index * (Size + Gap), 3));
            context.DrawGeometry(Empty, null, Star);
            // When 3.5 is shown, star index 3 gets 0.5 and is filled only on its left half.
            var fraction = Math.Clamp(shown - index, 0, 1);
            if (fraction > 0)
            {
                context.PushClip(new RectangleGeometry(new Rect(0, 0, Size * fraction, Size)));
                context.DrawGeometry(Fill, null, Star);
                context.Pop();
            }

            context.Pop();
        }

        // The focus ring extends a few units past the control's bounds.
        if (IsKeyboardFocused)
            context.DrawRoundedRectangle(null, new Pen(FocusBrush, 2), new Rect(-3, -1, ActualWidth + 6, ActualHeight + 2), 8, 8);
    }

    /// <summary>
    /// Maps x to a score: x = 100 gives index 2, and 100 - 76 = 24 is past the star's middle (15),
    /// so the score is 3; x = 80 gives 2.5. A gap counts as the right half of the star before it,
    /// and points past the fifth star clamp to index 4.
    /// </summary>
    static double At(double x)
    {
        var pitch = Size + Gap;
        var index = Math.Clamp((int)(x / pitch), 0, 4);
        return index + (x - index * pitch < Size / 2 ? 0.5 : 1);
    }

    protected override void OnMouseMove(MouseEventArgs e) { hover = At(e.GetPosition(this).X); InvalidateVisual(); }
    protected override void OnMouseLeave(MouseEventArgs e) { hover = 0; InvalidateVisual(); }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        var chosen = At(e.GetPosition(this).X);
        // Clicking the current score clears it to 0.
        Value = chosen == Value ? 0 : chosen;
        hover = 0;
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        var nudge = e.Key switch
        {
            Key.Right or Key.Up => 0.5,
            Key.Left or Key.Down => -0.5,
            _ => 0
        };
        if (nudge == 0) return;
        // The increment goes through the Value setter, so the score stays between 0 and 5.
        Value += nudge;
        e.Handled = true;
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

    /// <summary>A value and a minimum and maximum, which is all a screen reader needs to announce a slider.</summary>
    sealed class Peer(StarRating owner) : FrameworkElementAutomationPeer(owner), IRangeValueProvider
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Slider;
        /// <summary>
        /// The name carries the score in invariant format, for example "Score, 3.5 of 5".
        /// </summary>
        protected override string GetNameCore() => "Score, " + owner.Value.ToString("0.0", CultureInfo.InvariantCulture) + " of 5";
        public override object? GetPattern(PatternInterface pattern) =>
            pattern == PatternInterface.RangeValue ? this : base.GetPattern(pattern);

        public bool IsReadOnly => false;
        public double LargeChange => 1;
        public double SmallChange => 0.5;
        public double Minimum => 0;
        public double Maximum => 5;
        public double Value => owner.Value;
        /// <summary>
        /// Values from automation go through the owner's setter, so they are rounded and clamped
        /// too.
        /// </summary>
        public void SetValue(double value) => owner.Value = value;
    }

    static Geometry CreateStar()
    {
        var drawing = new StreamGeometry();
        using (var c = drawing.Open())
        {
            for (var i = 0; i < 10; i++)
            {
                // Ten points, 36 degrees apart and starting at the top, alternate between radius
                // 15 and 6.75; the extra 1 moves the star down within its cell.
                var angle = -Math.PI / 2 + i * Math.PI / 5;
                var radius = i % 2 == 0 ? Size / 2 : Size * 0.225;
                var point = new Point(Size / 2 + radius * Math.Cos(angle), Size / 2 + 1 + radius * Math.Sin(angle));
                if (i == 0) c.BeginFigure(point, true, true); else c.LineTo(point, true, true);
            }
        }

        // A frozen geometry can be shared as a static by every instance.
        drawing.Freeze();
        return drawing;
    }
}
