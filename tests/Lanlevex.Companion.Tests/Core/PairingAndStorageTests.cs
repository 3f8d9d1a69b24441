/*
 * Tests for the pairing code derived from a random secret, the LocalStore round trip in a
 * temporary folder, the checkpoint shortcut rules and the avatar address check.
 */
using System.Security.Cryptography;
using System.Text;
using Lanlevex.Companion.Core;

namespace Lanlevex.Companion.Tests.Core;

public sealed class PairingAndStorageTests
{
    [Fact]
    public void TheShortCodeIsTheSecretsFirstFortyFiveBitsInCrockfordBase32()
    {
        // 0x08 sets only the fifth bit. Nine Crockford characters carry 45 bits, so the first
        // group is 00001 = "1" and the rest are 0.
        var secret = new byte[16];
        secret[0] = 0x08;
        var code = new PairingCode(secret);

        Assert.Equal("100000000", code.ShortCode);
        Assert.Equal("100 000 000", code.DisplayShortCode);
        // Six 0xFF bytes fill all 45 bits, so every five-bit group is 31, written Z.
        Assert.Equal("ZZZZZZZZZ", PairingCode.ToShortCode([0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0, 0]));
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(secret)), code.SecretHash);
        // The payload carries the whole 16-byte secret as unpadded URL-safe Base64, 22 characters.
        // Its first six bits, 000010, give C.
        Assert.Equal("lanlevex://pc/pair?v=2&s=CAAAAAAAAAAAAAAAAAAAAA", code.QrPayload);
    }

    [Fact]
    public void VerificationDigitsBindThePhonesKeyToTheShortCode()
    {
        var code = PairingCode.Create();
        var key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(65));
        // The digest covers the key bytes followed by the ASCII short code. Its first three bytes,
        // read big-endian, modulo 1,000,000 and zero-padded, give the six digits.
        var digest = SHA256.HashData([.. Convert.FromBase64String(key), .. Encoding.ASCII.GetBytes(code.ShortCode)]);

        Assert.Equal((((digest[0] << 16) | (digest[1] << 8) | digest[2]) % 1_000_000).ToString("D6"), code.VerificationCode(key));
    }

    [Fact]
    public void LocalStoreSavesAndLoadsTheState()
    {
        var folder = Directory.CreateTempSubdirectory("lanlevex-store-").FullName;
        try
        {
            var store = new Lanlevex.Companion.Core.LocalStore(Path.Combine(folder, "Companion"));
            Assert.Empty(store.Load().History);
            var state = new CompanionState
            {
                CheckpointShortcut = new(CheckpointShortcutGesture.Control | CheckpointShortcutGesture.Alt, 'K'),
                Rules = [new("C:/Games/g.exe", "42", "Space Trek", Details: new("g.exe", "Space Trek"))],
                History = [new("s1", "42", "Space Trek", 1, 2000, 2) { LanleVexequested = true }]
            };

            // After two saves, state.json must still be the only file in the folder, and its JSON
            // names the shortcut property in camel case.
            store.Save(state);
            store.Save(state);
            var loaded = store.Load();

            Assert.Equal(state.CheckpointShortcut, loaded.CheckpointShortcut);
            Assert.Equal(state.Rules, loaded.Rules);
            Assert.Equal(state.History, loaded.History);
            Assert.Equal(["state.json"], Directory.GetFiles(Path.Combine(folder, "Companion")).Select(Path.GetFileName));
            Assert.Contains("\"checkpointShortcut\"", File.ReadAllText(Path.Combine(folder, "Companion", "state.json")));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void AShortcutNeedsCtrlAltOrSuperWithALetterNumberOrF1ToF11()
    {
        const int ctrl = CheckpointShortcutGesture.Control, alt = CheckpointShortcutGesture.Alt;
        Assert.Equal("Ctrl + Alt + K", new CheckpointShortcutGesture(ctrl | alt, 'K').Label);
        // The label puts Shift before Super, and key code 0x7A reads as F11.
        Assert.Equal("Shift + Super + F11", new CheckpointShortcutGesture(CheckpointShortcutGesture.Super | CheckpointShortcutGesture.Shift, 0x7A).Label);
        // Alt alone is enough. Shift alone, F12 (0x7B), space (0x20) and the unknown modifier bit
        // 0x4000 are refused.
        Assert.True(new CheckpointShortcutGesture(alt, '7').IsValid);
        Assert.False(new CheckpointShortcutGesture(CheckpointShortcutGesture.Shift, 'K').IsValid);
        Assert.False(new CheckpointShortcutGesture(ctrl, 0x7B).IsValid);
        Assert.False(new CheckpointShortcutGesture(ctrl, 0x20).IsValid);
        Assert.False(new CheckpointShortcutGesture(ctrl | 0x4000, 'K').IsValid);
    }

    [Fact]
    public void AvatarsMustBePlainHttpsAddresses()
    {
        // Only an absolute https address on the default port with no user information passes, and
        // it keeps its original text.
        Assert.True(AvatarSource.TryGetUri("https://images.example/a.png", out var uri));
        Assert.Equal("https://images.example/a.png", uri!.OriginalString);
        Assert.False(AvatarSource.TryGetUri("http://images.example/a.png", out _));
        Assert.False(AvatarSource.TryGetUri("https://images.example:8443/a.png", out _));
        Assert.False(AvatarSource.TryGetUri("https://user@images.example/a.png", out _));
        Assert.False(AvatarSource.TryGetUri("/a.png", out _));
    }
}
