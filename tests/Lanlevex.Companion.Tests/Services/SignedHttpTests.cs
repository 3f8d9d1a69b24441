/*
 * Tests for CompanionApi request signing and for how SignedHttp turns server replies into
 * ApiFailure values, user messages and pairing waits.
 */
using System.Security.Cryptography;
using System.Text;
using Lanlevex.Companion.Services;

namespace Lanlevex.Companion.Tests.Services;

public sealed class SignedHttpTests
{
    [Fact]
    public void ARequestSignatureVerifiesWithTheIdentitysPublicKey()
    {
        var identity = CompanionApi.NewIdentity();
        var raw = Encoding.UTF8.GetBytes("""{"action":"poll"}""");

        var signature = CompanionApi.Sign(raw, identity);

        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(identity.PublicKey), out _);
        // A 64-byte signature holds the P-256 values r and s side by side. One added byte breaks
        // verification. DeviceId is the lowercase hex SHA-256 of the public key's
        // SubjectPublicKeyInfo bytes.
        Assert.Equal(64, signature.Length);
        Assert.True(key.VerifyData(raw, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        Assert.False(key.VerifyData((byte[])[.. raw, 32], signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(Convert.FromBase64String(identity.PublicKey))), identity.DeviceId);
    }

    [Fact]
    public void ServerReasonsAndStatusesMapToFailures()
    {
        var now = DateTimeOffset.UtcNow;

        Assert.Equal("already-saved", SignedHttp.ServerReason("""{"reason":"already-saved"}"""u8.ToArray()));
        // A body that is not JSON yields an empty reason rather than an error.
        Assert.Equal("", SignedHttp.ServerReason("<html>"u8.ToArray()));
        Assert.Equal(ApiFailure.Disconnected, SignedHttp.Failure(403, null, false, now, "device-disconnected").Reason);
        Assert.Equal(ApiFailure.Other, SignedHttp.Failure(403, null, false, now, "something-new").Reason);
        // A 412 whose date is six minutes off is clock skew, and one minute off is pairing
        // unavailable. With no date it is Other.
        Assert.Equal(ApiFailure.ClockSkew, SignedHttp.Failure(412, now.AddMinutes(6), true, now).Reason);
        Assert.Equal(ApiFailure.PairingUnavailable, SignedHttp.Failure(412, now.AddMinutes(1), true, now).Reason);
        Assert.Equal(ApiFailure.Other, SignedHttp.Failure(412, null, false, now).Reason);
    }

    [Fact]
    public void FailuresGiveTheUserANextStepAndPairingAWait()
    {
        Assert.Equal("That code has expired. Showing a fresh one.", new ApiException(404, ApiFailure.Other).Message);
        Assert.StartsWith("Your computer's clock", new ApiException(412, ApiFailure.ClockSkew).Message);
        // Pairing waits 60 s when unavailable, 30 s after a 429 and 10 s after a 500.
        Assert.Equal((60, 30, 10), (new ApiException(412, ApiFailure.PairingUnavailable).PairingRetrySeconds,
            new ApiException(429, ApiFailure.Other).PairingRetrySeconds, new ApiException(500, ApiFailure.Other).PairingRetrySeconds));
    }
}
