/*
 * Captures a seen window's executable path, owning process and its start time, and fullscreen and
 * foreground state; it prints as its file name.
 */
using System.IO;
using System.Text.Json.Serialization;

namespace Lanlevex.Companion.Core;

public sealed record WindowObservation(
    string Path,
    string Name,
    int ProcessId,
    long ProcessStartedAt,
    bool Fullscreen,
    bool Foreground = true
)
{
    public string FileName => System.IO.Path.GetFileName(Path);
    public override string ToString() => FileName;
}
