using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Lanlevex.Companion.Core;

/// Matches v2 pairing material. The short secret is the first nine Crockford
/// Base32 characters (45 bits) of the only complete secret the phone encodes.
public sealed class PairingCode
{
    /// <summary>
    /// Crockford Base32 alphabet of 32 symbols, so each character carries exactly 5 bits.
    /// </summary>
    const string Crockford = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    readonly byte[] secret;

    public PairingCode(byte[] secret)
    {
        if (secret.Length != 16) throw new ArgumentException("A pairing secret has 16 bytes.", nameof(secret));
        // Cloned so later changes to the caller's array cannot alter the secret or the values
        // derived from it.
        this.secret = (byte[])secret.Clone();
        // Base64url without padding, so the secret fits in the QR query string unescaped.
        Secret = Convert.ToBase64String(this.secret).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        ShortCode = ToShortCode(this.secret);
        SecretHash = Hex(SHA256.HashData(this.secret));
        ShortHash = Hex(SHA256.HashData(Encoding.ASCII.GetBytes("lanlevex-short:" + ShortCode)));
    }
    public static PairingCode Create() => new(RandomNumberGenerator.GetBytes(16));
    public string Secret { get; }
    public string ShortCode { get; }
    public string SecretHash { get; }
    public string ShortHash { get; }
    public string QrPayload => $"lanlevex://pc/pair?v=2&s={Secret}";
    public string DisplayShortCode => $"{ShortCode[..3]} {ShortCode.Substring(3, 3)} {ShortCode[6..]}";
    public string VerificationCode(string publicKeyBase64)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(Convert.FromBase64String(publicKeyBase64));
        hash.AppendData(Encoding.ASCII.GetBytes(ShortCode));
        var digest = hash.GetHashAndReset();
        // Takes the first 24 bits of the digest, 0 to 16,777,215, reduced to six digits; for
        // example 0x0F4240 gives 1,000,000 % 1,000,000 = 0, shown as "000000".
        var value = ((digest[0] << 16) | (digest[1] << 8) | digest[2]) % 1_000_000;
        return value.ToString("D6", CultureInfo.InvariantCulture);
    }

    public static string ToShortCode(byte[] secret)
    {
        ulong value = 0;
        // Packs the first six bytes (48 bits) big-endian; the last ten bytes never affect the
        // short code.
        for (var i = 0; i < 6; i++) value = (value << 8) | secret[i];
        // Drops the low 3 bits to leave 45 bits, exactly nine 5-bit characters.
        value >>= 3;
        var result = new char[9];
        // Emits the most significant group first: i = 0 shifts by 40, i = 8 shifts by 0.
        for (var i = 0; i < 9; i++) result[i] = Crockford[(int)((value >> ((8 - i) * 5)) & 31)];
        return new string(result);
    }
    static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
}
