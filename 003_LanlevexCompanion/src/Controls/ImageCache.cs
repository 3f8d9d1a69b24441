/*
 * Loads cover and avatar images once per url and shares each result with every caller that asked
 * while the load was running. Load answers from Ready, or queues the callback in Waiting and
 * starts LoadAsync only for the first request of a url. LoadAsync reads a packaged poster or
 * downloads an https image off the UI thread, then returns to the captured dispatcher, where
 * Finish caches the image and runs the queued callbacks. Blurred builds softened copies of images
 * already in Ready and keeps them in Soft. None of the dictionaries are locked, so Load and
 * Blurred are expected to run on that dispatcher's thread.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SkiaSharp;

namespace Lanlevex.Companion.Controls;

internal static class ImageCache {
    /// <summary>
    /// When Ready already holds this many images, Finish empties Ready and Soft together instead of
    /// evicting entries one at a time.
    /// </summary>
    private const int Limit = 120;
    // Decoded images by url; Soft holds their blurred variants and is cleared along with them.
    private static readonly Dictionary<string, BitmapSource> Ready = new();
    private static readonly Dictionary<(string, bool), BitmapSource> Soft = new();
    /// <summary>
    /// A url's key is present only while its load is in flight. It is removed on success and on
    /// failure, so a later Load can retry a url that failed.
    /// </summary>
    private static readonly Dictionary<string, List<Action<BitmapSource>>> Waiting = new();
    private static readonly HttpClient Http;

    public static BitmapSource? Peek(string url) => Ready.GetValueOrDefault(url);

    public static void Load(string url, Action<BitmapSource> done, bool isAvatar = false) {
        // When Core.AvatarSource.TryGetUri rejects an avatar url, done is never called.
        if (isAvatar && !Core.AvatarSource.TryGetUri(url, out _)) return;
        if (Ready.TryGetValue(url, out var image)) {
            done(image);
            return;
        }
        if (Waiting.TryGetValue(url, out var callbacks)) {
            callbacks.Add(done);
            return;
        }
        Waiting[url] = [done];
        // The dispatcher is captured here so that completion runs on the thread that called Load.
        _ = LoadAsync(url, Dispatcher.CurrentDispatcher, isAvatar);
    }

    // Off the UI thread: decoding art through the dispatcher stalls the window while pages load.
    private static async Task LoadAsync(string url, Dispatcher dispatcher, bool isAvatar) {
        BitmapSource? image = null;
        try {
            // Packaged posters are read from application resources. Any other url must be absolute
            // https on the default port with no user info, and covers must come from
            // images.igdb.com. Every other url leaves image null.
            if (url.StartsWith("pack://application:,,,/Assets/Posters/", StringComparison.Ordinal)) {
                using var input = System.Windows.Application.GetResourceStream(new Uri(url))?.Stream;
                if (input is not null) image = Decode(input, 264);
            } else if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
                       && uri.IsDefaultPort && uri.UserInfo.Length == 0 && (isAvatar || uri.Host == "images.igdb.com")) {
                image = await DownloadAsync(uri, isAvatar).ConfigureAwait(false);
            }
        } catch (Exception exception) when (exception is IOException or NotSupportedException or FormatException or ArgumentException
            or DllNotFoundException or TypeInitializationException or COMException) {
            // Bad cover data only loses that cover. Cancellation and cache bugs remain visible.
        }

        // Once shutdown has begun nothing is dispatched, so the queued callbacks are never called.
        if (dispatcher.HasShutdownStarted) return;
        await dispatcher.InvokeAsync(() => {
            // On failure the queued callbacks are dropped without being called.
            if (image is null) { Waiting.Remove(url); return; }
            Finish(url, image);
        });
    }

    /// <summary>
    /// Makes at most two attempts, 500 ms apart. A non-image content type, or a 4xx status other
    /// than 429, returns null at once. A 5xx, a 429, a network error or a timeout gets one retry.
    /// For example, a 503 followed by a 200 yields an image after about half a second.
    /// </summary>
    private static async Task<BitmapSource?> DownloadAsync(Uri uri, bool isAvatar) {
        for (var attempt = 0; attempt < 2; attempt++) {
            try {
                using var response = await Http.GetAsync(uri).ConfigureAwait(false);
                if (response.IsSuccessStatusCode) {
                    var type = response.Content.Headers.ContentType?.MediaType;
                    if (type is null || !type.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return null;
                    using var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                    // WebP avatars are decoded through SkiaSharp. Everything else goes through WPF
                    // at a width of 108 for avatars and 264 for covers.
                    return isAvatar && type.Equals("image/webp", StringComparison.OrdinalIgnoreCase) ? DecodeAvatarWebp(input) : Decode(input, isAvatar ? 108 : 264);
                }
                if (response.StatusCode < System.Net.HttpStatusCode.InternalServerError && response.StatusCode != System.Net.HttpStatusCode.TooManyRequests) return null;
            } catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException) {
                // A stubborn cover is not worth pinning the page on an infinite spinner.
            }
            if (attempt == 0) await Task.Delay(500).ConfigureAwait(false);
        }
        return null;
    }

    /// <summary>
    /// DecodePixelWidth scales the image to this width and keeps its aspect ratio. OnLoad reads the
    /// whole stream during EndInit, so the caller can dispose the stream straight afterwards.
    /// Freeze lets the image cross threads to the dispatcher.
    /// </summary>
    private static BitmapSource Decode(Stream input, int width = 264) {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.StreamSource = input;
        bitmap.DecodePixelWidth = width;
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Returns null for anything that is not WebP, and for sides outside 1 to 2048. Scale fits the
    /// longer side to 108 and never enlarges: a 400×200 image gets 0.27, which gives roughly
    /// 108×54. Premultiplied Bgra8888 matches the layout of Pbgra32.
    /// </summary>
    internal static BitmapSource? DecodeAvatarWebp(Stream input) {
        using var codec = SKCodec.Create(input);
        if (codec is null || codec.EncodedFormat != SKEncodedImageFormat.Webp) return null;
        var source = codec.Info;
        if (source.Width is < 1 or > 2048 || source.Height is < 1 or > 2048) return null;
        var scale = Math.Min(1f, 108f / Math.Max(source.Width, source.Height));
        var size = codec.GetScaledDimensions(scale);
        if (size.Width < 1 || size.Height < 1) return null;
        var info = new SKImageInfo(size.Width, size.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var decoded = new SKBitmap(info);
        if (codec.GetPixels(info, decoded.GetPixels(), decoded.RowBytes, SKCodecOptions.Default) != SKCodecResult.Success) return null;
        var image = BitmapSource.Create(info.Width, info.Height, 96, 96, PixelFormats.Pbgra32, null,
            decoded.GetPixels(), decoded.RowBytes * info.Height, decoded.RowBytes);
        image.Freeze();
        return image;
    }

    // Caches the decoded image and hands it to every callback waiting on its url.
    private static void Finish(string url, BitmapSource image) {
        if (image.CanFreeze) image.Freeze();
        // When the 120th image is already stored, the next Finish clears both caches and the new
        // image becomes the only entry.
        if (Ready.Count >= Limit) {
            Ready.Clear();
            Soft.Clear();
        }
        Ready[url] = image;
        if (!Waiting.Remove(url, out var callbacks)) return;
        foreach (var callback in callbacks) callback(image);
    }

    // The same illustration shrunk until its finer marks vanish, blurred into flat colour and its saturation lifted.
    public static BitmapSource? Blurred(string url, bool preserveDetail) {
        // Works only on images already in Ready, and returns null for sides under 4 px. A cover of
        // 264×352 without preserveDetail becomes 36 wide and 36*352/264 = 48 high, within the 12
        // to 80 clamp.
        if (Soft.TryGetValue((url, preserveDetail), out var cached)) return cached;
        var decoded = Peek(url);
        if (decoded is null || decoded.PixelWidth < 4 || decoded.PixelHeight < 4) return null;
        var width = preserveDetail ? 132 : 36;
        var height = Math.Clamp(width * decoded.PixelHeight / decoded.PixelWidth, 12, preserveDetail ? 264 : 80);
        var converted = new FormatConvertedBitmap(new TransformedBitmap(decoded,
            new ScaleTransform((double)width / decoded.PixelWidth, (double)height / decoded.PixelHeight)),
            PixelFormats.Bgr32, null, 0);
        var (w, h) = (converted.PixelWidth, converted.PixelHeight);
        var stride = w * 4;
        var pixels = new byte[stride * h];
        converted.CopyPixels(pixels, stride, 0);
        var passes = preserveDetail ? 1 : 3;
        var radius = preserveDetail ? 2 : 3;
        // Each pass blurs rows and then columns. Swapping length and lines, and passing stride as
        // the step, makes the second call walk down columns.
        for (var pass = 0; pass < passes; pass++) {
            Box(pixels, w, h, stride, 4, radius);
            Box(pixels, h, w, 4, stride, radius);
        }
        for (var index = 0; index < pixels.Length; index += 4) {
            // Bgr32 stores blue first, so the weights apply to B, G and R. Each channel moves away
            // from its grey value by a factor of 1.35: a channel of 200 with a mono of 150 becomes
            // 217.
            var mono = pixels[index] * 0.11 + pixels[index + 1] * 0.59 + pixels[index + 2] * 0.3;
            for (var channel = 0; channel < 3; channel++)
                pixels[index + channel] = (byte)Math.Clamp(mono + (pixels[index + channel] - mono) * 1.35, 0, 255);
        }
        var result = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr32, null, pixels, stride);
        result.Freeze();
        return Soft[(url, preserveDetail)] = result;
    }

    // Box blur of each colour channel along one axis: every sample becomes the mean of the
    // radius * 2 + 1 samples around it, clamped at the edges.
    private static void Box(byte[] pixels, int length, int lines, int line, int step, int radius) {
        // Each line is copied into scratch first, so the sums read this pass's unblurred values
        // rather than samples already overwritten. With radius 3 the mean covers 7 samples, and at
        // i = 0 the clamp repeats the first sample four times.
        var scratch = new byte[length];
        for (var one = 0; one < lines; one++)
            for (var channel = 0; channel < 3; channel++) {
                var start = one * line + channel;
                for (var i = 0; i < length; i++) scratch[i] = pixels[start + i * step];
                for (var i = 0; i < length; i++) {
                    var sum = 0;
                    for (var k = -radius; k <= radius; k++) sum += scratch[Math.Clamp(i + k, 0, length - 1)];
                    pixels[start + i * step] = (byte)(sum / (radius * 2 + 1));
                }
            }
    }

    static ImageCache() {
        // Redirects are not followed, so a 3xx response falls under the non-retry branch and
        // returns null. A body over 4,000,000 bytes makes GetAsync throw HttpRequestException,
        // which DownloadAsync catches and retries once.
        Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, MaxConnectionsPerServer = 4 }) {
            Timeout = TimeSpan.FromSeconds(10), MaxResponseContentBufferSize = 4_000_000,
        };
    }
}
