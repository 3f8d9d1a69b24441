/*
 * Holds a device's keys, identifiers and a sequence counter, all settable for JSON serialization.
 */
using System.Text.Json.Serialization;

namespace Lanlevex.Companion.Core;

public sealed class DeviceIdentity
{
    public long Sequence { get; set; }

    /// <summary>
    /// Not serialized; true only when both Uid and PrivateKey are non-empty.
    /// </summary>
    [JsonIgnore] public bool Connected => Uid.Length > 0 && PrivateKey.Length > 0;

    public string PrivateKey { get; set; } = "";
    public string PublicKey { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string Uid { get; set; } = "";
}
