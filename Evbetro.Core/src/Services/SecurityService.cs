using System.Security.Cryptography;
using DZen.Security.Cryptography;

namespace Evbetro.Core.Services;


/// <summary>
/// Stateless helpers that wrap framework encoding, hashing, AES-GCM, RSA-OAEP and ECDSA calls;
/// every method works on fresh objects, so calls do not share state.
/// </summary>
public static class SecurityService
{
    #region Encoding & Decoding

    /// <summary>
    /// Method to encode provided ASCII Text as an array of Bytes.
    /// </summary>
    public static byte[] ASCIIStringToBytes(string asciiText)
    {
        // Characters outside the ASCII range are replaced during encoding, so a key or text with
        // such characters does not round-trip.
        return System.Text.Encoding.ASCII.GetBytes(asciiText);
    }

    /// <summary>
    /// Method to decode provided array of Bytes as ASCII Text.
    /// </summary>
    public static string BytesToASCIIString(byte[] asciiBytes)
    {
        return System.Text.Encoding.ASCII.GetString(asciiBytes);
    }

    /// <summary>
    /// Method to encode provided UTF8 Text as an array of Bytes.
    /// </summary>
    public static byte[] UTF8StringToBytes(string utf8Text)
    {
        return System.Text.Encoding.UTF8.GetBytes(utf8Text);
    }

    /// <summary>
    /// Method to decode provided array of Bytes as UTF8 Text.
    /// </summary>
    public static string BytesToUTF8String(byte[] utf8Bytes)
    {
        return System.Text.Encoding.UTF8.GetString(utf8Bytes);
    }

    /// <summary>
    /// Method to encode provided Hex String as an array of Bytes.
    /// </summary>
    public static byte[] HexStringToBytes(string hexString)
    {
        // Integer division drops a trailing odd character, so "abc" gives one byte, from "ab". An
        // empty string gives an empty array.
        byte[] bytes = new byte[hexString.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
        {
            // Each pair of characters is parsed as base 16, so "0a" gives 10. A pair that is not
            // hex throws FormatException.
            bytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
        }
        return bytes;
    }

    /// <summary>
    /// Method to decode provided array of Bytes as Hex String.
    /// </summary>
    public static string BytesToHexString(byte[] bytes)
    {
        // BitConverter gives "0A-FF"; removing dashes and lowering the case gives "0aff", which
        // HexStringToBytes reads back.
        return BitConverter.ToString(bytes).Replace("-", "").ToLower();
    }

    /// <summary>
    /// Method to encode provided Base64 String as an array of Bytes.
    /// </summary>
    public static byte[] Base64StringToBytes(string base64String)
    {
        return Convert.FromBase64String(base64String);
    }

    /// <summary>
    /// Method to decode provided array of Bytes as Base64 String.
    /// </summary>
    public static string BytesToBase64String(byte[] bytes)
    {
        return Convert.ToBase64String(bytes);
    }
    #endregion

    #region Hashing

    /// <summary>
    /// Method to Hash provided input data using SHA3-256 algorithm.
    /// </summary>
    public static string HashSHA3_256(string input)
    {
        byte[] inputBytes = SecurityService.UTF8StringToBytes(input);
        // The digest is returned as Base64, not hex, so a 32-byte SHA3-256 hash becomes a
        // 44-character string ending in "=".
        return SecurityService.BytesToBase64String(DZen.Security.Cryptography.SHA3.Create().ComputeHash(inputBytes));
    }

    #endregion

    #region Encryption & Decryption

    /// <summary>
    /// Method to encrypt the data using AES-256 GCM algorithm.
    /// </summary>
    /// <param name="plainText">Text data to be encrypted.</param>
    /// <param name="keyText">256-bit Key to encrypt the data.</param>
    /// <returns>Encrypted Bytes which contains the NONCE, TagSize and Encrypted Data.</returns>
    public static byte[] EncryptAES_GCM(string plainText, string keyText)
    {
        // The key text is taken as ASCII bytes, so it must be exactly 32 ASCII characters. A
        // non-ASCII character would be encoded as '?' and weaken the key.
        var key = ASCIIStringToBytes(keyText);
        if (key.Length != 32)
        {
            throw new ArgumentException("AES Key must be 256 bits (32 bytes)");
        }


        // A fresh 12-byte random nonce is made for every call. GCM must never reuse a nonce with
        // the same key, and the nonce is stored at the front of the output.
        var nonce = new byte[AesGcm.NonceByteSizes.MaxSize];
        RandomNumberGenerator.Fill(nonce);

        var aesGcm = new AesGcm(key);

        var plainBytes = UTF8StringToBytes(plainText);

        // GCM adds no padding, so the ciphertext is exactly as long as the UTF-8 plaintext.
        var cipherBytes = new byte[plainBytes.Length];
        var authTag = new byte[AesGcm.TagByteSizes.MaxSize];

        aesGcm.Encrypt(nonce, plainBytes, cipherBytes, authTag);

        // Layout is nonce | ciphertext | tag. For example, 5 plaintext bytes give 12 + 5 + 16 = 33
        // bytes. DecryptAES_GCM depends on this order and these sizes.
        var encryptedData = new byte[nonce.Length + cipherBytes.Length + authTag.Length];

        Buffer.BlockCopy(nonce, 0, encryptedData, 0, nonce.Length);
        Buffer.BlockCopy(cipherBytes, 0, encryptedData, nonce.Length, cipherBytes.Length);
        Buffer.BlockCopy(authTag, 0, encryptedData, nonce.Length + cipherBytes.Length, authTag.Length);

        return encryptedData;
    }

    /// <summary>
    /// Method to decrypt the data using AES-256 GCM algorithm. 
    /// </summary>
    /// <param name="encryptedData">Encrypted data bytes which contains the NONCE, TagSize and Encrypted Data.</param>
    /// <param name="keyText">256-bit key to decrypt the data.</param>
    /// <returns>Decrypted text data.</returns>
    public static string DecryptAES_GCM(byte[] encryptedData, string keyText)
    {
        var key = ASCIIStringToBytes(keyText);
        if (key.Length != 32)
        {
            throw new ArgumentException("AES Key must be 256 bits (32 bytes)");
        }

        // These sizes must match the ones used in EncryptAES_GCM (12 and 16), or the slices below
        // land in the wrong place.
        int nonceSize = AesGcm.NonceByteSizes.MaxSize;
        int tagSize = AesGcm.TagByteSizes.MaxSize;
        // Input shorter than 28 bytes makes this negative, and the array allocation below then
        // throws.
        int cipherSize = encryptedData.Length - nonceSize - tagSize;

        var nonce = new byte[nonceSize];
        var cipherBytes = new byte[cipherSize];
        var authTag = new byte[tagSize];

        Buffer.BlockCopy(encryptedData, 0, nonce, 0, nonceSize);
        Buffer.BlockCopy(encryptedData, nonceSize, cipherBytes, 0, cipherSize);
        Buffer.BlockCopy(encryptedData, nonceSize + cipherSize, authTag, 0, tagSize);

        var aesGcm = new AesGcm(key);

        var plainBytes = new byte[cipherBytes.Length];
        // Throws if the tag does not match, for example a wrong key or altered bytes. No plaintext
        // is returned in that case.
        aesGcm.Decrypt(nonce, cipherBytes, authTag, plainBytes);

        return BytesToUTF8String(plainBytes);
    }

    /// <summary>
    /// Method to generate RSA Key PAir. It generates a Public and Private Key PAir which is Base64 encoded.
    /// </summary>
    /// <param name="bitSize">Bit size of RSA Key torequired generate</param>
    /// <returns>Public Key and Private Key as Base64 encoded key PAir</returns>
    public static (string, string) GenerateKeyPairRSA(int bitSize)
    {
        // Sizes below 2048 bits are refused; larger sizes must still be a size the platform RSA
        // accepts.
        if(bitSize < 2048)
        {
            throw new ArgumentException("Minimum Bit Size for RSA Key Pair Generation is 2048 bits");
        }

        var rsa = RSA.Create(bitSize);
        // Both keys are exported in PKCS#1 form, which is what ImportRSAPublicKey and
        // ImportRSAPrivateKey in this class expect.
        var publicKey = rsa.ExportRSAPublicKey();
        var privateKey = rsa.ExportRSAPrivateKey();

        var base64PublicKey = BytesToBase64String(publicKey);
        var base64PrivateKey = BytesToBase64String(privateKey);

        return (base64PublicKey, base64PrivateKey);
    }

    /// <summary>
    /// Method to Encrypt text data using RSA Public Key with OAEP SHA-256 Algorithm.
    /// </summary>
    /// <param name="plainText">Text data to be encrypted.</param>
    /// <param name="bitSize">Bit size of RSA Key.</param>
    /// <param name="base64PublicKey">RSA Public Key as Base64 Encoded String.</param>
    /// <returns>Encrypted Bytes which contains the NONCE, TagSize and Encrypted Data.</returns>
    public static byte[] EncryptRSA_OAEP(string plainText, int bitSize, string base64PublicKey)
    {
        if(bitSize < 2048)
        {
            throw new ArgumentException("Minimum Bit Size for RSA Key Pair Generation is 2048 bits");
        }

        // The bit size only sets up the fresh key, which the import then replaces; the imported
        // key decides the real size.
        var rsa = RSA.Create(bitSize);
        rsa.ImportRSAPublicKey(Base64StringToBytes(base64PublicKey), out _);

        // OAEP-SHA256 limits one message to key bytes - 66, for example 190 bytes with a 2048-bit
        // key. Longer UTF-8 text throws.
        return rsa.Encrypt(UTF8StringToBytes(plainText), RSAEncryptionPadding.OaepSHA256);
    }
    
    /// <summary>
    /// Method to Decrypt an array of cipher text bytes using RSA Private Key with OAEP SHA-256 Algorithm.
    /// </summary>
    /// <param name="encryptedBytes">Encrypted Bytes which contains the NONCE, TagSize and Encrypted Data.</param>
    /// <param name="bitSize">Bit size of RSA Key.</param>
    /// <param name="base64PrivateKey">RSA Private Key as Base64 Encoded String.</param>
    /// <returns>Decrypted text data.</returns>
    public static string DecryptRSA_OAEP(byte[] encryptedBytes, int bitSize, string base64PrivateKey)
    {
        // The same bit-size check as in encryption; the key actually used comes from the import
        // below.
        if(bitSize < 2048)
        {
            throw new ArgumentException("Minimum Bit Size for RSA Key Pair Generation is 2048 bits");
        }

        var rsa = RSA.Create(bitSize);
        rsa.ImportRSAPrivateKey(Base64StringToBytes(base64PrivateKey), out _);

        // The padding must be OAEP-SHA256, as in EncryptRSA_OAEP, or decryption throws.
        var plainBytes = rsa.Decrypt(encryptedBytes, RSAEncryptionPadding.OaepSHA256);

        return BytesToUTF8String(plainBytes);
    }

    #endregion

    #region Digital Signatures

    /// <summary>
    /// Method to generate ECDsa Key Pair. It generates a Public and Private Key PAir which is Base64 encoded.
    /// </summary>
    /// <returns>Public Key and Private Key as Base64 encoded key PAir</returns>
    public static (string, string) GenerateKeyPairECDSA()
    {
        // P-256 keys are exported as SubjectPublicKeyInfo and PKCS#8, the formats the sign and
        // verify methods below import.
        var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var publicKey = ecdsa.ExportSubjectPublicKeyInfo();
        var privateKey = ecdsa.ExportPkcs8PrivateKey();

        var base64PublicKey = BytesToBase64String(publicKey);
        var base64PrivateKey = BytesToBase64String(privateKey);

        return (base64PublicKey, base64PrivateKey);
    }

    /// <summary>
    /// Method to Sign an array of Data Bytes using ECDSA Private Key with SHA-256 Algorithm.
    /// </summary>
    /// <param name="dataBytes">Bytes representation of Data to be Signed.</param>
    /// <param name="base64PrivateKey">ECDSA Private Key as Base64 Encoded String.</param>
    /// <returns>Digital Signature Bytes.</returns>
    public static byte[] SignDataECDSA(byte[] dataBytes, string base64PrivateKey)
    {
        var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        ecdsa.ImportPkcs8PrivateKey(Base64StringToBytes(base64PrivateKey), out _);

        // The signature uses the default IEEE P1363 format, which is 64 bytes for P-256;
        // VerifySignatureECDSA expects the same format.
        return ecdsa.SignData(dataBytes, HashAlgorithmName.SHA256);
    }

    /// <summary>
    /// Method to Verify a Digital Signature using ECDSA Public Key with SHA-256 Algorithm
    /// </summary>
    /// <param name="dataBytes">Bytes representation of Data on which the Signature was generated.</param>
    /// <param name="signatureBytes">Bytes representation of Digital Signature.</param>
    /// <param name="base64PublicKey">ECDSA Public Key as Base64 Encoded String.</param>
    /// <returns>Digital Signature Status (i.e. true or false).</returns>
    public static bool VerifySignatureECDSA(byte[] dataBytes, byte[] signatureBytes, string base64PublicKey)
    {
        var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        ecdsa.ImportSubjectPublicKeyInfo(Base64StringToBytes(base64PublicKey), out _);

        // Returns false rather than throwing when the signature does not match the data.
        return ecdsa.VerifyData(dataBytes, signatureBytes, HashAlgorithmName.SHA256);
    }

    #endregion

}
