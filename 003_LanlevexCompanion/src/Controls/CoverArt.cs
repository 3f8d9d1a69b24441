using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Lanlevex.Companion.Controls;

/// <summary>
/// Album art: loaded imagery is cropped to fill; without an image, the background stays empty.
/// </summary>
public class CoverArt : Border
{
    public static readonly DependencyProperty UrlProperty = DependencyProperty.Register(nameof(Url), typeof(string), typeof(CoverArt), new PropertyMetadata(null, OnChanged));
    public static readonly DependencyProperty IsAvatarProperty = DependencyProperty.Register(nameof(IsAvatar), typeof(bool), typeof(CoverArt), new PropertyMetadata(false, OnChanged));
    // Bumped when images may have just become cached, so cards whose image request failed
    // refetch instead of staying empty.
    public static readonly DependencyProperty RefreshProperty = DependencyProperty.Register(nameof(Refresh), typeof(int), typeof(CoverArt), new PropertyMetadata(0, (d, _) => { if (!((CoverArt)d).HasImage) ((CoverArt)d).Reload(); }));
    public static readonly DependencyProperty HasImageProperty = DependencyProperty.Register(nameof(HasImage), typeof(bool), typeof(CoverArt), new PropertyMetadata(false));

    public string Url { get => (string)GetValue(UrlProperty); set => SetValue(UrlProperty, value); }
    public bool IsAvatar { get => (bool)GetValue(IsAvatarProperty); set => SetValue(IsAvatarProperty, value); }
    public int Refresh { get => (int)GetValue(RefreshProperty); set => SetValue(RefreshProperty, value); }
    public bool HasImage { get => (bool)GetValue(HasImageProperty); private set => SetValue(HasImageProperty, value); }

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs _) => ((CoverArt)d).Reload();

    private void Reload()
    {
        string url = Url;
        // Cleared before the request so a recycled card never shows the previous item's art while
        // the new one loads, and an empty Url leaves the background empty.
        Background = null;
        HasImage = false;
        if (string.IsNullOrEmpty(url)) return;
        // Checked before Load so the callback knows whether the art was already cached and can
        // skip the fade.
        bool instant = ImageCache.Peek(url) is not null;
        // Captured so the callback can detect a change of fill mode made while the request was in
        // flight.
        bool isAvatar = IsAvatar;
        ImageCache.Load(url, image =>
        {
            if (Url != url || IsAvatar != isAvatar) return;   // recycled, or the photo-vs-artwork fill changed
            Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
            HasImage = true;
            // Art already in the cache appears at once; only freshly arrived art fades in,
            // and only when motion is allowed at all.
            if (!instant && Motion.Enabled) BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(320)) { FillBehavior = System.Windows.Media.Animation.FillBehavior.HoldEnd });
        }, isAvatar);
    }
}

public sealed class AvatarArt : CoverArt
{
    /// <summary>
    /// Set in the constructor, which triggers the first Reload through OnChanged even before any
    /// Url is bound.
    /// </summary>
    public AvatarArt() { IsAvatar = true; }
}
