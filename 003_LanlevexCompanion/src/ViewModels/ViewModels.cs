/*
 * Holds the view models behind the checkpoint popup and its cover art. CheckpointEditor copies a
 * draft's fields into editable properties, and its commands hand a rebuilt draft to the save,
 * discard or keep callback it was given. Observable raises change notifications, the two command
 * classes wire buttons to delegates, and Cover picks an accepted image URL and a tint pair from
 * the title.
 */
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Lanlevex.Companion.Core;
using Lanlevex.Companion.Updates;
using Microsoft.Win32;

namespace Lanlevex.Companion.ViewModels;

public sealed class CheckpointEditor : Observable
{
	/// <summary>
	/// Replaced only by MarkAlreadySaved; its field values are the baseline that Dirty compares the
	/// edits against.
	/// </summary>
	private CheckpointDraft draft;
	private readonly Action<CheckpointDraft> keep;
	/// <summary>
	/// Once decided is set, Save, Discard, MarkAlreadySaved and Abandon all return without acting.
	/// </summary>
	private bool expanded, spoiler, decided;
	private double score;
	private string comment, nextStep, status;

	public CheckpointEditor(CheckpointDraft draft, bool expanded, Action<CheckpointDraft> save,
		Action<CheckpointDraft> discard, Action<CheckpointDraft> keep)
	{
		this.draft = draft; this.expanded = expanded; this.keep = keep;
		score = draft.Score; comment = draft.Comment; nextStep = draft.NextStep;
		status = draft.Status; spoiler = draft.IsSpoiler;
		ExpandCommand = new RelayCommand(_ => Expanded = true);
		CloseCommand = new RelayCommand(_ => Closed?.Invoke());
		// Choosing the current status again clears it: with status "playing", passing "playing"
		// gives "" and passing "dropped" gives "dropped"; a non-string parameter gives "".
		StatusCommand = new RelayCommand(value => Status = value as string == Status ? "" : value as string ?? "");
		// decided is set before save runs, so a second press, or Abandon when the window then
		// closes, does nothing.
		SaveCommand = new RelayCommand(_ => { if (!CanSave || decided) return; decided = true; save(Result()); Closed?.Invoke(); });
		// The lambda captures the constructor parameter, so discard receives the draft as it was
		// passed in, without the edits.
		DiscardCommand = new RelayCommand(_ => { if (decided) return; decided = true; discard(draft); Closed?.Invoke(); });
	}

	public event Action? Closed;
	public ICommand ExpandCommand { get; }
	public ICommand CloseCommand { get; }
	public ICommand StatusCommand { get; }
	public ICommand SaveCommand { get; }
	public ICommand DiscardCommand { get; }
	public Cover Cover => new(draft.GameName, draft.CoverUrl);
	public string Title => draft.GameName;
	public string SessionId => draft.SessionId;
	public string Heading => HasSavedCheckpoint ? "Checkpoint already saved" : draft.Closed ? "Checkpoint suggestion closed" : "Save checkpoint";
	public bool HasSavedCheckpoint => draft.CheckpointId.Length > 0;
	public bool CanSubmitCheckpoint => !HasSavedCheckpoint && !draft.Closed;
	/// <summary>
	/// Joins the untrimmed comment and next step with a newline, skipping empty ones: Comment "a"
	/// and NextStep "" give "a".
	/// </summary>
	public string DraftCopyText => string.Join(Environment.NewLine, new[] { Comment, NextStep }.Where(value => value.Length > 0));
	public bool CanCopyDraft => !CanSubmitCheckpoint && DraftCopyText.Length > 0;
	public string Subtitle => $"{Format.Duration(draft.Seconds)} · {Format.Day(draft.EndedAt)}";
	public string Error => draft.Error;
	public bool HasError => Error.Length > 0;

	public void MarkAlreadySaved(string checkpointId)
	{
		if (decided) return;
		if (!Expanded) {
			decided = true;
			Closed?.Invoke();
			return;
		}
		// An expanded editor keeps the typed text and takes a draft copy carrying the id and
		// message; the getters below read draft, so their changes are raised by hand.
		draft = draft with {
			CheckpointId = checkpointId,
			Error = "This checkpoint is already saved in your journal. Your text is kept here.",
		};
		Changed(nameof(Heading)); Changed(nameof(HasSavedCheckpoint)); Changed(nameof(CanSave));
		Changed(nameof(CanSubmitCheckpoint)); Changed(nameof(Error)); Changed(nameof(HasError));
		Changed(nameof(CanCopyDraft));
		if (HasContent) keep(Result());
	}

	public bool Expanded {
		get => expanded;
		set { if (Set(ref expanded, value)) Changed(nameof(Compact)); }
	}
	public bool Compact => !Expanded;
	public double Score { get => score; set { if (Set(ref score, value)) { Changed(nameof(ScoreText)); Changed(nameof(CanSave)); } } }
	/// <summary>
	/// Zero or below shows as empty; otherwise one decimal with a period in every locale, so 8
	/// shows as "8.0".
	/// </summary>
	public string ScoreText => Score <= 0 ? string.Empty : Score.ToString("0.0", CultureInfo.InvariantCulture);
	public string Comment { get => comment; set { if (Set(ref comment, value)) Changed(nameof(CanSave)); } }
	public string NextStep { get => nextStep; set { if (Set(ref nextStep, value)) Changed(nameof(CanSave)); } }
	public bool IsSpoiler { get => spoiler; set => Set(ref spoiler, value); }
	public string Status {
		get => status;
		set {
			if (!Set(ref status, value)) return;
			foreach (var name in new[] { nameof(IsPlaying), nameof(IsCompleted), nameof(IsOnHold), nameof(IsDropped), nameof(CanSave) }) Changed(name);
		}
	}
	public bool IsPlaying => Status == "playing";
	public bool IsCompleted => Status == "completed";
	public bool IsOnHold => Status == "on_hold";
	public bool IsDropped => Status == "dropped";
	private bool HasContent => Score > 0 || Comment.Trim().Length > 0 || NextStep.Trim().Length > 0 || Status.Length > 0;
	public bool CanSave => CanSubmitCheckpoint && HasContent;
	/// <summary>
	/// Compares untrimmed values, so adding only a trailing space makes the editor dirty.
	/// </summary>
	public bool Dirty => Score != draft.Score || Comment != draft.Comment || NextStep != draft.NextStep || Status != draft.Status || IsSpoiler != draft.IsSpoiler;

	// closing the window reaches here; a draft that already carries an
	// error keeps its own message.
	public void Abandon()
	{
		// A compact, unchanged or empty editor is dropped without calling keep.
		if (decided || !Expanded || !Dirty || !HasContent) return;
		decided = true;
		keep(Result() with { Error = HasError ? Error : "You closed this before saving it." });
	}

	/// <summary>
	/// Trims both texts and keeps the spoiler flag only with a non-blank comment: IsSpoiler true
	/// with Comment "  " gives false.
	/// </summary>
	private CheckpointDraft Result() => draft with {
		Score = Score, Comment = Comment.Trim(), NextStep = NextStep.Trim(),
		Status = Status, IsSpoiler = IsSpoiler && Comment.Trim().Length > 0,
	};
}

public abstract class Observable : INotifyPropertyChanged
{
	public event PropertyChangedEventHandler? PropertyChanged;
	protected void Changed([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
		=> PropertyChanged?.Invoke(this, new(name));
	protected bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
	{
		// No event is raised when the value is unchanged; CallerMemberName fills in the calling
		// property's name.
		if (Equals(field, value)) return false;
		field = value;
		Changed(name);
		return true;
	}
}

public sealed class RelayCommand : ICommand
{
	private Action<object?> run;
	public RelayCommand(Action<object?> run) => this.run = run;
	/// <summary>
	/// Subscriptions are discarded and CanExecute is always true, so each action checks its own
	/// conditions, as Save does with CanSave.
	/// </summary>
	public event EventHandler? CanExecuteChanged { add { } remove { } }
	public bool CanExecute(object? parameter) => true;
	public void Execute(object? parameter) => run(parameter);
}

public sealed class AsyncCommand : ICommand
{
	private Func<object?, Task> action;
	private bool running;
	public AsyncCommand(Func<object?, Task> action) => this.action = action;
	public event EventHandler? CanExecuteChanged;
	public bool CanExecute(object? parameter) => !running;
	public async void Execute(object? parameter)
	{
		// running blocks overlapping runs; raising CanExecuteChanged lets bound controls disable
		// meanwhile, and the finally block re-enables them even when the action throws.
		if (running) return;
		running = true;
		CanExecuteChanged?.Invoke(this, EventArgs.Empty);
		try { await action(parameter); }
		finally { running = false; CanExecuteChanged?.Invoke(this, EventArgs.Empty); }
	}
}

public sealed record Cover(string Title, string? Url = null)
{
	public const string BundledPosters = "pack://application:,,,/Assets/Posters/";
	private static readonly (string Top, string Bottom)[] Tints = {
		("#C98B3A", "#5B3514"), ("#E8742A", "#3A1A0A"), ("#5C7BD9", "#1C2350"),
		("#3BC6B0", "#123B44"), ("#7B5BD0", "#22163F"), ("#8B9A5B", "#2B3018"),
		("#C9563A", "#3A140C"), ("#4B6B8A", "#16222E"),
	};

	public string Initials => Format.Initials(Title);
	/// <summary>
	/// Accepted only when the string parses as an absolute URI and is either https on
	/// images.igdb.com or starts with the bundled poster prefix; otherwise null.
	/// </summary>
	public string? ImageUrl => Url is not null && Uri.TryCreate(Url, UriKind.Absolute, out var uri)
		&& ((uri.Scheme == Uri.UriSchemeHttps && uri.Host == "images.igdb.com")
			|| Url.StartsWith(BundledPosters, StringComparison.Ordinal))
		? Url : null;
	public string TintTop => Tints[Index].Top;
	public string TintBottom => Tints[Index].Bottom;
	/// <summary>
	/// The uint cast keeps overflowed negative hashes in range: for the title "A", 17 * 31 + 65 =
	/// 592, and 592 % 8 = 0, the first tint.
	/// </summary>
	private int Index => (int)((uint)StableHash(Title) % (uint)Tints.Length);
	/// <summary>
	/// Unlike string.GetHashCode, which .NET randomizes per process, this gives a title the same
	/// tint on every run.
	/// </summary>
	private static int StableHash(string value)
	{
		unchecked
		{
			int hash = 17;
			foreach (var character in value) hash = hash * 31 + character;
			return hash;
		}
	}
}
