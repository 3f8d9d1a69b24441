namespace Lanlevex.Companion.Core;

/// <summary>
/// The global checkpoint shortcut: RegisterHotKey's modifier flags and a Windows virtual-key code.
/// </summary>
public sealed record CheckpointShortcutGesture(int Modifiers, int Key)
{
    public const int Alt = 0x1, Control = 0x2, Shift = 0x4, Super = 0x8;

    /// <summary>Ctrl, Alt or Super, with a letter, a number or F1–F11 (F12 is kept by Windows).</summary>
    public bool IsValid => (Modifiers & ~(Alt | Control | Shift | Super)) == 0 && (Modifiers & (Alt | Control | Super)) != 0
        && (Key is >= 'A' and <= 'Z' or >= '0' and <= '9' || Key is >= 0x70 and <= 0x7A);

    public string Label => string.Join(" + ", new[]
    {
        (Control, "Ctrl"), (Alt, "Alt"), (Shift, "Shift"), (Super, "Super")
    }.Where(part => (Modifiers & part.Item1) != 0).Select(part => part.Item2)
        .Append(Key >= 0x70 ? "F" + (Key - 0x6F) : ((char)Key).ToString()));
}
