using System.Windows;
using System.Windows.Media;
using QRCoder;

namespace Lanlevex.Companion.Controls;

/// <summary>
/// Draws the pairing QR dark modules (ECC Q, automatically chosen version) for a phone to scan.
/// The quiet zone stays transparent; the surrounding white card supplies it.
/// </summary>
public sealed class PairingQrControl : FrameworkElement
{
    public static readonly DependencyProperty PayloadProperty = DependencyProperty.Register(
        nameof(Payload), typeof(string), typeof(PairingQrControl),
        new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender, OnPayloadChanged));

    /// <summary>
    /// Frozen once and shared across all instances, which also makes it usable from any thread.
    /// </summary>
    static readonly Brush Dark = Freeze(new SolidColorBrush(Color.FromRgb(0x0E, 0x15, 0x22)));

    bool[][] modules = Array.Empty<bool[]>();

    public PairingQrControl()
    {
        // Aliased edges with pixel snapping keep module boundaries hard so the code stays
        // scannable when scaled.
        RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
        SnapsToDevicePixels = true;
    }

    public string Payload { get => (string)GetValue(PayloadProperty); set => SetValue(PayloadProperty, value); }

    static Brush Freeze(Brush brush) { brush.Freeze(); return brush; }

    static void OnPayloadChanged(DependencyObject target, DependencyPropertyChangedEventArgs args)
    {
        var control = (PairingQrControl)target;
        var payload = args.NewValue as string ?? "";
        // An empty payload clears the modules, and OnRender then draws nothing.
        if (payload.Length == 0) { control.modules = Array.Empty<bool[]>(); return; }
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q, forceUtf8: false,
            utf8BOM: false, eciMode: QRCodeGenerator.EciMode.Default, requestedVersion: -1);
        // Each module row is flattened to a plain bool array so rendering does not go through the
        // library's row type.
        bool[][] matrix = data.ModuleMatrix.Select(row => row.Cast<bool>().ToArray()).ToArray();
        // Strip the library's 4-module quiet zone; the white card supplies it.
        control.modules = matrix.Length > 8
            ? matrix.Skip(4).Take(matrix.Length - 8).Select(row => row.Skip(4).Take(row.Length - 8).ToArray()).ToArray()
            : matrix;
    }

    /// <summary>
    /// Desired size is one unit per module, so a parent that stretches the control sets the module
    /// size; at least 1 keeps layout from collapsing to zero.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
        => new(Math.Max(1, modules.Length), Math.Max(1, modules.Length));

    protected override void OnRender(DrawingContext context)
    {
        int count = modules.Length;
        if (count == 0) return;
        // One merged geometry, filled once: a separate rect per dark module leaks a hairline of
        // transparency down every seam when the unit is fractional at the rendered size.
        var merged = new StreamGeometry();
        using (var geometry = merged.Open())
            for (int row = 0; row < count; row++)
                for (int col = 0; col < count; col++)
                    if (modules[row][col])
                    {
                        // Open figures in one stream, filled together, make adjacent dark modules
                        // share edges exactly.
                        geometry.BeginFigure(new Point(col, row), isFilled: true, isClosed: true);
                        geometry.LineTo(new Point(col + 1, row), isStroked: false, isSmoothJoin: false);
                        geometry.LineTo(new Point(col + 1, row + 1), isStroked: false, isSmoothJoin: false);
                        geometry.LineTo(new Point(col, row + 1), isStroked: false, isSmoothJoin: false);
                    }
        merged.Freeze();
        context.DrawGeometry(Dark, null, merged);
    }
}
