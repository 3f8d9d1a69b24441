namespace Lanlevex.Companion.Core;

public static class AvatarSource
{
    /// <summary>An absolute https address on the default port with no user info.</summary>
    public static bool TryGetUri(string? url, out Uri? uri)
    {
        uri = Uri.TryCreate(url, UriKind.Absolute, out var parsed) && parsed.Scheme == Uri.UriSchemeHttps
            && parsed.IsDefaultPort && parsed.UserInfo.Length == 0 ? parsed : null;
        return uri is not null;
    }
}
