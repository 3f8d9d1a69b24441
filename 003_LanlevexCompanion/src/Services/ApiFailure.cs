/*
 * Names the kinds of failure a service call reports; Other is the default value.
 */
namespace Lanlevex.Companion.Services;

public enum ApiFailure
{
    Other,
    ClockSkew,
    PairingUnavailable,
    Disconnected,
    AccountUnavailable,
    CheckpointNotAllowed,
    AlreadySaved,
    RecordingMissing,
    SuggestionClosed
}
