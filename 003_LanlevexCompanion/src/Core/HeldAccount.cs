/*
 * Groups an account's locally held state into mutable lists, plus a hold timestamp and checkpoint
 * sync fields, with no behavior of its own.
 */
namespace Lanlevex.Companion.Core;

public sealed class HeldAccount
{
    /// <summary>
    /// Every list starts empty rather than null, though an explicit null in deserialized JSON can
    /// still replace it.
    /// </summary>
    public List<TrackingRule> Rules { get; set; } = [];
    public List<UnresolvedApp> Apps { get; set; } = [];
    public List<RecordedSession> Pending { get; set; } = [];
    public List<UnresolvedSession> Unresolved { get; set; } = [];
    public List<RecordedSession> History { get; set; } = [];
    public List<string> Acknowledge { get; set; } = [];
    public List<string> Dismiss { get; set; } = [];
    public List<Correction> Corrections { get; set; } = [];
    public List<CheckpointDraft> Drafts { get; set; } = [];
    public long HeldAt { get; set; }
    public long CheckpointSyncRevision { get; set; }
    public List<string> CheckpointSyncKnownSessions { get; set; } = [];
    public bool UsesSessionCheckpointLinks { get; set; }
}
