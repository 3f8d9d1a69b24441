/*
 * Fills a grid with a rotated lattice of poster tiles and scrolls them slowly along the rotated
 * columns, behind other content and never taking input. The posters are loaded once, in a shuffled
 * order, from application resources, and are shared by every wall. Each size change of a pixel or
 * more rebuilds the tiles so they cover the rotated view, then restarts the drift. The drift moves
 * exactly LoopRows rows and repeats, and Index repeats its choices every LoopRows rows, so each
 * jump back to the start shows identical tiles. Hiding or unloading the wall stops the animation,
 * and showing it again restarts it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace Lanlevex.Companion.Controls;

/// <summary>Poster tiles drifting diagonally behind the content.</summary>
public sealed class PosterWall : Grid
{
    const double TileWidth = 116, TileHeight = 156, Gutter = 6, Speed = 18, Angle = -45;
    const int PosterCount = 40, LoopRows = 6;
    /// <summary>
    /// Created on the first Build and shared by all instances, so the shuffle happens once per
    /// process.
    /// </summary>
    static readonly Lazy<ImageSource?[]> Posters = new(LoadPosters);
    readonly Canvas canvas;
    readonly TranslateTransform drift;
    /// <summary>
    /// Size of the last build; Build ignores sizes within one pixel of it.
    /// </summary>
    Size built;

    public PosterWall()
    {
        canvas = new Canvas { IsHitTestVisible = false };
        drift = new();
        ClipToBounds = true;
        IsHitTestVisible = false;
        Children.Add(canvas);
        SizeChanged += (_, e) => Build(e.NewSize);
        // Passing null removes the running animation, so an unloaded wall stops animating.
        Unloaded += (_, _) => drift.BeginAnimation(TranslateTransform.YProperty, null);
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true) StartDrift(); else drift.BeginAnimation(TranslateTransform.YProperty, null);
        };
    }

    public double WallOpacity { get => canvas.Opacity; set => canvas.Opacity = value; }

    static ImageSource?[] LoadPosters()
    {
        var rng = new Random();
        // Random sort keys shuffle the numbers 1 to 40, which name p01 through p40.
        return Enumerable.Range(1, PosterCount).OrderBy(_ => rng.Next())
            .Select((i) =>
            {
                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri($"pack://application:,,,/Assets/Posters/p{i:00}.jpg");
                    // Decoding at 174 pixels wide, not full size, keeps each bitmap small, and
                    // OnLoad reads the whole file during EndInit, so load errors surface inside
                    // this try.
                    bitmap.DecodePixelWidth = 174;
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    // Freezing makes the bitmap read-only, so one instance can be reused across
                    // tiles and walls.
                    bitmap.Freeze();
                    return (ImageSource?)bitmap;
                }
                catch (Exception error) when (error is IOException or NotSupportedException or UriFormatException) { return null; }
            })
            .OfType<ImageSource>().ToArray();
    }

    void Build(Size size)
    {
        // Zero sizes occur before layout; skipping near-equal sizes avoids rebuilding every tile
        // for sub-pixel changes.
        if (size.Width < 1 || size.Height < 1 || (Math.Abs(size.Width - built.Width) < 1 && Math.Abs(size.Height - built.Height) < 1)) return;
        built = size;
        canvas.Children.Clear();
        var posters = Posters.Value;
        /* Cover the rotated view with a margin, plus LoopRows extra rows for the drift to scroll into. */
        var x = TileWidth + Gutter;
        var y = TileHeight + Gutter;
        var radians = Angle * Math.PI / 180;
        var cos = Math.Abs(Math.Cos(radians));
        var sin = Math.Abs(Math.Sin(radians));
        // Span of the rotated view plus six tiles of margin. At 800 by 600 and 45 degrees, 990 +
        // 732 = 1722, giving ceil(1722 / 122) + 2 = 17 columns, while edge gives 15 loop rows and
        // 21 rows in all.
        var cover = size.Width * cos + size.Height * sin + x * 6;
        var edge = size.Width * sin + size.Height * cos + y * 6;
        var columns = (int)Math.Ceiling(cover / x) + 2;
        var loopRows = (int)Math.Ceiling(edge / y) + 2;
        var rows = loopRows + LoopRows;
        canvas.Width = columns * x;
        canvas.Height = rows * y;
        var fallback = new SolidColorBrush(Color.FromArgb(15, 255, 255, 255));
        fallback.Freeze();
        for (var row = 0; row < rows; row++)
        {
            for (var column = 0; column < columns; column++)
            {
                // With no posters loaded, faint translucent borders stand in for the tiles.
                FrameworkElement tile = posters.Length == 0
                    ? new Border { Background = fallback }
                    : new Image { Source = posters[Index(posters.Length, row, column)], Stretch = Stretch.UniformToFill };
                tile.Width = TileWidth;
                tile.Height = TileHeight;
                Canvas.SetLeft(tile, column * x + Gutter / 2);
                Canvas.SetTop(tile, row * y + Gutter / 2);
                canvas.Children.Add(tile);
            }
        }

        // The canvas is centred on the origin, using only its loopRows part vertically so the
        // extra rows hang below. The drift is applied before the rotation, so it moves along the
        // tilted columns. Only then is the whole canvas moved to the centre of the wall.
        canvas.RenderTransform = new TransformGroup
        {
            Children =
            {
                new TranslateTransform(-canvas.Width / 2, -loopRows * y / 2),
                drift,
                new RotateTransform(Angle),
                new TranslateTransform(size.Width / 2, size.Height / 2),
            },
        };
        // Top-left alignment puts the canvas at the grid origin, leaving all placement to the
        // transforms.
        canvas.HorizontalAlignment = HorizontalAlignment.Left;
        canvas.VerticalAlignment = VerticalAlignment.Top;
        StartDrift();
    }

    void StartDrift()
    {
        if (!Motion.Enabled || !IsVisible) return;
        // 6 rows of 162 make 972 units, which at 18 per second take 54 seconds per loop.
        var range = LoopRows * (TileHeight + Gutter);
        var fall = new DoubleAnimation(0, -range, TimeSpan.FromSeconds(range / Speed)) { RepeatBehavior = RepeatBehavior.Forever, FillBehavior = FillBehavior.Stop };
        // Capping the animation at 24 frames per second limits redraws of this large canvas.
        Timeline.SetDesiredFrameRate(fall, 24);
        drift.BeginAnimation(TranslateTransform.YProperty, fall);
    }

    /// <summary>
    /// Hashes a grid position to a non-negative int; the multiplications wrap on overflow in the
    /// default unchecked context, and the final mask clears the sign bit.
    /// </summary>
    static int Mix(int x, int y)
    {
        var h = x * 374761393 + y * 668265263;
        h = (h ^ (h >> 13)) * 1274126177;
        return (h ^ (h >> 16)) & int.MaxValue;
    }

    /// <summary>
    /// Picks the poster for a cell while avoiding the posters to its left, above and above-left.
    /// Rows are taken modulo LoopRows, so row 0's upper neighbour is row 5, which matches the wrap
    /// of the drift. A step between 1 and n - 1 never lands back on the same index.
    /// </summary>
    static int Index(int n, int row, int col)
    {
        if (n <= 1) return 0;
        row %= LoopRows;
        var above = (row + LoopRows - 1) % LoopRows;
        var a = Mix(row, col) % n;
        if (a == Mix(row, col - 1) % n || a == Mix(above, col) % n || a == Mix(above, col - 1) % n)
        {
            /* Still a pure function of position: step to another hashed slot, and step once more
             * if that one still matches a neighbour. */
            var step = 1 + Mix(row + 13, col + 7) % Math.Max(1, n - 1);
            a = (a + step) % n;
            if (n > 2 && (a == Mix(row, col - 1) % n || a == Mix(above, col) % n || a == Mix(above, col - 1) % n)) a = (a + step) % n;
        }

        return a;
    }
}
