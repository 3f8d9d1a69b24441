/*
 * Talks to the catalog backend. Each public call builds an action-specific payload, and SendAsync
 * wraps it in an envelope carrying the device's uid and id. SignedHttp.PostAsync signs and posts
 * that envelope and returns the parsed JSON. Game turns each response element into a CatalogGame,
 * and list results drop any game without an id. Free text from local executable details or user
 * input goes through Clip first, which strips control characters and caps the length.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Text.Json;
using Lanlevex.Companion.Core;

namespace Lanlevex.Companion.Services;

public sealed class CatalogApi
{
    /// <summary>
    /// Resolved once per process; every catalog action posts to this same endpoint and is told
    /// apart only by the envelope's action field.
    /// </summary>
    static readonly Uri Endpoint = SignedHttp.EndpointFor("desktopCatalog");

    // Explicit backend routes avoid deriving product semantics from endpoint subpath shape.
    static async Task<JsonElement> SendAsync(
        DeviceIdentity identity, string action, object payload, CancellationToken token)
    {
        // Fails before anything is serialized. Unlike CompanionApi.SendAsync, this envelope
        // carries no sequence or public key, and calls are not spaced out.
        if (!identity.Connected) throw new InvalidOperationException("Connect this computer first.");
        var raw = JsonSerializer.SerializeToUtf8Bytes(new
        {
            protocol = SignedHttp.Protocol, client = "lanlevex-desktop-catalog", action, uid = identity.Uid,
            deviceId = identity.DeviceId,
            requestedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), payload
        },
            LocalStore.Json);
        return await SignedHttp.PostAsync(Endpoint, raw, identity, token);
    }

    /// <summary>
    /// Control characters are removed before trimming, and the length cap applies to the trimmed
    /// text. For example, "  Half\tLife\n" with max 4 becomes "Half".
    /// </summary>
    static string Clip(string value, int max)
    {
        var clean = new string(value.Where(c => !char.IsControl(c)).ToArray()).Trim();
        return clean.Length > max ? clean[..max] : clean;
    }

    /// <summary>
    /// Every text field is capped, at 80 characters for the exe name and 120 for the rest. A folder
    /// such as C:\Games\X is sent as "C  Games X".
    /// </summary>
    public static object Item(string key, ExeDetails details)
    {
        // Path separators are flattened so folder names travel as plain hint text.
        return new
        {
            key, exe = Clip(details.Exe, 80), product = Clip(details.Product, 120), company = Clip(details.Company, 120),
            description = Clip(details.Description, 120), original = Clip(details.Original, 120),
            folder = Clip(details.Folder.Replace('\\', ' ').Replace('/', ' ').Replace(':', ' '), 120),
            parent = Clip(details.Parent.Replace('\\', ' ').Replace('/', ' ').Replace(':', ' '), 120),
            fileSha256 = details.Sha256.Length == 64 ? details.Sha256 : null,
            steamAppId = details.SteamAppId, gogId = details.GogId,
            uninstallName = Clip(details.UninstallName, 120),
            uninstallPublisher = Clip(details.UninstallPublisher, 120),
            year = details.Year
        };
    }

    /// <summary>
    /// Missing or odd fields fall back instead of throwing: the id becomes "", the name becomes
    /// "Game", and year and cover become null unless they have the right JSON kind. inCatalog is
    /// true unless the property is present and literally false. A missing id or name property still
    /// throws.
    /// </summary>
    static CatalogGame Game(JsonElement value) => new(
        value.GetProperty("id").GetString() ?? "", value.GetProperty("name").GetString() ?? "Game",
        value.TryGetProperty("year", out var year) && year.ValueKind == JsonValueKind.Number ? year.GetInt32() : null,
        value.TryGetProperty("coverUrl", out var cover) && cover.ValueKind == JsonValueKind.String ? cover.GetString() : null,
        !value.TryGetProperty("inCatalog", out var inCatalog) || inCatalog.ValueKind != JsonValueKind.False);

    public async Task<MatchResult> ResolveAsync(
        DeviceIdentity identity, ExeDetails details, CancellationToken token)
    {
        // A fresh random key labels the single item, so the request never reuses an earlier key.
        var key = Guid.NewGuid().ToString("N");
        var body = await SendAsync(identity, "resolve", new { items = new[] { Item(key, details) } }, token);
        // Only the first result is read, matching the one item sent; First throws if the array is
        // empty.
        var result = body.GetProperty("results").EnumerateArray()
            .First();
        var selected = result.TryGetProperty("game", out var game) && game.ValueKind == JsonValueKind.Object ? Game(game) : null;
        var candidates = result.GetProperty("candidates").EnumerateArray().Select(Game)
            .Where(c => c.Id.Length > 0).ToList();
        var source = result.TryGetProperty("source", out var candidateSource) && candidateSource.ValueKind == JsonValueKind.String
            ? candidateSource.GetString() : null;
        return new(result.GetProperty("tier").GetString() ?? "unknown", source, selected, candidates);
    }

    public async Task<List<CatalogGame>> SearchAsync(DeviceIdentity identity, string query, CancellationToken token)
    {
        var body = await SendAsync(identity, "search", new { query = Clip(query, 80) }, token);
        return body.GetProperty("results").EnumerateArray().Select(Game).Where(c => c.Id.Length > 0).ToList();
    }

    public async Task<List<CatalogGame>> CoversAsync(
        DeviceIdentity identity, IReadOnlyCollection<string> gameIds, CancellationToken token)
    {
        // Only ids of 1 to 12 ASCII digits with no leading zero pass, and at most 20 are sent. For
        // example, "1942" is kept, while "0123", "" and "12a" are dropped.
        var ids = gameIds.Where(id => id.Length is > 0 and <= 12 && id[0] is not '0' && id.All(char.IsAsciiDigit))
            .Take(20).ToArray();
        // When no id survives the filter, the method returns an empty list without a network
        // request.
        if (ids.Length == 0) return [];
        var body = await SendAsync(identity, "covers", new { gameIds = ids }, token);
        // A reply without a "games" array yields an empty list rather than an exception.
        return body.TryGetProperty("games", out var games) && games.ValueKind == JsonValueKind.Array
            ? games.EnumerateArray().Select(Game).Where(c => c.Id.Length > 0).ToList() : [];
    }

    public async Task<CatalogGame> ImportAsync(
        DeviceIdentity identity, string igdbId, CancellationToken token)
    {
        var body = await SendAsync(identity, "import", new { igdbId }, token);
        return Game(body.GetProperty("game"));
    }

    public Task RequestAsync(DeviceIdentity identity, string name, string exe, CancellationToken token) =>
        SendAsync(identity, "request", new { gameName = Clip(name, 120), exe = Clip(exe, 80) }, token);

    /// <summary>
    /// Each vote wraps the executable details under a new random key, and confirm maps to the
    /// string "confirm" or "reject".
    /// </summary>
    public Task VoteAsync(
        DeviceIdentity identity, ExeDetails details, string gameId, bool confirm, CancellationToken token) =>
        SendAsync(identity, "vote", new
        {
            match = Item(Guid.NewGuid().ToString("N"), details),
            gameId,
            vote = confirm ? "confirm" : "reject"
        }, token);
}
