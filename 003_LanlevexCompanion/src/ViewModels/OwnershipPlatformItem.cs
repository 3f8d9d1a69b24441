/*
 * Holds one platform row for an ownership choice; owned or disabled rows are not selectable, and
 * only Selected raises change notifications.
 */
namespace Lanlevex.Companion.ViewModels;

public sealed class OwnershipPlatformItem : Observable
{
    bool selected;

    public required string Name { get; init; }
    public bool IsOwned { get; init; }
    public bool IsSelectable => !IsOwned && IsEnabled;
    public bool HasReason => Reason.Length > 0;

    public bool Selected
    {
        get => selected;
        set => Set(ref selected, value, nameof(Selected));
    }

    public string Reason { get; init; } = "";
    public bool IsEnabled { get; init; } = true;
}
