/*
 * Runs one sync round trip with the account service. It gathers batches of queued work from state
 * (pending recordings, unresolved sessions, corrections, acknowledgements, dismissals and
 * checkpoint lookups) and sends them in one "sync" request. It then writes the per-item results,
 * renames, checkpoint data, phone decisions and pending statuses back into state, and saves. The
 * network semaphore is tried without waiting, so an overlapping call returns at once instead of
 * queuing. The next attempt is scheduled through nextSync, and the interval shortens while queued
 * work remains.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Lanlevex.Companion.Core;
using Lanlevex.Companion.Integrations;
using Lanlevex.Companion.Services;

namespace Lanlevex.Companion.ViewModels;

public sealed partial class MainViewModel : Observable, IDisposable
{
    private enum ProgramPickerPurpose { Play, Ignore, Map, RepairIgnore }

    private async Task SyncAsync(bool manual)
    {
        if (!Connected || preview) return;
        // WaitAsync(0) only succeeds if the semaphore is free right now. This return sits outside
        // the try block, so the finally block's Release never runs for a semaphore that was not
        // acquired.
        if (!await network.WaitAsync(0)) return;
        try
        {
            long now = Now();
            // The default delay is 900000 ms (15 minutes) when there is no presence session and
            // nothing is queued. Otherwise it is 120000 ms (2 minutes). Later steps can only
            // shorten this.
            nextSync = now + (PresenceSession is null && state.Pending.Count == 0 && state.Corrections.Count == 0
                && state.Dismiss.Count == 0
                && !state.Unresolved.Any(unresolved => !unresolved.Uploaded) ? 900000 : 120000);
            // Pending recordings older than KeepMs are completed locally and never uploaded.
            // ToArray takes a snapshot first, so the loop does not enumerate Pending while items
            // are completed.
            foreach (RecordedSession item in state.Pending.Where(item => item.StartedAt < now - KeepMs).ToArray())
                Complete(item, "Expired · kept on this PC");
            QueueNamed();
            // While paused or locked, presence is sent as null even if a session is running.
            RecordedSession? presence = Paused || locked ? null : PresenceSession;
            // Each batch is capped: MaxActiveSessions recordings, 5 unresolved sessions and 20 of
            // each other kind. Anything left over is picked up by the 5-second follow-up scheduled
            // further down.
            RecordedSession[] sent = state.Pending.Take(MaxActiveSessions).ToArray();
            // An unresolved session is only sent if it is not yet uploaded, its exe name is 1 to
            // 80 characters long and it started within KeepMs.
            UnresolvedSession[] unresolved = state.Unresolved
                .Where(u => !u.Uploaded && u.Exe.Length is > 0 and <= 80 && u.Session.StartedAt > now - KeepMs)
                .Take(5).ToArray();
            Correction[] corrections = state.Corrections.Take(20).ToArray();
            string[] ackRenames = state.AckRenames.Take(20).ToArray();
            // Resume data is requested only when the user wants it, checkpoints are allowed,
            // presence is being sent and no exclusive fullscreen window is active.
            bool includeResume = state.ShowResume && state.CanCheckpoint && presence != null
                && !WindowMonitor.ExclusiveFullscreen();
            string[] acks = state.Acknowledge.Take(20).ToArray();
            string[] dismiss = state.Dismiss.Take(20).ToArray();
            string[] checkpointLookups = state.CanCheckpoint ? state.CheckpointLookups() : [];
            // Candidate games for each unresolved session come from the app whose path matches
            // case-insensitively. Only catalog entries are kept, up to 5. Titles are cleaned to
            // 120 characters and names to 100.
            JsonElement result = await api.SendAsync(state, "sync",
                new
                {
                    recordings = sent.Select(s => new DesktopRecordingPayload(s.Id, s.GameId,
                        s.StartedAt, s.EndedAt, s.ActiveSeconds, s.LanleVexequested)).ToArray(),
                    unresolved = unresolved.Select(u => new
                    {
                        id = u.Session.Id,
                        exe = u.Exe,
                        title = Format.Clean(u.Title, 120),
                        startedAt = u.Session.StartedAt,
                        endedAt = u.Session.EndedAt,
                        activeSeconds = u.Session.ActiveSeconds,
                        candidates = (state.Apps.FirstOrDefault(a => a.Path.Equals(u.Path,
                            StringComparison.OrdinalIgnoreCase))?.Candidates ?? [])
                            .Where(g => g.InCatalog).Take(5)
                            .Select(g => new { gameId = g.Id, name = Format.Clean(g.Name, 100) }).ToArray(),
                    }).ToArray(),
                    acknowledge = acks,
                    dismiss,
                    corrections = corrections.Select(c => new { id = c.Id, gameId = c.GameId }).ToArray(),
                    acknowledgeRenames = ackRenames,
                    includeResume,
                    presence = presence is null ? null : new { gameId = presence.GameId },
                    checkpoint = new
                    {
                        revision = state.CheckpointSyncRevision,
                        checkpointLookups,
                        checkpointLookupReady = true,
                    },
                }, stop.Token);
            accountUnavailable = false;
            ApplyAccountAvatar(result);
            bool checkpointSync = result.TryGetProperty("checkpointSync", out JsonElement syncReport)
                && syncReport.ValueKind == JsonValueKind.Object;
            foreach (JsonElement item in result.GetProperty("results").EnumerateArray())
            {
                // Each result is matched by id to the batch that was sent, then to the current
                // Pending entry. A result is ignored if its id was not sent or was removed from
                // Pending during the request.
                RecordedSession? sentSession = sent.FirstOrDefault(s => s.Id == item.GetProperty("id").GetString());
                RecordedSession? session = sentSession is null ? null
                    : state.Pending.FirstOrDefault(s => s.Id == sentSession.Id);
                if (sentSession != null && session != null)
                {
                    // The game was changed while the request was in flight, so the server recorded
                    // the old game. A correction carrying the new game id is queued.
                    if (session.GameId != sentSession.GameId)
                        AddCorrection(session.Id, session.GameId);
                    string ack = item.GetProperty("status").GetString()!;
                    string promptId = item.TryGetProperty("promptId", out JsonElement prompt)
                        && prompt.ValueKind == JsonValueKind.String ? prompt.GetString() ?? "" : "";
                    string? reason = item.TryGetProperty("reason", out JsonElement reasonValue) ? reasonValue.GetString() : null;
                    RecordedSession completed = session with { PromptId = promptId };
                    // The reason is only consulted when the status is not one of the three known
                    // values.
                    string label = ack switch
                    {
                        "suggested" => "Checkpoint suggestion sent to your phone",
                        "recorded" => "Synced",
                        "overlap" => "Overlapping time · counted once",
                        _ when reason == "failed-precondition" => "Not synced · game missing from the catalog",
                        _ => "Not synced",
                    };
                    Complete(completed, label);
                    // The checkpoint link is recorded only when the server saw the same game the
                    // session holds now.
                    if (checkpointSync && session.GameId == sentSession.GameId)
                        state.KnowCheckpointLink(session.Id);
                    if (ack == "suggested" && !WindowVisible)
                        Notify?.Invoke($"{session.GameName} · {session.Duration}", "A checkpoint suggestion is waiting on your phone.");
                }
            }
            HashSet<string> corrected = Strings(result, "corrected");
            // Conflicts are applied before the removal below, while the corrected set and the sent
            // corrections are still known.
            ApplyCorrectionConflicts(result, corrections);
            state.Corrections.RemoveAll(c => corrected.Contains(c.Id)
                && corrections.Contains(c)); // leave a new pick, queued while the request was in flight
            // Only the renames sent in this request are removed. Renames queued during the request
            // remain for the next sync.
            state.AckRenames.RemoveAll(x => ackRenames.Contains(x));
            ApplyRenames(result);
            // A missing canCheckpoint flag, or any value other than JSON true, turns checkpoints
            // off.
            state.CanCheckpoint = result.TryGetProperty("canCheckpoint", out JsonElement canCheckpoint)
                && canCheckpoint.ValueKind == JsonValueKind.True;
            if (state.CanCheckpoint && checkpointSync)
            {
                state.ApplyCheckpointSync(syncReport);
                RefreshConfirmedCheckpointEditor();
                // While checkpoint lookups are still outstanding, the next sync is pulled in to at
                // most 15 seconds from now.
                if (state.CheckpointLookups().Length > 0)
                    nextSync = Math.Min(nextSync, Now() + 15000);
            }
            if (!state.CanCheckpoint) ResetSavedCheckpointView();
            RefreshOpenCheckpointDetail();
            Changed(nameof(SavedCanWrite));
            state.Acknowledge.RemoveAll(x => acks.Contains(x));
            state.Dismiss.RemoveAll(x => dismiss.Contains(x));
            if (result.TryGetProperty("resolved", out JsonElement resolved))
                foreach (JsonElement item in resolved.EnumerateArray())
                {
                    string id = item.GetProperty("id").GetString() ?? "";
                    string? gameId = item.TryGetProperty("gameId", out JsonElement g)
                        && g.ValueKind == JsonValueKind.String ? g.GetString() : null;
                    string? name = item.TryGetProperty("name", out JsonElement n)
                        && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
                    PhoneDecision(id, gameId, name);
                }

            // Set when any pending result reports that it is still waiting. That suppresses the
            // quick retry for unresolved sessions only.
            bool waiting = false;
            if (result.TryGetProperty("pending", out JsonElement pendingResults))
                foreach (JsonElement item in pendingResults.EnumerateArray())
                    if (state.ApplyPendingSyncResult(item.GetProperty("id").GetString() ?? "",
                        item.GetProperty("status").GetString() ?? "",
                        item.TryGetProperty("reason", out JsonElement reason) && reason.ValueKind == JsonValueKind.String
                            ? reason.GetString() : null)) waiting = true;
            failures = 0;
            lastSyncAt = Now();
            // A 5-second follow-up is scheduled while work remains queued. The age check uses now,
            // captured before the request, matching the filter that built the batch.
            if (state.Pending.Count > 0 || (!waiting && state.Unresolved.Any(u => !u.Uploaded
                && u.Session.StartedAt > now - KeepMs && u.Exe.Length is > 0 and <= 80))
                || state.Acknowledge.Count > 0 || state.AckRenames.Count > 0 || state.Corrections.Count > 0)
                nextSync = Now() + 5000;
            // State is saved after all results are applied and before drafts are sent and matches
            // are retried.
            Save();
            ShowResumeFrom(result);
            await SendDraftsAsync();
            RetryMatchesAsync();
        }
        catch (ApiException exception) when (exception.Reason == ApiFailure.Disconnected)
        {
            Disconnected("This computer was disconnected from your account. Scan the code to connect again — your unsent recordings are kept for the same account.", true);
        }
        catch (ApiException exception) when (exception.Reason == ApiFailure.AccountUnavailable)
        {
            // An unavailable account backs off for 15 minutes. The failure count is left
            // unchanged.
            accountUnavailable = true;
            nextSync = Now() + 900000;
        }
        catch (ApiException) { RetryLater(); }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException
            or System.Text.Json.JsonException or InvalidOperationException or KeyNotFoundException) { RetryLater(); }
        catch (Exception exception) { Report(exception); RetryLater(); }
        finally
        {
            // Releases the semaphore acquired at the start, whether the sync succeeded or failed.
            network.Release();
            RefreshLists();
            Changed(nameof(SyncText));
            Changed(nameof(SyncHealthy));
        }
        Changed(nameof(CheckpointHint));
        Changed(nameof(CanWriteCheckpoints));
        // failures is reset to zero on success. So this message only appears for a manual sync
        // when the count is still above zero after this attempt.
        if (manual && failures > 0)
            ShowInfo("Can't reach Lanlevex", "Your play time is saved here and will sync automatically.");
    }
}
