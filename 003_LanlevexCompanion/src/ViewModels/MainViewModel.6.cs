/*
 * Handles the checkpoint and catalog side of the main view model. It fills in missing cover images
 * from a catalog lookup and applies game reassignments that the server reports as conflicts. It
 * decides when to prompt for a checkpoint after a play session and opens the checkpoint editor.
 * Drafts are kept locally and sent to the server a few at a time. The shared `state` collections,
 * the `deferred` queue with its `deferredAt` time, `nextSync` and `activeCheckpointEditor` tie
 * these steps together. Most changes to `state` are followed by `Save()` and a list refresh so the
 * stored copy and the UI stay in step.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using Lanlevex.Companion.Core;
using Lanlevex.Companion.Services;

namespace Lanlevex.Companion.ViewModels;

public sealed partial class MainViewModel :
    Observable, IDisposable
{
    /// <summary>
    /// Raised by OpenEditor, either with a newly built editor or with the editor that is already
    /// open and expanded.
    /// </summary>
    public event Action<CheckpointEditor>? LanleVexequested;
    /// <summary>
    /// Raised only by ShowResumeFrom, once per reply that carries a "resume" object.
    /// </summary>
    public event Action<ResumeInfo>? ResumeRequested;
    /// <summary>
    /// Raised from each editor's Closed handler, after the active editor field has been cleared if
    /// needed.
    /// </summary>
    public event Action? PopupsClosed;

    /// <summary>
    /// Forwards the error to StartupFailure, tagged with the Running stage rather than a startup
    /// stage.
    /// </summary>
    private static void Report(Exception error) =>
        StartupFailure.WriteReport(
            StartupStage.Running,
            error
        );

    /// <summary>
    /// Returns an empty set when the property is missing or is not an array. Items that are not
    /// strings are skipped, and repeated strings collapse into one entry.
    /// </summary>
    private static HashSet<string> Strings(
        JsonElement reply,
        string name
    )
    {
        if (
            !reply.TryGetProperty(
                name,
                out var strings
            ) ||
            strings.ValueKind
                != JsonValueKind.Array
        )
        {
            return [];
        }

        // The null-forgiving GetString is sound here because the Where above keeps only
        // String-kind items.
        return strings.EnumerateArray()
            .Where(
                item =>
                    item.ValueKind
                        == JsonValueKind.String
            )
            .Select(
                item =>
                    item.GetString()!
            )
            .ToHashSet();
    }

    /// <summary>
    /// Yields "" when the property is absent, is not a JSON string, or reads as null, so callers
    /// can test with Length == 0 instead of checking for null.
    /// </summary>
    private static string Text(
        JsonElement value,
        string name
    ) =>
        value.TryGetProperty(
            name,
            out var text
        ) &&
        text.ValueKind == JsonValueKind.String
            ? text.GetString() ?? ""
            : "";

    /// <summary>
    /// Collects the ids of games that have an empty cover anywhere in history, pending, rules or
    /// drafts, asks the catalog for them in one call, and patches every matching record through
    /// RepairGameCover.
    /// </summary>
    private async Task RepairMissingCoversAsync()
    {
        // The Exchange is evaluated last, so the flag is set to 1 only when the other checks pass.
        // If the previous value was 1, another repair is running and this call returns without
        // touching the flag.
        if (
            preview ||
            !Connected ||
            Interlocked.Exchange(
                ref missingCoverRepairRunning,
                1
            ) != 0
        )
        {
            return;
        }

        try
        {
            // The identity is captured before the await so that a sign-out or account switch
            // during the catalog call can be detected afterwards.
            var identity = state.Identity;
            if (identity is null)
            {
                return;
            }

            // Example: history holds ("g1",""), a rule holds ("g1","") and a draft holds
            // ("g2","x"). Only g1 has an empty cover, and Distinct removes the repeat, so ids is
            // ["g1"].
            var ids = state.History
                .Concat(state.Pending)
                .Select(
                    session =>
                        (
                            session.GameId,
                            session.CoverUrl
                        )
                )
                .Concat(
                    state.Rules.Select(
                        rule =>
                            (
                                rule.GameId,
                                rule.CoverUrl
                            )
                    )
                )
                .Concat(
                    state.Drafts.Select(
                        draft =>
                            (
                                draft.GameId,
                                draft.CoverUrl
                            )
                    )
                )
                .Where(
                    item =>
                        item.CoverUrl.Length == 0
                )
                .Select(
                    item => item.GameId
                )
                .Distinct(
                    StringComparer.Ordinal
                )
                .ToArray();
            // Nothing lacks a cover, so the catalog call is skipped.
            if (ids.Length == 0)
            {
                return;
            }

            // Uses the shared stop token, so shutting down cancels the lookup, which is then
            // swallowed by the catch below.
            var response = await catalog.CoversAsync(
                identity,
                ids,
                stop.Token
            );
            // While awaiting, the view model may have been disposed or disconnected, or the
            // identity may have changed. In any of these cases the reply is dropped so covers are
            // not written into the wrong account's state.
            if (
                disposed ||
                !Connected ||
                state.Identity != identity
            )
            {
                return;
            }

            var repaired = false;
            // The `|=` operator does not short-circuit, so every returned game is applied even
            // after one has already changed something.
            foreach (var game in response)
            {
                repaired |= RepairGameCover(game);
            }

            // Save and refresh run once for the whole batch, and only when at least one record
            // changed.
            if (repaired)
            {
                Save();
                RefreshLists();
                UpdateHero();
            }
        }
        catch (Exception error) when (
            error is ApiException or
                HttpRequestException or
                OperationCanceledException or
                JsonException or
                InvalidOperationException or
                KeyNotFoundException or
                IOException or
                UnauthorizedAccessException
        )
        {
            // Best effort.
        }
        finally
        {
            // Running in finally clears the flag after success, an early return or a caught error.
            // It also runs when an exception outside the filter escapes, so a later call can start
            // again.
            Interlocked.Exchange(
                ref missingCoverRepairRunning,
                0
            );
        }
    }

    /// <summary>
    /// Returns true if any record took the cover. Only covers that are empty (or blank, for app
    /// candidates) are filled, so a cover that is already set is never overwritten.
    /// </summary>
    private bool RepairGameCover(
        CatalogGame game
    )
    {
        // Rejects a game with an empty id, a blank cover URL, or a cover that Cover turns into a
        // null ImageUrl. Such a game changes nothing.
        if (
            game.Id.Length == 0 ||
            string.IsNullOrWhiteSpace(game.CoverUrl) ||
            new Cover(
                    game.Name,
                    game.CoverUrl
                ).ImageUrl is null
        )
        {
            return false;
        }

        // The null-forgiving operator is sound because the blank check above has already passed.
        var cover = game.CoverUrl!;
        var changed = false;
        for (var index = 0;
            index < state.Pending.Count;
            index++)
        {
            var item = state.Pending[index];
            if (
                item.GameId != game.Id ||
                item.CoverUrl.Length != 0
            )
            {
                continue;
            }

            // Records are immutable, so each match is replaced at its index with a `with` copy.
            // The loop never adds or removes items, so the indices stay valid.
            state.Pending[index] = item
                with
                {
                    CoverUrl = cover
                };
            changed = true;
        }

        for (var index = 0;
            index < state.History.Count;
            index++)
        {
            var item = state.History[index];
            if (
                item.GameId != game.Id ||
                item.CoverUrl.Length != 0
            )
            {
                continue;
            }

            state.History[index] = item
                with
                {
                    CoverUrl = cover
                };
            changed = true;
        }

        for (var index = 0;
            index < state.Rules.Count;
            index++)
        {
            var item = state.Rules[index];
            if (
                item.GameId != game.Id ||
                item.CoverUrl.Length != 0
            )
            {
                continue;
            }

            state.Rules[index] = item
                with
                {
                    CoverUrl = cover
                };
            changed = true;
        }

        for (var index = 0;
            index < state.Drafts.Count;
            index++)
        {
            var item = state.Drafts[index];
            if (
                item.GameId != game.Id ||
                item.CoverUrl.Length != 0
            )
            {
                continue;
            }

            state.Drafts[index] = item
                with
                {
                    CoverUrl = cover
                };
            changed = true;
        }

        // The most recently saved session is kept in its own field, outside the lists, and gets
        // the same fill-if-empty treatment.
        var last = lastSaved;
        if (
            last is not null &&
            last.GameId == game.Id &&
            last.CoverUrl.Length == 0
        )
        {
            lastSaved = last with
            {
                CoverUrl = cover
            };
            changed = true;
        }

        // Live trackers are updated through Reassign, keeping the same game id and name but
        // passing the new cover.
        foreach (var active in ActiveSessions)
        {
            var current =
                active.Tracker.Current;
            if (
                current is null ||
                current.GameId != game.Id ||
                current.CoverUrl.Length > 0
            )
            {
                continue;
            }

            active.Tracker.Reassign(
                game.Id,
                current.GameName,
                cover
            );
            changed = true;
        }

        // App candidates are tested with IsNullOrWhiteSpace, so a whitespace-only cover is also
        // replaced here, unlike the Length checks used above.
        for (var appIndex = 0;
            appIndex < state.Apps.Count;
            appIndex++)
        {
            var app = state.Apps[appIndex];
            var candidates = app.Candidates
                .Select(
                    candidate =>
                        candidate.Id ==
                            game.Id &&
                        string.IsNullOrWhiteSpace(
                            candidate.CoverUrl
                        )
                            ? candidate
                                with
                                {
                                    CoverUrl = cover
                                }
                            : candidate
                )
                .ToList();
            // SequenceEqual compares the rebuilt list with the old one item by item. When no
            // candidate changed, the app is left as it is and `changed` is not set.
            if (candidates.SequenceEqual(
                app.Candidates
            ))
            {
                continue;
            }

            state.Apps[appIndex] = app
                with
                {
                    Candidates = candidates
                };
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// For each conflict entry whose id matches a correction submitted in this batch and still held
    /// in state.Corrections, the history session is set back to the game named by the server. Any
    /// missing field becomes "".
    /// </summary>
    private void ApplyCorrectionConflicts(
        JsonElement reply,
        IReadOnlyList<Correction> submitted
    )
    {
        if (
            !reply.TryGetProperty(
                "correctionConflicts",
                out var conflicts
            ) ||
            conflicts.ValueKind !=
                JsonValueKind.Array
        )
        {
            return;
        }

        var kept = false;
        foreach (var entry in
            conflicts.EnumerateArray())
        {
            var id = Text(entry, "id");
            var correction = submitted
                .FirstOrDefault(
                    item => item.Id == id
                );
            // A conflict is skipped if its id was not in this submission, or if its correction has
            // been removed or replaced since the request went out.
            if (
                correction is null ||
                !state.Corrections.Contains(
                    correction
                )
            )
            {
                continue;
            }

            var index =
                state.History.FindIndex(
                    item => item.Id == id
                );
            // Only history is rewritten. The notice below is shown once, however many sessions
            // were kept.
            if (index >= 0)
            {
                state.History[index] =
                    state.History[index] with
                    {
                        GameId = Text(
                            entry,
                            "gameId"
                        ),
                        GameName = Text(
                            entry,
                            "name"
                        ),
                        CoverUrl = Text(
                            entry,
                            "coverUrl"
                        )
                    };
                kept = true;
            }
        }

        if (kept)
        {
            ShowInfo(
                "Original game kept",
                "A recording overlaps a session already saved for the requested game."
            );
        }
    }

    /// <summary>
    /// Paths are compared with ordinal case-insensitive matching, so "C:\Games\A.exe" and
    /// "c:\games\a.exe" count as the same path.
    /// </summary>
    private static bool SamePath(
        string a,
        string b
    ) =>
        string.Equals(
            a,
            b,
            StringComparison.OrdinalIgnoreCase
        );

    /// <summary>
    /// Returns the result of state.SittingSeconds for the current tracked session with its own
    /// ActiveSeconds set to zero. It is 0 when nothing is tracked or the session has no game id.
    /// </summary>
    private int EarlierSeconds
    {
        get
        {
            if (
                tracker.Current
                    is not { GameId.Length: > 0 } current
            )
            {
                return 0;
            }

            // The key joins the session id and game id, so the cached value is recomputed when a
            // new session starts or the session is reassigned to another game. It is not
            // recomputed while the key stays the same.
            var key = current.Id + current.GameId;
            if (earlier.Item1 != key)
            {
                earlier = (
                    key,
                    state.SittingSeconds(
                        current with
                        {
                            ActiveSeconds = 0
                        }
                    )
                );
            }

            return earlier.Item2;
        }
    }

    /// <summary>
    /// Both a live connection and the stored permission flag are required. SendDraftsAsync clears
    /// the flag when the server refuses checkpoints.
    /// </summary>
    public bool CanWriteCheckpoints =>
        Connected &&
        state.CanCheckpoint;

    /// <summary>
    /// Setting the value persists it at once and raises change notification. The setter has no
    /// equality check, so it saves even when the value is unchanged.
    /// </summary>
    public bool AskForCheckpoint
    {
        get => state.AskForCheckpoint;
        set
        {
            state.AskForCheckpoint = value;
            Save();
            Changed(nameof(AskForCheckpoint));
        }
    }

    public bool ShowResume
    {
        get => state.ShowResume;
        set
        {
            state.ShowResume = value;
            Save();
            Changed(nameof(ShowResume));
        }
    }

    /// <summary>
    /// Shown under the checkpoint option. It switches to setup guidance whenever
    /// CanWriteCheckpoints is false.
    /// </summary>
    public string CheckpointHint =>
        !CanWriteCheckpoints
            ? "First allow it on your phone: PC Companion, then this computer."
            : "Asks for a score and a note when you finish playing.";

    /// <summary>
    /// Queues the session for a later prompt instead of opening one right away. It returns early
    /// when checkpoints can't be written, prompting is off, the sitting is shorter than
    /// SuggestionSeconds, a checkpoint is already saved, or the session is already queued.
    /// </summary>
    private void AskForCheckpointAfter(
        RecordedSession session
    )
    {
        if (
            !CanWriteCheckpoints ||
            !state.AskForCheckpoint ||
            state.SittingSeconds(session) <
                SuggestionSeconds
        )
        {
            return;
        }

        if (CheckpointSaved(session))
        {
            return;
        }

        if (
            deferred.Any(
                item =>
                    item.Id == session.Id
            )
        )
        {
            return;
        }

        // The queue is capped at MaxActiveSessions entries. When it is full, the oldest entry is
        // dropped to make room.
        if (deferred.Count >= MaxActiveSessions)
        {
            deferred.Dequeue();
        }

        deferred.Enqueue(session);
        // The first attempt to show the prompt is pushed 2500 ms past the current Now() value.
        deferredAt = Now() + 2500;
    }

    /// <summary>
    /// Looks only at the head of the queue on each call. Each branch either drops that entry, moves
    /// deferredAt later, or opens the editor for it.
    /// </summary>
    private void ShowDeferredCheckpoint()
    {
        if (
            !deferred.TryPeek(out var session)
        )
        {
            return;
        }

        // Without permission no queued prompt could be saved, so the whole queue is cleared rather
        // than only the head.
        if (!CanWriteCheckpoints)
        {
            deferred.Clear();
            return;
        }

        var editor = activeCheckpointEditor;
        // An expanded editor is in use, so the prompt is retried 5000 ms later instead of
        // replacing it.
        if (editor is { Expanded: true })
        {
            deferredAt = Now() + 5000;
            return;
        }

        if (
            state.History.Any(
                item =>
                    item.Id == session.Id &&
                    CheckpointSaved(item)
            )
        )
        {
            deferred.Dequeue();
            return;
        }

        // The entry is dropped if the session ended more than DeferLimitMs ago, or if an active
        // session is again mapped to the same game.
        if (
            Now() - session.EndedAt >
                DeferLimitMs ||
            ActiveSessions.Any(
                item =>
                    SessionRule(item)?.GameId ==
                    session.GameId
            )
        )
        {
            deferred.Dequeue();
            return;
        }

        // Any counting session in the foreground delays the prompt by 5000 ms so it does not
        // interrupt play.
        if (
            ActiveSessions.Any(item =>
                item.IsCounting &&
                item.Observation.Foreground)
        )
        {
            deferredAt = Now() + 5000;
            return;
        }

        // The prompt opens collapsed. Setting deferredAt 25000 ms ahead spaces out the next queued
        // prompt.
        deferred.Dequeue();
        deferredAt = Now() + 25000;
        OpenCheckpoint(session, false);
    }

    /// <summary>
    /// Uses the latest stored copy of the session from pending or history, falling back to the
    /// argument. An existing draft for the session is reused so typed text survives. Either way the
    /// draft's Seconds is refreshed from the current ActiveSeconds.
    /// </summary>
    private void OpenCheckpoint(
        RecordedSession session,
        bool expanded
    )
    {
        var current =
            state.Pending.Concat(state.History)
                .FirstOrDefault(
                    s =>
                        s.Id == session.Id
                ) ??
            session;
        if (CheckpointSaved(current))
        {
            return;
        }

        var draft =
            state.Drafts.FirstOrDefault(
                d => d.SessionId == session.Id
            ) ??
            new CheckpointDraft(
                current.Id,
                current.GameId,
                current.GameName,
                current.CoverUrl,
                current.ActiveSeconds,
                current.EndedAt,
                0,
                "",
                "",
                "",
                false,
                "",
                current.PromptId,
                current.CheckpointId,
                false
            );
        OpenEditor(
            draft with
            {
                Seconds = current.ActiveSeconds
            },
            expanded
        );
    }

    /// <summary>
    /// While an expanded editor is open, it is raised again instead of being replaced, so its
    /// unsaved text is not lost. Otherwise a new editor becomes the active one.
    /// </summary>
    private void OpenEditor(
        CheckpointDraft draft,
        bool expanded
    )
    {
        var current = activeCheckpointEditor;
        if (current is { Expanded: true })
        {
            LanleVexequested?.Invoke(current);
            return;
        }

        savedUntil = 0;
        UpdateHero();
        var owner = state.Identity;
        var editor = new CheckpointEditor(
            draft,
            expanded,
            save: edited =>
                SaveDraft(edited),
            discard: DiscardDraft,
            keep: KeepDraft
        );

        activeCheckpointEditor = editor;
        // The identity check keeps an older editor's late Closed event from clearing a newer
        // editor that has since taken its place.
        editor.Closed += () =>
        {
            if (
                activeCheckpointEditor == editor
            )
            {
                activeCheckpointEditor = null;
            }

            PopupsClosed?.Invoke();
            return;
        };
        LanleVexequested?.Invoke(editor);
    }

    /// <summary>
    /// Sends nothing itself. It stores the draft and pulls nextSync to within 1500 ms so
    /// SendDraftsAsync picks it up. A draft whose session already has a checkpoint id is kept with
    /// that id and an error, and SendDraftsAsync never sends such a draft.
    /// </summary>
    private void SaveDraft(
        CheckpointDraft draft
    )
    {
        // Never add or overwrite a checkpoint that is already saved.
        var checkpoint = state.History
            .FirstOrDefault(
                item =>
                    item.Id == draft.SessionId
            )
            ?.CheckpointId;
        if (
            !string.IsNullOrEmpty(checkpoint)
        )
        {
            KeepDraft(
                draft
                    with
                    {
                        CheckpointId =
                            checkpoint,
                        Error =
                            "This checkpoint is already saved in your journal. Your text is kept here."
                    }
            );
            return;
        }

        nextSync = Math.Min(
            nextSync,
            Now() + 1500
        );
        KeepDraft(
            draft with { Error = "" }
        );
        return;
    }

    /// <summary>
    /// Does nothing while disconnected. Otherwise it replaces any draft for the same session, then
    /// adds the new draft at the end.
    /// </summary>
    private void KeepDraft(
        CheckpointDraft draft
    )
    {
        if (!Connected)
        {
            return;
        }

        state.Drafts.RemoveAll(
            d =>
                d.SessionId == draft.SessionId
        );
        // New drafts are appended, so index 0 is the oldest. Example: with 50 drafts for other
        // sessions, the oldest is removed and the count stays at 50 after the add. Replacing an
        // existing draft never triggers this, because RemoveAll has already lowered the count.
        if (state.Drafts.Count >= 50)
        {
            state.Drafts.RemoveAt(0);
        }

        state.Drafts.Add(draft);
        Save();
        RefreshLists();
    }

    /// <summary>
    /// Unlike KeepDraft, discarding works while disconnected.
    /// </summary>
    private void DiscardDraft(
        CheckpointDraft draft
    )
    {
        state.Drafts.RemoveAll(
            d =>
                d.SessionId == draft.SessionId
        );
        Save();
        RefreshLists();
    }

    /// <summary>
    /// Sends at most three drafts per call. A draft is sent only if it has no error, is not closed,
    /// has no checkpoint id, and its session is not still pending. The selection is copied to an
    /// array because state.Drafts changes across the awaits below.
    /// </summary>
    private async Task SendDraftsAsync()
    {
        var sendable = state.Drafts
            .Where(d =>
                d.Error.Length == 0 &&
                !d.Closed &&
                d.CheckpointId.Length == 0 &&
                !state.Pending
                    .Any(s =>
                        s.Id == d.SessionId
                    )
            )
            .Take(3)
            .ToArray();

        for (var index = 0;
            index < sendable.Length; index++)
        {
            var draft = sendable[index];
            // A draft discarded or replaced during an earlier await in this loop no longer matches
            // and is skipped. An edited copy is a different record.
            if (!state.Drafts.Contains(draft))
            {
                continue;
            }

            try
            {
                // Empty status or next-step text is sent as null rather than as an empty string.
                var reply = await api.SendAsync(
                    state,
                    "checkpoint",
                    new
                    {
                        ended = true,
                        sessionId = draft.SessionId,
                        score = draft.Score,
                        comment = draft.Comment,
                        spoiler = draft.IsSpoiler,
                        status = draft.Status.Length > 0
                            ? draft.Status
                            : null,
                        nextStep = draft.NextStep.Length > 0
                            ? draft.NextStep
                            : null,
                        playedDate = draft.PlayedDate
                    },
                    stop.Token
                );
                var duplicate = reply.TryGetProperty(
                        "alreadySaved",
                        out var marker
                    ) &&
                    marker.ValueKind ==
                        JsonValueKind.True;
                var id =
                    Text(
                        reply,
                        "id"
                    );
                // A reply without an id is treated as a 503 failure. No catch clause here matches
                // status 503, so the exception leaves this method before Save runs for this draft.
                if (id.Length == 0)
                {
                    throw new ApiException(
                        503,
                        ApiFailure.Other
                    );
                }

                var promptId = Text(
                    reply,
                    "promptId"
                );
                // If the server reports the checkpoint as already saved, or the draft changed
                // locally during the await, the checkpoint is confirmed but the local draft is
                // kept, so the user's text stays on the PC.
                if (
                    duplicate ||
                    !state.Drafts.Contains(draft)
                )
                {
                    state.ConfirmCheckpoint(
                        draft.SessionId,
                        promptId,
                        id
                    );
                    ShowInfo(
                        "Checkpoint already saved",
                        draft.GameName +
                            " · your text is kept on this PC."
                    );
                }
                else
                {
                    // Release protection only after the server has the checkpoint.
                    state.Drafts.RemoveAll(
                        d =>
                            d.SessionId == draft.SessionId
                    );
                    state.ConfirmCheckpoint(
                        draft.SessionId,
                        promptId,
                        id
                    );
                    ShowInfo(
                        "Checkpoint saved",
                        draft.GameName +
                            " · it's in your journal now."
                    );
                }

                RefreshConfirmedCheckpointEditor();
                RefreshOpenCheckpointDetail();
            }
            catch (ApiException error) when (
                error.Reason ==
                    ApiFailure.AlreadySaved ||
                error.Reason ==
                    ApiFailure.SuggestionClosed
            )
            {
                // The draft is marked Closed and given an error, which removes it from later sends
                // while its text is kept.
                var closedIndex =
                    state.Drafts.FindIndex(d =>
                        d.SessionId ==
                            draft.SessionId
                    );
                if (closedIndex >= 0)
                {
                    state.Drafts[closedIndex] =
                        state.Drafts[closedIndex]
                            with
                            {
                                Closed = true,
                                Error =
                                    "This checkpoint suggestion was already handled. Your text is kept here."
                            };
                }

                ShowInfo(
                    "Checkpoint suggestion already handled",
                    draft.GameName +
                        " · your text is kept on this PC."
                );
            }
            catch (ApiException error) when (
                error.Reason ==
                    ApiFailure.CheckpointNotAllowed
            )
            {
                // Clearing the stored permission makes CanWriteCheckpoints false, so later prompts
                // and sends stop.
                state.CanCheckpoint = false;
                FailDraft(
                    draft,
                    "Allow this computer to save checkpoints in PC Companion on your phone, then try again."
                );
            }
            catch (ApiException error) when (
                error.Reason ==
                    ApiFailure.RecordingMissing
            )
            {
                FailDraft(
                    draft,
                    "This recording is no longer in your account. Copy anything you need, then discard this one."
                );
            }
            catch (ApiException error) when (
                (error.Status == 400 ||
                    error.Status == 412) &&
                error.Reason == ApiFailure.Other
            )
            {
                FailDraft(
                    draft,
                    "Lanlevex couldn't accept this text. Edit it and try again."
                );
            }

            // Saves after every draft that gets here, whether it succeeded or hit one of the
            // handled failures.
            Save();
        }

        // While any error-free draft whose session is not pending remains, for example the drafts
        // beyond the first three, the next sync is pulled to within 15000 ms.
        if (
            state.Drafts.Any(
                d =>
                    d.Error.Length == 0 &&
                    !state.Pending.Any(
                        s =>
                            s.Id == d.SessionId
                    )
            )
        )
        {
            nextSync = Math.Min(
                nextSync,
                Now() + 15000
            );
        }
    }

    /// <summary>
    /// Sets the error on the stored draft when it still exists. The notice title is picked from the
    /// message prefix: "Allow this computer…" gives the permission title, "This recording…" gives
    /// the recording title, and anything else gives "Checkpoint not saved yet".
    /// </summary>
    private void FailDraft(
        CheckpointDraft draft,
        string error
    )
    {
        var index =
            state.Drafts.FindIndex(d =>
                d.SessionId == draft.SessionId
            );
        if (index >= 0)
        {
            state.Drafts[index] =
                state.Drafts[index] with
                {
                    Error = error
                };
        }

        var title =
            error.StartsWith(
                "Allow this computer",
                StringComparison.Ordinal
            )
                ? "Checkpoint permission needed"
                : error.StartsWith(
                    "This recording",
                    StringComparison.Ordinal
                )
                    ? "Recording unavailable"
                    : "Checkpoint not saved yet";
        ShowInfo(title, error);
    }

    /// <summary>
    /// A session counts as saved when it has a checkpoint id or its status begins with "Checkpoint
    /// saved".
    /// </summary>
    private static bool CheckpointSaved(
        RecordedSession session
    ) =>
        session.CheckpointId.Length > 0 ||
        session.Status.StartsWith(
            "Checkpoint saved",
            StringComparison.Ordinal
        );

    /// <summary>
    /// The lookup falls through to drafts only when no history session has the editor's id. A
    /// history session with an empty CheckpointId returns "" rather than null, so in that case the
    /// drafts are not consulted.
    /// </summary>
    private void RefreshConfirmedCheckpointEditor()
    {
        var editor = activeCheckpointEditor;
        if (
            editor is null ||
            editor.HasSavedCheckpoint
        )
        {
            return;
        }

        var checkpointId =
            state.History
                .FirstOrDefault(session =>
                    session.Id ==
                        editor.SessionId
                )
                ?.CheckpointId ??
            state.Drafts
                .FirstOrDefault(draft =>
                    draft.SessionId ==
                        editor.SessionId
                )
                ?.CheckpointId;
        if (
            !string.IsNullOrEmpty(
                checkpointId
            )
        )
        {
            editor.MarkAlreadySaved(
                checkpointId
            );
        }
    }

    /// <summary>
    /// The detail view is reopened when the selected session's status or checkpoint id differs from
    /// history, or when its view permission no longer matches CanWriteCheckpoints.
    /// </summary>
    private void RefreshOpenCheckpointDetail()
    {
        if (!DetailOpen)
        {
            return;
        }

        var selected = Detail;
        var session = selected is null
            ? null
            : state.History.FirstOrDefault(s =>
                s.Id == selected.Id);
        if (selected is null || session is null)
        {
            return;
        }

        if (
            selected.Status !=
                session.Status ||
            selected.CheckpointId !=
                session.CheckpointId ||
            selected.MayViewSavedCheckpoint !=
                CanWriteCheckpoints
        )
        {
            OpenDetail(selected.Id);
        }
    }

    /// <summary>
    /// Builds one attention item per draft that has an error. The detail text and action label
    /// depend on whether the draft has a checkpoint id or is closed. Choose opens the draft record
    /// captured when the list was built, expanded.
    /// </summary>
    private IEnumerable<AttentionItem>
        DraftsNeedingAttention() =>
        state.Drafts
            .Where(draft =>
                draft.Error.Length > 0
            )
            .Select(draft => new AttentionItem
            {
                Path = "",
                Exe = "",
                Title = "Checkpoint for " +
                    Shorten(
                        draft.GameName,
                        28
                    ),
                Detail = draft.CheckpointId.Length > 0
                    ? "Checkpoint saved · draft text kept"
                    : draft.Closed
                        ? "Suggestion closed · draft text kept"
                        : "Not saved yet · your text is kept",
                Action = draft.CheckpointId.Length > 0 ||
                        draft.Closed
                    ? "View draft"
                    : "Open",
                Choose = new RelayCommand(_ =>
                {
                    OpenEditor(draft, true);
                })
            });

    /// <summary>
    /// A missing or non-integer "days" gives 0. "progress" stays null unless it is a JSON number
    /// that fits in an int. The cover comes from CurrentRule, not from the reply.
    /// </summary>
    private void ShowResumeFrom(
        JsonElement reply
    )
    {
        if (
            !reply.TryGetProperty(
                "resume",
                out var resume
            ) ||
            resume.ValueKind !=
                JsonValueKind.Object
        )
        {
            return;
        }

        var days =
            resume.TryGetProperty(
                "days",
                out var value
            ) &&
            value.TryGetInt32(out var daysValue)
                ? daysValue
                : 0;
        int? progress =
            resume.TryGetProperty(
                "progress",
                out var progressValue
            ) &&
            progressValue.ValueKind ==
                JsonValueKind.Number &&
            progressValue.TryGetInt32(
                out var number
            )
                ? number
                : null;
        ResumeRequested?.Invoke(
            new ResumeInfo(
                Text(
                    resume,
                    "gameId"
                ),
                Text(
                    resume,
                    "name"
                ),
                days,
                Text(
                    resume,
                    "nextStep"
                ),
                Text(
                    resume,
                    "comment"
                ),
                progress,
                CurrentRule?.CoverUrl ??
                    ""
            )
        );
    }

    /// <summary>
    /// Drops the session from the known-sessions set and replaces any earlier correction for the
    /// same id. The oldest correction is evicted at 200. The next sync is pulled to within 2000 ms.
    /// </summary>
    private void AddCorrection(
        string id,
        string gameId
    )
    {
        state.CheckpointSyncKnownSessions
            .Remove(id);
        state.Corrections.RemoveAll(
            c => c.Id == id
        );
        if (state.Corrections.Count >= 200)
        {
            state.Corrections.RemoveAt(0);
        }

        state.Corrections.Add(
            new(id, gameId)
        );
        nextSync = Math.Min(
            nextSync,
            Now() + 2000
        );
    }

    /// <summary>
    /// Moves recent history sessions at the same path from the old rule's game to the new one, and
    /// queues a correction for each.
    /// </summary>
    private void CorrectHistory(
        string path,
        TrackingRule old,
        CatalogGame game
    )
    {
        // The window is 24 hours when the rule's source is "you" and 30 days otherwise. The long
        // literal matters: 30 days is 2,592,000,000 ms, which is more than int.MaxValue,
        // 2,147,483,647.
        var since =
            Now() -
            (old.Source == "you"
                ? 24L * 60 * 60 * 1000
                : 30L * 24 * 60 * 60 * 1000);
        for (
            var index = 0;
            index < state.History.Count;
            index++
        )
        {
            var session = state.History[index];
            if (
                SamePath(
                    session.Path,
                    path
                ) &&
                session.GameId == old.GameId &&
                session.EndedAt >= since &&
                Correctable(session)
            )
            {
                // PromptId is cleared because the rewritten session now belongs to a different
                // game.
                state.History[index] = session
                    with
                    {
                        GameId = game.Id,
                        GameName = game.Name,
                        CoverUrl =
                            game.CoverUrl ?? "",
                        PromptId = ""
                    };
                AddCorrection(
                    session.Id,
                    game.Id
                );
            }
        }
    }

    /// <summary>
    /// Sessions whose status begins with "Expired", "Not synced" or "Checkpoint saved" are never
    /// rewritten.
    /// </summary>
    private static bool
        Correctable(
            RecordedSession session
        ) =>
        !session.Status.StartsWith(
            "Expired",
            StringComparison.Ordinal
        ) &&
        !session.Status.StartsWith(
            "Not synced",
            StringComparison.Ordinal
        ) &&
        !session.Status.StartsWith(
            "Checkpoint saved",
            StringComparison.Ordinal
        );
}
