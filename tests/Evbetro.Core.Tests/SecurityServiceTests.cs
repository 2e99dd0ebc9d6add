/*
 * Exercises the static SecurityService helpers: a known SHA3-256 digest, AES-GCM and RSA-OAEP
 * round trips with their refusals, ECDSA sign and verify, and the hex and Base64 converters with
 * empty, odd-length and malformed input. Each test calls the helpers directly, so no shared state
 * or call order links the tests.
 */
using System.Security.Cryptography;
using Evbetro.Core.Services;
using Xunit;

namespace Evbetro.Core.Tests;

public class SecurityServiceTests
{
    /// <summary>
    /// Key text for the AES-GCM test; the same test shows that a much shorter key text is refused
    /// with ArgumentException.
    /// </summary>
    private const string AesKey = "0123456789abcdef0123456789abcdef";

    [Fact]
    public void HashSHA3_256_GivesStandardDigestAsBase64()
    {
        // SHA3-256("abc") = 3a985da7...11431532 (FIPS 202 test vector).
        Assert.Equal("Ophdp0/iJbIEXBcta9OQvYVfCG4+nVJbRr/iRRFDFTI=", SecurityService.HashSHA3_256("abc"));
    }

    [Fact]
    public void AesGcm_RoundTrips_AndRejectsAChangedByteOrShortKey()
    {
        var encrypted = SecurityService.EncryptAES_GCM("héllo wörld", AesKey);
        // The output is 12 + 13 + 16 = 41 bytes. The text is 11 characters but 13 UTF-8 bytes,
        // because é and ö take two bytes each. The 12 and 16 match GCM's usual nonce and tag
        // sizes.
        Assert.Equal(12 + "héllo wörld"u8.Length + 16, encrypted.Length);
        Assert.Equal("héllo wörld", SecurityService.DecryptAES_GCM(encrypted, AesKey));

        // Flipping one bit of the sealed output must fail authentication. .NET reports this as a
        // CryptographicException or a subclass of it, hence ThrowsAny.
        encrypted[14] ^= 0x01;
        Assert.ThrowsAny<CryptographicException>(() => SecurityService.DecryptAES_GCM(encrypted, AesKey));
        Assert.Throws<ArgumentException>(() => SecurityService.EncryptAES_GCM("x", "short key"));
    }

    [Fact]
    public void RsaOaep_RoundTrips_AndRefusesKeysBelow2048Bits()
    {
        var (publicKey, privateKey) = SecurityService.GenerateKeyPairRSA(2048);
        var encrypted = SecurityService.EncryptRSA_OAEP("secret message", 2048, publicKey);
        Assert.Equal("secret message", SecurityService.DecryptRSA_OAEP(encrypted, 2048, privateKey));

        Assert.Throws<ArgumentException>(() => SecurityService.GenerateKeyPairRSA(1024));
    }

    [Fact]
    public void Ecdsa_VerifiesItsSignature_AndRejectsTamperedDataOrSignature()
    {
        var (publicKey, privateKey) = SecurityService.GenerateKeyPairECDSA();
        var data = SecurityService.UTF8StringToBytes("signed payload");
        var signature = SecurityService.SignDataECDSA(data, privateKey);
        Assert.True(SecurityService.VerifySignatureECDSA(data, signature, publicKey));

        var otherData = SecurityService.UTF8StringToBytes("signed payloaD");
        Assert.False(SecurityService.VerifySignatureECDSA(otherData, signature, publicKey));
        // Flipping the top bit of the first signature byte must also fail verification, and the
        // failure comes back as false rather than an exception.
        signature[0] ^= 0x80;
        Assert.False(SecurityService.VerifySignatureECDSA(data, signature, publicKey));
    }

    [Fact]
    public void HexAndBase64Helpers_HandleEdgeCases()
    {
        Assert.Equal(new byte[] { 0x0a, 0xff }, SecurityService.HexStringToBytes("0aFF"));
        Assert.Equal("0aff", SecurityService.BytesToHexString(new byte[] { 0x0a, 0xff }));
        // An odd-length string keeps only whole pairs: "ab" gives 0xab and the trailing "c" is
        // dropped.
        Assert.Equal(new byte[] { 0xab }, SecurityService.HexStringToBytes("abc"));
        Assert.Empty(SecurityService.HexStringToBytes(""));
        Assert.Equal("", SecurityService.BytesToHexString(Array.Empty<byte>()));
        Assert.Throws<FormatException>(() => SecurityService.HexStringToBytes("zz"));

        Assert.Equal("AP8=", SecurityService.BytesToBase64String(new byte[] { 0x00, 0xff }));
        Assert.Equal(new byte[] { 0x00, 0xff }, SecurityService.Base64StringToBytes("AP8="));
        Assert.Empty(SecurityService.Base64StringToBytes(""));
        // Unpadded Base64 is refused: "AP8" lacks the trailing "=" of the valid "AP8=".
        Assert.Throws<FormatException>(() => SecurityService.Base64StringToBytes("AP8"));
    }
}
