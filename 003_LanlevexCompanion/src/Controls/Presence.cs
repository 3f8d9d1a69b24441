/*
 * Adds three attached properties for WPF elements. Shown fades an element in or out and collapses
 * it after the fade. Grow scales an element up from its bottom edge after a delay, each time the
 * element is loaded. Glide makes a ScrollViewer's wheel scrolling ease towards a target that grows
 * with each notch. Because VerticalOffset cannot be animated, Glide animates a private Offset
 * property whose callback scrolls the viewer, and a private Target property records where the
 * pending glide ends.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Lanlevex.Companion.Controls;

/// <summary>Attached motion helpers: fading on show and hide, growing in, and smooth wheel scrolling.</summary>
public static class Presence
{
    /// <summary>
    /// Defaults to true, so elements stay visible until Shown is set to false.
    /// </summary>
    public static readonly DependencyProperty ShownProperty =
        DependencyProperty.RegisterAttached("Shown", typeof(bool), typeof(Presence),
            new PropertyMetadata(true, OnShownChanged));

    public static bool GetShown(DependencyObject d) => (bool)d.GetValue(ShownProperty);
    public static void SetShown(DependencyObject d, bool value) => d.SetValue(ShownProperty, value);

    /// <summary>Fades in and out. Hit-testing follows the new value at once, so an element that is
    /// fading out can no longer be clicked.</summary>
    static void OnShownChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element) return;
        var shown = e.NewValue is true;
        element.IsHitTestVisible = shown;
        // Without motion, or before the element is loaded, the change applies at once, and any
        // leftover fade is removed so opacity is back at 1.
        if (!Motion.Enabled || !element.IsLoaded)
        {
            element.BeginAnimation(UIElement.OpacityProperty, null);
            element.Opacity = 1;
            element.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            return;
        }

        if (shown)
        {
            // The element must be Visible before fading in; FillBehavior.Stop then returns it to
            // its base opacity of 1.
            element.Visibility = Visibility.Visible;
            element.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)) { FillBehavior = FillBehavior.Stop });
        }
        else
        {
            // With no From value, the fade starts at the current opacity, so interrupting a
            // fade-in continues smoothly, and opacity holds at 0 until Completed runs.
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(160))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            fade.Completed += (_, _) =>
            {
                // If Shown turned true again during the fade, the element stays visible; otherwise
                // it is collapsed, and removing the held animation restores opacity 1 for the next
                // show.
                if (GetShown(element)) return;
                element.Visibility = Visibility.Collapsed;
                element.BeginAnimation(UIElement.OpacityProperty, null);
            };
            element.BeginAnimation(UIElement.OpacityProperty, fade);
        }
    }

    /* Grow holds the element at zero height for the given delay in milliseconds, then grows it
     * upwards from its bottom edge. */
    public static readonly DependencyProperty GrowProperty =
        DependencyProperty.RegisterAttached("Grow", typeof(double), typeof(Presence),
            new PropertyMetadata(double.NaN, OnGrowChanged));

    public static double GetGrow(DependencyObject d) => (double)d.GetValue(GrowProperty);
    public static void SetGrow(DependencyObject d, double value) => d.SetValue(GrowProperty, value);

    static void OnGrowChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element || e.NewValue is not double delay || double.IsNaN(delay)) return;

        // The origin is at the bottom centre, so scaling Y from 0 makes the element rise upwards
        // from its bottom edge.
        element.RenderTransformOrigin = new Point(0.5, 1);
        var scale = new ScaleTransform(1, 1);
        element.RenderTransform = scale;
        element.Loaded += (_, _) =>
        {
            if (!Motion.Enabled) return;
            // With a delay of 200, the scale stays at 0 until 200 ms and eases to 1 at 820 ms;
            // FillBehavior.Stop then leaves the transform at its base scale of 1.
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimationUsingKeyFrames
            {
                KeyFrames =
                {
                    new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)),
                    new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delay))),
                    new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(delay + 620)), new CubicEase { EasingMode = EasingMode.EaseOut })
                },
                FillBehavior = FillBehavior.Stop
            });
        };
    }

    public static readonly DependencyProperty GlideProperty =
        DependencyProperty.RegisterAttached("Glide", typeof(bool), typeof(Presence),
            new PropertyMetadata(false, OnGlideChanged));

    public static bool GetGlide(DependencyObject d) => (bool)d.GetValue(GlideProperty);
    public static void SetGlide(DependencyObject d, bool value) => d.SetValue(GlideProperty, value);

    static readonly DependencyProperty OffsetProperty =
        DependencyProperty.RegisterAttached("Offset", typeof(double), typeof(Presence),
            new PropertyMetadata(0.0, (d, e) => ((ScrollViewer)d).ScrollToVerticalOffset((double)e.NewValue)));

    /// <summary>
    /// NaN means no glide is pending.
    /// </summary>
    static readonly DependencyProperty TargetProperty =
        DependencyProperty.RegisterAttached("Target", typeof(double), typeof(Presence), new PropertyMetadata(double.NaN));

    static void OnGlideChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ScrollViewer viewer) return;
        // Removed first, so turning Glide off stops it and turning it on again adds no duplicates.
        viewer.PreviewMouseWheel -= OnWheel;
        viewer.ScrollChanged -= OnScrolled;
        if (e.NewValue is not true) return;
        viewer.PreviewMouseWheel += OnWheel;
        viewer.ScrollChanged += OnScrolled;
    }

    static void OnScrolled(object sender, ScrollChangedEventArgs e)
    {
        var viewer = (ScrollViewer)sender;
        /* With no glide running, a scroll from anywhere else drops the pending target. */
        if (!viewer.HasAnimatedProperties) viewer.SetValue(TargetProperty, double.NaN);
    }

    static void OnWheel(object sender, MouseWheelEventArgs e)
    {
        var viewer = (ScrollViewer)sender;
        // Modified wheel input, and viewers with nothing to scroll, keep the default wheel
        // handling.
        if (!Motion.Enabled || viewer.ScrollableHeight <= 0 || Keyboard.Modifiers != ModifierKeys.None) return;
        // Walks from the element under the mouse up to this viewer, using the logical parent for
        // non-visual content. A nested viewer that can scroll gets the wheel instead.
        for (var ancestor = e.OriginalSource as DependencyObject; ancestor != null && ancestor != viewer;
             ancestor = ancestor is Visual ? VisualTreeHelper.GetParent(ancestor) : LogicalTreeHelper.GetParent(ancestor))
            if (ancestor is ScrollViewer inner && inner.ScrollableHeight > 0) return;
        e.Handled = true;
        // Starting from a pending target makes quick notches add up: at offset 100, a delta of
        // -120 targets 202, and a second notch before the glide ends targets 304.
        var origin = double.IsNaN((double)viewer.GetValue(TargetProperty)) ? viewer.VerticalOffset : (double)viewer.GetValue(TargetProperty);
        var target = Math.Clamp(origin - e.Delta * 0.85, 0, viewer.ScrollableHeight);
        viewer.SetValue(TargetProperty, target);
        var glide = new DoubleAnimation(viewer.VerticalOffset, target, TimeSpan.FromMilliseconds(260))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.Stop
        };
        glide.Completed += (_, _) =>
        {
            /* A later wheel notch has set a new target; that glide finishes the scroll. */
            if ((double)viewer.GetValue(TargetProperty) != target) return;
            viewer.SetValue(TargetProperty, double.NaN);
            // When FillBehavior.Stop removes the glide, Offset drops back to its base value, and
            // its callback would scroll there. Setting the base to the target keeps the viewer in
            // place.
            viewer.SetValue(OffsetProperty, target);
        };
        // The new glide replaces any running one and starts from the current offset.
        viewer.BeginAnimation(OffsetProperty, glide, HandoffBehavior.SnapshotAndReplace);
    }
}
