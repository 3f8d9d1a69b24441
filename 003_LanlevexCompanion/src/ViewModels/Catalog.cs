using System.Collections.ObjectModel;
using Lanlevex.Companion.Core;

namespace Lanlevex.Companion.ViewModels;

/// <summary>One recent entry with its cover, title and status.</summary>
public sealed class RecentItem
{
    /// <summary>A short hint; empty when there is none.</summary>
    public string Tag { get; init; } = "";
    /// <summary>A short heading for a run of entries; empty when there is none.</summary>
    public string Header { get; init; } = "";

    public RecentItem(string status)
    {
        // Null, empty or blank text is replaced by a fixed message before the switch below, so
        // Status is never null and every check on it sees real text.
        Status = string.IsNullOrWhiteSpace(status) ? "Recording status unavailable" : status;

        // One glyph and one tone per state, so the colour and shape agree. A
        // saved checkpoint gets the fuller mark because that is what was kept;
        // a suggestion shows its own bookmark shape. Neither is ever colour
        // alone — the status line itself also carries the word.
        (StatusIcon, statusTone) = Status switch
        {
            "Checkpoint saved" => ("M2,8 L6,12 L14,4", StatusTone.Saved),
            "Synced" => ("M2,5 H14 M11,2 L14,5 L11,8 M14,11 H2 M5,8 L2,11 L5,14", StatusTone.Synced),
            "Named on your phone" => ("M4,2 H12 V14 H4 Z M7,11 H9", StatusTone.Named),
            "Pending" => ("M8,2 V10 M5,7 L8,10 L11,7 M3,10 V14 H13 V10", StatusTone.Neutral),
            _ when Status.StartsWith("Checkpoint suggestion", StringComparison.Ordinal)
                => ("M3,14 V2 H13 L10,5.5 L13,9 H3", StatusTone.Suggestion),
            // Two offset frames: the shape of "more than one game", so it is
            // not confused with a single circled info mark.
            _ when Status.StartsWith("Overlapping", StringComparison.Ordinal)
                => ("M2,3 H10 V11 H2 Z M6,14 H14 V6", StatusTone.Neutral),
            _ when Status.StartsWith("Not synced", StringComparison.Ordinal)
                => ("M8,2 L14.5,14 H1.5 Z M8,6 V9 M8,11.5 V11.7", StatusTone.Warning),
            // Expired is not a failure: a clock face and a neutral tone.
            _ when Status.StartsWith("Expired", StringComparison.Ordinal)
                => ("M14,8 A6,6 0 1 1 2,8 A6,6 0 1 1 14,8 Z M8,4 V8 L10.5,9.5", StatusTone.Neutral),
            _ => ("M14,8 A6,6 0 1 1 2,8 A6,6 0 1 1 14,8 Z M8,7 V11 M8,4.5 V4.7", StatusTone.Neutral),
        };
    }

    public required Cover Cover { get; init; }
    public required string Title { get; init; }
    public required string Subtitle { get; init; }
    public string Status { get; }
    /// <summary>Whether the status line carries a hint — the grid hides that line otherwise.</summary>
    public bool HasTag => Tag.Length > 0;

    /// <summary>A short path geometry that accompanies the status text.</summary>
    public string StatusIcon { get; }

    /// <summary>
    /// Private, so callers see only the boolean flags below and never the tone itself.
    /// </summary>
    private enum StatusTone { Neutral, Saved, Synced, Suggestion, Named, Warning }

    /// <summary>
    /// Whether a checkpoint was saved. The word itself already says so
    /// ("Checkpoint saved"), so this is never colour alone: the glyph shape
    /// and the word both differ from the other states.
    /// </summary>
    public bool IsCheckpointSaved => statusTone == StatusTone.Saved;
    /// <summary>Delivered to this computer.</summary>
    public bool IsSynced => statusTone == StatusTone.Synced;
    /// <summary>A checkpoint suggestion.</summary>
    public bool IsSuggestion => statusTone == StatusTone.Suggestion;
    /// <summary>Named on the phone.</summary>
    public bool IsNamedOnPhone => statusTone == StatusTone.Named;
    /// <summary>The warning tone, kept apart from every other state.</summary>
    public bool HasSyncWarning => statusTone == StatusTone.Warning;

    /// <summary>The whole entry, spoken as one phrase: the name and its status.</summary>
    public string AccessibleName => Title + ". " + Status;

    /// <summary>Whether the view draws a header at all.</summary>
    public bool HasHeader => Header.Length > 0;

    /// <summary>
    /// Assigned only in the constructor from Status, so every Is/Has flag below is fixed for the
    /// life of the item.
    /// </summary>
    private readonly StatusTone statusTone;

    public System.Windows.Input.ICommand Open { get; init; }
}

/// <summary>One directly-openable game in the Start page's "Jump back in" row.</summary>
public sealed class JumpItem : Observable
{
    public required Cover Cover { get; init; }
    public required string Title { get; init; }
    public required string Subtitle { get; init; }
    public required System.Windows.Input.ICommand Play { get; init; }

    private bool canPlay;
    /// <summary>Whether this card can open a game right now.</summary>
    public bool CanPlay
    {
        get => canPlay;
        // Set reports whether the value actually changed, so Hint is re-announced only on a real
        // change; Hint is derived from CanPlay and raises no notice of its own.
        set { if (Set(ref canPlay, value)) Changed(nameof(Hint)); }
    }

    /// <summary>A small caption saying what a card does.</summary>
    public string Hint => CanPlay ? "Play " + Title : Title;
}

/// <summary>One day of the last-week strip. Lettered rather than numbered, so a run of columns reads as a week, not a ruler.</summary>
public sealed class DayItem
{
    public required string Letter { get; init; }
    public required string Hint { get; init; }
    public double Height { get; init; }
    public bool Today { get; init; }
    public bool Empty { get; init; }
}

/// <summary>A single save: which checkpoint it belongs to and everything in it.</summary>
public sealed class SessionDetail
{
    public required string Id { get; init; }
    public required string Path { get; init; }
    public required Cover Cover { get; init; }
    public required string Title { get; init; }
    public required string When { get; init; }
    public required string Duration { get; init; }
    public required string Status { get; init; }
    /// <summary>kind + "-" + id of a named checkpoint, "" when there is none.</summary>
    public string CheckpointId { get; init; } = "";
    /// <summary>Whether the session has a saved checkpoint.</summary>
    public bool HasSavedCheckpoint => CheckpointId.Length > 0 || Status.StartsWith("Checkpoint saved", StringComparison.Ordinal);
    /// <summary>Whether this viewer may open a checkpoint at all.</summary>
    public bool MayViewSavedCheckpoint { get; init; }
    /// <summary>
    /// Both conditions must hold: a saved checkpoint that this viewer may not open stays closed,
    /// and permission without a checkpoint shows nothing.
    /// </summary>
    public bool CanViewSavedCheckpoint => HasSavedCheckpoint && MayViewSavedCheckpoint;
    /// <summary>A manual label for this run, "" when there is none.</summary>
    public string Label { get; init; } = "";
    public bool HasLabel => Label.Length > 0;

    /// <summary>Whether the save is writable.</summary>
    public bool CanWrite { get; init; }
    /// <summary>Whether this save can be corrected at all.</summary>
    public bool CanCorrect { get; init; }
}

/// <summary>One "which game was that?" note awaiting a decision.</summary>
public sealed class AttentionItem
{
    public required string Path { get; init; }
    public required string Exe { get; init; }
    public required string Title { get; init; }
    public required string Detail { get; init; }
    /// <summary>The action's caption, "Choose" by default.</summary>
    public string Action { get; init; } = "Choose";
    public required System.Windows.Input.ICommand Choose { get; init; }
    /// <summary>Let this executable keep tracking without asking; null when it cannot be offered.</summary>
    public System.Windows.Input.ICommand Ignore { get; init; }
    /// <summary>Move past this note without keeping the save.</summary>
    public System.Windows.Input.ICommand Skip { get; init; }

    /// <summary>Whether "Ignore" is offered.</summary>
    public bool CanIgnore => Ignore is not null;
    /// <summary>Whether "Skip" is offered — a note deserves a low-noise way out of it.</summary>
    public bool CanSkip => Skip is not null;
}

/// <summary>
/// The card that shows where the last session stands: the game, how long
/// since it was played, the next step and comment noted for it, and its progress.
/// </summary>
public sealed class ResumeCard
{
    private readonly ResumeInfo info;

    public ResumeCard(ResumeInfo info)
    {
        this.info = info;
        // The handler is read when the command runs, not when it is created, so an owner that
        // subscribes to Closed after construction is still called; with no subscriber the command
        // does nothing.
        CloseCommand = new RelayCommand(_ => Closed?.Invoke());
    }

    /// <summary>Raised when the owner takes the card away; the page drops it.</summary>
    public event Action Closed;
    public System.Windows.Input.ICommand CloseCommand { get; }

    /// <summary>
    /// Built again on every read from the stored info, just as the other properties read straight
    /// from it.
    /// </summary>
    public Cover Cover => new(info.Name, info.CoverUrl);
    public string Title => info.Name;
    public string Away => info.Away;
    public string NextStep => info.NextStep;
    /// <summary>
    /// These length checks assume the info never carries a null NextStep or Comment.
    /// </summary>
    public bool HasNextStep => info.NextStep.Length > 0;
    public string Comment => info.Comment;
    public bool HasComment => info.Comment.Length > 0;
    /// <summary>How far along the owner said the game is, 0..100.</summary>
    public bool HasProgress => info.Progress is > 0;
    /// <summary>
    /// A null Progress becomes 0 here, giving an empty bar; HasProgress is false for null, 0 and
    /// negative values alike. Example: 40 gives 0.4.
    /// </summary>
    public double ProgressFraction => (info.Progress ?? 0) / 100.0;
    /// <summary>
    /// A null Progress prints as "%" alone, so this text is only meaningful when HasProgress is
    /// true.
    /// </summary>
    public string ProgressText => $"{info.Progress}%";
}

/// <summary>One row of the "this week" strip.</summary>
public sealed class WeekItem
{
    public required Cover Cover { get; init; }
    public required string Title { get; init; }
    public required string Time { get; init; }
    public double Share { get; init; }
}

/// <summary>
/// A row that can be toggled. Its own type rather than a bare string, so a
/// row can carry a badge and a subtitle next to the game it offers.
/// </summary>
public sealed class ChoiceItem : Observable
{
    /// <summary>The command that selects this row.</summary>
    public System.Windows.Input.ICommand Select { get; set; }

    private bool selected;

    public required Core.CatalogGame Game { get; init; }
    /// <summary>
    /// A new Cover is built on every read, so a binding gets a fresh object each time it asks for
    /// it.
    /// </summary>
    public Cover Cover => new(Game.Name, Game.CoverUrl);
    public string Title => Game.Name;
    public string Subtitle { get; init; } = "";
    public string Badge { get; init; } = "";
    public bool HasBadge => Badge.Length > 0;
    /// <summary>Whether the catalog does not know this game at all.</summary>
    public bool IsNew => !Game.InCatalog;
    /// <summary>
    /// Set raises the change notice only when the value really differs.
    /// </summary>
    public bool Selected { get => selected; set => Set(ref selected, value); }
}

public sealed class AppChoice
{
    public required string Path { get; init; }
    public required string Exe { get; init; }
    public required string Title { get; init; }
    public required System.Windows.Input.ICommand Pick { get; init; }
}

/// <summary>A saved hint for one executable, shown and removable under Settings.</summary>
public sealed class RuleItem
{
    public required TrackingRule Rule { get; init; }
    public string Title => Rule.FileName;
    /// <summary>
    /// A blocked rule shows only the ignored message, whatever game or label it holds; otherwise
    /// the label is added after " · " only when it is non-empty.
    /// </summary>
    public string Subtitle => Rule.Blocked
        ? "Ignored on this computer"
        : Rule.GameName + (Rule.Label.Length > 0 ? " · " + Rule.Label : "");
    public required System.Windows.Input.ICommand Remove { get; init; }
    /// <summary>Opens the editor with this exact rule; null when that cannot be offered from here.</summary>
    public System.Windows.Input.ICommand Edit { get; init; }
    /// <summary>Whether the rule can be edited from here.</summary>
    public bool CanEdit => Edit is not null;
}

internal static class CollectionExtensions
{
    /// <summary>
    /// Clears first and adds one at a time, so a bound view sees a reset followed by one add per
    /// item rather than a single swap. A null source throws only after the target has already been
    /// cleared, leaving it empty.
    /// </summary>
    public static void Replace<T>(this ObservableCollection<T> target, IEnumerable<T> source)
    {
        // Clearing first means passing the target itself as the source would enumerate an empty
        // collection.
        target.Clear();
        foreach (var item in source)
            target.Add(item);
    }
}

/// <summary>
/// Exactly what the saved page shows, decided in one place so there is no
/// state where the title has loaded but the checkpoint has not. A record,
/// so two views compare by value.
/// </summary>
public sealed record SavedCheckpointView(
    bool IsLoading = false,
    string Error = "",
    string Summary = "",
    string Note = "",
    string NextStep = "",
    bool IsSpoiler = false)
{
    public bool HasError => Error.Length > 0;
    /// <summary>
    /// Details show only when neither loading nor an error is set; loading with an error shows
    /// neither.
    /// </summary>
    public bool HasDetails => !IsLoading && !HasError;
    public bool HasNote => Note.Length > 0;
    public bool HasNextStep => NextStep.Length > 0;
}
