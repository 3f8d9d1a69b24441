/*
 * Sends signed JSON requests to the backend and maps failed responses to user-facing errors.
 * Callers serialize an envelope, and SignedHttp.PostAsync signs those exact bytes with the
 * device's ECDSA key and posts them through one shared HttpClient. It also caps the response size
 * and returns a cloned JSON root. Failure turns an error response into an ApiException, and a
 * known server reason wins over the HTTP status. NewIdentity creates the key pair and device id
 * that signing and every envelope later read.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Lanlevex.Companion.Core;

namespace Lanlevex.Companion.Services;

public static class SignedHttp
{
    /// <summary>
    /// Written into every envelope as the protocol field, by both CompanionApi and CatalogApi.
    /// </summary>
    public const int Protocol = 2;
    /// <summary>
    /// One client is shared by all requests. Redirects are not followed, cookies are not kept, and
    /// a request that runs past 25 seconds is cancelled.
    /// </summary>
    public static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
    {
        Timeout = TimeSpan.FromSeconds(25)
    };
    /// <summary>
    /// Uses the three-part assembly version, for example "Lanlevex-Companion/1.4.0", or "0" when
    /// the assembly has no version.
    /// </summary>
    public static string UserAgent => "Lanlevex-Companion/" +
        (typeof(SignedHttp).Assembly.GetName().Version?.ToString(3) ?? "0");
    public static Uri EndpointFor(string function) => new($"https://functions.example/{function}");

    public static byte[] Sign(byte[] raw, DeviceIdentity identity)
    {
        using var ecdsa = ECDsa.Create();
        // The decoded private key bytes are zeroed in finally, even when the import throws.
        var key = Convert.FromBase64String(identity.PrivateKey);
        try { ecdsa.ImportPkcs8PrivateKey(key, out _); } finally { CryptographicOperations.ZeroMemory(key); }
        // IEEE P1363 is the fixed r||s signature encoding. ECDsa promises no wire format, and WebCrypto
        // cannot verify .NET's default ASN.1/DER signatures. The backend imports this fixed 64-byte form.
        return ecdsa.SignData(raw, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    /// <summary>
    /// The signature covers the same byte array that is sent as the body, so the payload must not
    /// be re-serialized after signing.
    /// </summary>
    public static async Task<JsonElement> PostAsync(
        Uri endpoint, byte[] raw, DeviceIdentity identity, CancellationToken token,
        bool pairingRequest = false)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint) { Content = new ByteArrayContent(raw) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        request.Headers.Add("X-Lanlevex-Signature", Convert.ToBase64String(Sign(raw, identity)));
        request.Headers.UserAgent.ParseAdd(UserAgent);
        // Reading only the headers first lets the loop below stream the body and stop once it
        // grows too large.
        using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(chunk, token)) > 0)
        {
            // Bodies over 256 KiB are abandoned and reported as a 503 with no specific reason,
            // whatever status the server sent.
            if (buffer.Length + read > 256 * 1024) throw new ApiException(503, ApiFailure.Other);
            buffer.Write(chunk, 0, read);
        }
        // Error bodies are read in full before this point, so Failure can look for a server
        // reason.
        if (!response.IsSuccessStatusCode)
            throw Failure((int)response.StatusCode, response.Headers.Date, pairingRequest,
                DateTimeOffset.UtcNow, ServerReason(buffer.ToArray()));
        // Clone copies the root out of the JsonDocument, which is disposed on return; a body that
        // is not valid JSON on a success status becomes a 503.
        try { using var body = JsonDocument.Parse(buffer.ToArray()); return body.RootElement.Clone(); }
        catch (JsonException) { throw new ApiException(503, ApiFailure.Other); }
    }

    /// <summary>
    /// Returns "" when the body is not valid JSON, is not an object, or has no string "reason"
    /// field.
    /// </summary>
    internal static string ServerReason(byte[] body)
    {
        try
        {
            using var parsed = JsonDocument.Parse(body);
            return parsed.RootElement.ValueKind == JsonValueKind.Object &&
                parsed.RootElement.TryGetProperty("reason", out var reason) &&
                reason.ValueKind == JsonValueKind.String
                ? reason.GetString() ?? "" : "";
        }
        catch (JsonException) { return ""; }
    }

    // A closed server-reason enum makes account conditions deterministic without depending on localized
    // or future response text. Unknown reasons retain the conservative generic error mapping.
    internal static ApiException Failure(
        int status, DateTimeOffset? serverTime, bool pairingRequest, DateTimeOffset now,
        string serverReason = "")
    {
        // Only these exact strings map to specific failures; any other text, including "", falls
        // through to Other.
        var reason = serverReason switch
        {
            "device-disconnected" => ApiFailure.Disconnected,
            "account-unavailable" => ApiFailure.AccountUnavailable,
            "checkpoint-not-allowed" => ApiFailure.CheckpointNotAllowed,
            "already-saved" => ApiFailure.AlreadySaved,
            "suggestion-closed" => ApiFailure.SuggestionClosed,
            "recording-missing" => ApiFailure.RecordingMissing,
            _ => ApiFailure.Other
        };
        // A recognised server reason is final, even on a 412.
        if (reason != ApiFailure.Other) return new(status, reason);
        // For a 412, clock skew is checked before pairing. A server Date seven minutes off from
        // now gives ClockSkew; if the Date is within five minutes on a pairing request, the result
        // is PairingUnavailable, and anything else is Other.
        return status == 412 && serverTime.HasValue && (serverTime.Value - now).Duration() > TimeSpan.FromMinutes(5)
            ? new(status, ApiFailure.ClockSkew)
            : status == 412 && pairingRequest ? new(status, ApiFailure.PairingUnavailable) : new(status, ApiFailure.Other);
    }
}

public sealed class CompanionApi
{
    static readonly Uri Endpoint = SignedHttp.EndpointFor("desktopApi");
    readonly LocalStore store;
    /// <summary>
    /// The stopwatch and the last-send mark are per instance, so the spacing only holds between
    /// calls on the same CompanionApi.
    /// </summary>
    readonly Stopwatch rateClock = Stopwatch.StartNew();
    /// <summary>
    /// Starting at -2000 ms means the first authenticated send never waits, because 1800 - (elapsed
    /// + 2000) is negative.
    /// </summary>
    long lastAuthenticatedSend = -2000L;
    public CompanionApi(LocalStore store) => this.store = store;

    public static DeviceIdentity NewIdentity()
    {
        // Uses a P-256 key, so Sign's IEEE P1363 output is 64 bytes.
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = ecdsa.ExportSubjectPublicKeyInfo();
        return new()
        {
            PrivateKey = Convert.ToBase64String(ecdsa.ExportPkcs8PrivateKey()),
            PublicKey = Convert.ToBase64String(publicKey),
            DeviceId = Convert.ToHexString(SHA256.HashData(publicKey)).ToLowerInvariant()
        };
    }

    public static byte[] Sign(byte[] raw, DeviceIdentity identity) => SignedHttp.Sign(raw, identity);

    public async Task<JsonElement> SendAsync(
        CompanionState state, string action, object payload, CancellationToken token)
    {
        var identity = state.Identity ?? throw new InvalidOperationException("Connect this computer first.");
        // Pairing requests are sent at once. Authenticated requests are spaced out and advance the
        // stored sequence before sending.
        var pairing = action is "pair" or "poll" or "cancel";
        // The actions "pair", "poll" and "cancel" skip both the spacing and the sequence bump.
        if (!pairing)
        {
            // Keeps at least 1800 ms between authenticated sends; if the last one was 500 ms ago,
            // this waits 1300 ms.
            var wait = 1800L - (rateClock.ElapsedMilliseconds - lastAuthenticatedSend);
            if (wait > 0) await Task.Delay((int)wait, token);
            lastAuthenticatedSend = rateClock.ElapsedMilliseconds;
            // The sequence is raised and saved before the request goes out, so a send that then
            // fails has still used up its number.
            identity.Sequence++;
            store.Save(state);
        }
        var raw = JsonSerializer.SerializeToUtf8Bytes(new
        {
            protocol = SignedHttp.Protocol, client = "lanlevex-desktop", action, uid = identity.Uid,
            deviceId = identity.DeviceId, sequence = identity.Sequence,
            requestedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            publicKey = identity.PublicKey, appVersion = typeof(CompanionApi).Assembly
                .GetName().Version?.ToString(3) ?? "", payload
        }, LocalStore.Json);
        // The pairing flag only changes how Failure reads a 412.
        return await SignedHttp.PostAsync(Endpoint, raw, identity, token, pairing);
    }
}

/// <summary>
/// The message is fixed when the exception is built, from the failure reason when it has one and
/// otherwise from the HTTP status.
/// </summary>
public sealed class ApiException(int status, ApiFailure reason) : Exception(MessageFor(status, reason))
{
    public int Status => status;
    public ApiFailure Reason => reason;
    /// <summary>
    /// Sets the wait before a pairing retry: 60 s when pairing is unavailable, 30 s for a 429, and
    /// 10 s otherwise.
    /// </summary>
    public int PairingRetrySeconds => Reason == ApiFailure.PairingUnavailable ? 60 : Status == 429 ? 30 : 10;

    // The user always sees a generic, useful next step. The HTTP status remains available for logs/tests.
    static string MessageFor(int status, ApiFailure reason) => reason switch
    {
        ApiFailure.ClockSkew => "Your computer's clock is out of sync. Turn on automatic date and time in Windows, then try again.",
        ApiFailure.PairingUnavailable => "PC connections are temporarily unavailable. Please try again later.",
        ApiFailure.Disconnected => "This computer was disconnected from your account.",
        ApiFailure.AccountUnavailable => "This account can't sync right now. Your play time is saved here.",
        ApiFailure.CheckpointNotAllowed => "Allow this computer to save checkpoints in PC Companion on your phone.",
        ApiFailure.AlreadySaved => "This session already has a checkpoint.",
        ApiFailure.SuggestionClosed => "This checkpoint suggestion was closed.",
        ApiFailure.RecordingMissing => "This recording is no longer available.",
        _ => status switch
        {
            400 => "Something in this request wasn't accepted. Please try again.",
            401 or 403 => "Lanlevex couldn't verify this computer. Your play time is saved here.",
            404 => "That code has expired. Showing a fresh one.",
            409 => "This request was already received. Sync will retry safely.",
            412 => "Lanlevex couldn't accept this request. Please try again later.",
            429 => "Taking a short break from syncing. Your play time is saved here.",
            _ => "Can't reach Lanlevex right now. Your play time is saved here."
        }
    };
}
