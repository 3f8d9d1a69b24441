/*
 * Provides two kinds of visual motion: Ambient crossfades a blurred backdrop whenever its image
 * source changes, and Motion supplies entrance helpers (Rise, Pop, Cascade) that attached
 * properties trigger when an element loads or becomes visible. Every animation checks
 * Motion.Enabled, which combines the system client-area animation setting with the static Disabled
 * switch. When motion is off, each helper either snaps to the end state or does nothing. Replay
 * walks a visual tree and reruns the same helpers on demand, so these attached properties also
 * mark which elements to replay.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Lanlevex.Companion.Controls;

/// <summary>
/// Non-interactive backdrop layer that stacks rectangles as children: each new image fades in over
/// the previous one, and the previous one is removed once it has faded out.
/// </summary>
public sealed class Ambient : Grid
{
    public static readonly DependencyProperty UrlProperty = DependencyProperty.Register(nameof(Url), typeof(string), typeof(Ambient), new PropertyMetadata(null, (d, _) => ((Ambient)d).Reload()));
    public static readonly DependencyProperty PreserveDetailProperty = DependencyProperty.Register(nameof(PreserveDetail), typeof(bool), typeof(Ambient), new PropertyMetadata(false, (d, _) => ((Ambient)d).Reload()));
    /// <summary>
    /// The rectangle now displayed. During a crossfade the outgoing rectangle is still in Children,
    /// but only Swap's callback holds it.
    /// </summary>
    System.Windows.Shapes.Rectangle? shown;
    public Ambient() { IsHitTestVisible = false; ClipToBounds = true; }
    public string Url { get => (string)GetValue(UrlProperty); set => SetValue(UrlProperty, value); }
    public bool PreserveDetail { get => (bool)GetValue(PreserveDetailProperty); set => SetValue(PreserveDetailProperty, value); }
    /// <summary>
    /// Url and PreserveDetail are captured before the asynchronous load; if either has changed by
    /// the time the callback runs, the result is dropped, so a slow earlier load cannot replace a
    /// newer backdrop. The loaded image itself is ignored and the bitmap comes from
    /// ImageCache.Blurred for the same url and flag. An empty url fades out the current backdrop.
    /// </summary>
    void Reload() { string url = Url; if (string.IsNullOrEmpty(url)) { Swap(null); return; } bool preserveDetail = PreserveDetail; ImageCache.Load(url, _ => { if (Url == url && PreserveDetail == preserveDetail) Swap(ImageCache.Blurred(url, preserveDetail)); }, false); }
    void Swap(System.Windows.Media.Imaging.BitmapSource? image)
    {
        var old = shown;
        // Cleared before the new image is checked, so a null image leaves nothing marked as shown
        // while the old rectangle fades.
        shown = null;
        if (image is not null)
        {
            var brush = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(brush, BitmapScalingMode.HighQuality);
            shown = new System.Windows.Shapes.Rectangle { Fill = brush };
            // Hiding the blur's soft edges needs a slight enlargement; only overscan when detail
            // need not be preserved.
            if (!PreserveDetail)
            {
                shown.RenderTransformOrigin = new Point(0.5, 0.5);
                // The 1.15 scale around the centre enlarges a 200×100 backdrop to 230×115, pushing
                // 15 px past each side and 7.5 px past top and bottom; the constructor's
                // ClipToBounds hides the excess.
                shown.RenderTransform = new ScaleTransform(1.15, 1.15);
            }
            // Added last, so it sits above the outgoing rectangle in the Grid and fades in over
            // it.
            Children.Add(shown);
            if (Motion.Enabled) shown.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(700)) { FillBehavior = FillBehavior.HoldEnd });
        }
        if (old is null) return;
        if (!Motion.Enabled) { Children.Remove(old); return; }
        // Animates from the current opacity to 0, so a rectangle still mid-fade-in continues
        // smoothly down from where it is.
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(700));
        fade.Completed += (_, _) => Children.Remove(old);
        old.BeginAnimation(OpacityProperty, fade);
    }
}

public static class Motion
{
    // Follows the system's client-area animation setting and the app's own switch.
    public static bool Enabled { get => SystemParameters.ClientAreaAnimation && !Disabled; }
    /// <summary>
    /// App-wide switch. Enabled is reread on every call, so changing it affects the next animation,
    /// not ones already running.
    /// </summary>
    public static bool Disabled { get; set; }
    /// <summary>
    /// When motion is off, these durations are zero (the default TimeSpan), so transitions that use
    /// them finish at once.
    /// </summary>
    public static Duration PressDuration { get => new(Enabled ? TimeSpan.FromMilliseconds(80) : default); }
    public static Duration ReleaseDuration { get => new(Enabled ? TimeSpan.FromMilliseconds(140) : default); }
    public static Duration SwitchDuration { get => new(Enabled ? TimeSpan.FromMilliseconds(180) : default); }

    public static readonly DependencyProperty EnterProperty = DependencyProperty.RegisterAttached("Enter", typeof(bool), typeof(Motion), new PropertyMetadata(false, OnEnterChanged));
    public static bool GetEnter(DependencyObject d) => (bool)d.GetValue(EnterProperty);
    public static void SetEnter(DependencyObject d, bool value) => d.SetValue(EnterProperty, value);

    // Milliseconds to wait before the entrance starts.
    public static readonly DependencyProperty DelayProperty = DependencyProperty.RegisterAttached("Delay", typeof(double), typeof(Motion), new PropertyMetadata(0.0));
    public static double GetDelay(DependencyObject d) => (double)d.GetValue(DelayProperty);
    public static void SetDelay(DependencyObject d, double value) => d.SetValue(DelayProperty, value);

    /// <summary>
    /// Starting vertical displacement for Rise; the default 12 moves the element up by 12 units
    /// into place.
    /// </summary>
    public static readonly DependencyProperty OffsetProperty = DependencyProperty.RegisterAttached("Offset", typeof(double), typeof(Motion), new PropertyMetadata(12.0));
    public static double GetOffset(DependencyObject d) => (double)d.GetValue(OffsetProperty);
    public static void SetOffset(DependencyObject d, double value) => d.SetValue(OffsetProperty, value);

    // Offsets each visible child of a panel in sequence instead of starting them all at once.
    public static readonly DependencyProperty StaggerProperty = DependencyProperty.RegisterAttached("Stagger", typeof(double), typeof(Motion), new PropertyMetadata(0.0, OnStaggerChanged));
    public static double GetStagger(DependencyObject d) => (double)d.GetValue(StaggerProperty);
    public static void SetStagger(DependencyObject d, double value) => d.SetValue(StaggerProperty, value);

    static void OnEnterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only a change to true hooks the handlers; both Loaded and becoming visible start the
        // entrance, using the element's own Delay.
        if (d is not FrameworkElement element || e.NewValue is not true) return;
        // Replays whenever the element becomes visible, such as when a collapsed section is revealed.
        element.IsVisibleChanged += (_, args) => { if (args.NewValue is true) Rise(element, GetDelay(element)); };
        element.Loaded += (_, _) => { if (element.IsVisible) Rise(element, GetDelay(element)); };
    }

    static void OnStaggerChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Panel panel) return;
        // The panel cascades its children on load and each time it becomes visible again.
        panel.IsVisibleChanged += (_, args) => { if (args.NewValue is true) Cascade(panel); };
        panel.Loaded += (_, _) => { if (panel.IsVisible) Cascade(panel); };
    }

    /// <summary>
    /// Stagger 60, Delay 100, with children A visible, B collapsed, C visible: A rises at 100 ms
    /// and C at 160 ms. The index counts only children whose own Visibility is Visible, so
    /// collapsed ones leave no gap.
    /// </summary>
    static void Cascade(Panel panel)
    {
        double stagger = GetStagger(panel), delay = GetDelay(panel);
        int index = 0;
        foreach (UIElement child in panel.Children)
            if (child is FrameworkElement element && element.Visibility == Visibility.Visible)
                Rise(element, delay + (index++) * stagger);
    }

    // Re-runs the entrance, pop and cascade animations of every visible descendant.
    public static void Replay(DependencyObject root)
    {
        // Depth-first: it recurses into every child, even invisible ones, but only animates
        // visible elements. An element marked for both Enter and Pop runs Rise and then Pop, and
        // Pop's opacity animation and transform replace those that Rise set.
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is FrameworkElement element && element.IsVisible)
            {
                if (GetEnter(element)) Rise(element, GetDelay(element));
                if (GetPop(element)) Pop(element, GetDelay(element));
                if ((child as Panel) is { } cascading && GetStagger(cascading) > 0) Cascade(cascading);
            }
            Replay(child);
        }
    }

    static TranslateTransform Translate(FrameworkElement element)
    {
        // Reuses an unfrozen translation so that repeated entrances do not stack extra transforms.
        if (element.RenderTransform is TranslateTransform existing && !existing.IsFrozen) return existing;
        // An element that already carries a group gets the lift added to that group; a frozen
        // group, such as one from a style, is replaced by an unfrozen copy first.
        if (element.RenderTransform is TransformGroup group)
        {
            if (group.IsFrozen) element.RenderTransform = group = group.Clone();
            foreach (Transform candidate in group.Children)
                if (candidate is TranslateTransform t && !t.IsFrozen) return t;
            var appended = new TranslateTransform();
            group.Children.Add(appended);
            return appended;
        }
        var transform = new TranslateTransform();
        // A null or identity transform is replaced outright. Any other single transform is wrapped
        // in a group with the translation after it, so the lift applies on top of the existing
        // transform.
        element.RenderTransform = element.RenderTransform is null || element.RenderTransform == Transform.Identity
            ? transform
            : new TransformGroup { Children = { element.RenderTransform, transform } };
        return transform;
    }

    // Lift and fade together; HoldEnd keeps the final state.
    public static void Rise(FrameworkElement element, double delayMs = 0, double durationMs = 520)
    {
        // Clearing the opacity animation removes any held value (such as 0 from an unfinished
        // entrance); setting 1 then leaves the element fully visible.
        if (!Enabled) { element.BeginAnimation(UIElement.OpacityProperty, null); element.Opacity = 1; return; }
        var translate = Translate(element);
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // With delay 100 and duration 520, opacity stays 0 until 100 ms, then eases to 1 at 620
        // ms; the Y offset follows the same timing down to 0.
        var begin = TimeSpan.FromMilliseconds(delayMs);
        var duration = TimeSpan.FromMilliseconds(durationMs);
        // Hidden until the delay has elapsed, then eased in.
        element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimationUsingKeyFrames
        {
            FillBehavior = FillBehavior.HoldEnd,
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)),
                new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(begin)),
                new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(begin + duration), ease),
            },
        });
        // Starts GetOffset below its resting place.
        double from = GetOffset(element);
        translate.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimationUsingKeyFrames
        {
            FillBehavior = FillBehavior.HoldEnd,
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)),
                new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(begin)),
                new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(begin + duration), ease),
            },
        });
    }

    /// <summary>
    /// Scales from 0.55 to 1 around the centre. The BackEase with amplitude 0.45 overshoots
    /// slightly before settling, and opacity rises linearly over the first 240 ms after the delay.
    /// </summary>
    public static void Pop(FrameworkElement element, double delayMs = 0)
    {
        if (!Enabled) return;
        element.RenderTransformOrigin = new Point(0.5, 0.5);
        // Any transform other than an unfrozen ScaleTransform is replaced, which discards an
        // existing translation or group.
        var scale = element.RenderTransform is ScaleTransform { IsFrozen: false } existing ? existing : new ScaleTransform();
        element.RenderTransform = scale;
        var begin = TimeSpan.FromMilliseconds(delayMs);
        var spring = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.45 };
        // Before BeginTime the scale is not yet animated, but the opacity key frames keep the
        // element at 0 until then. The same animation drives both axes, so the growth stays
        // uniform.
        var grow = new DoubleAnimation(0.55, 1, TimeSpan.FromMilliseconds(620)) { BeginTime = begin, EasingFunction = spring, FillBehavior = FillBehavior.HoldEnd };
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
        element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimationUsingKeyFrames
        {
            FillBehavior = FillBehavior.HoldEnd,
            KeyFrames =
            {
                new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)),
                new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(begin)),
                new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(begin + TimeSpan.FromMilliseconds(240))),
            },
        });
    }

    public static readonly DependencyProperty PopProperty = DependencyProperty.RegisterAttached("Pop", typeof(bool), typeof(Motion), new PropertyMetadata(false, OnPopChanged));
    public static bool GetPop(DependencyObject d) => (bool)d.GetValue(PopProperty);
    public static void SetPop(DependencyObject d, bool value) => d.SetValue(PopProperty, value);

    static void OnPopChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element || e.NewValue is not true) return;
        // Same triggering as Enter: on load and on each return to visibility, after the element's
        // Delay.
        element.IsVisibleChanged += (_, args) => { if (args.NewValue is true) Pop(element, GetDelay(element)); };
        element.Loaded += (_, _) => { if (element.IsVisible) Pop(element, GetDelay(element)); };
    }
}
