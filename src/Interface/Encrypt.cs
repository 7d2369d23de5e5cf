/*
 * Converts a string to Base64 ciphertext under a 256-bit key derived from a passphrase, and back
 * again, in two pairs that cannot read each other's output. The Old pair derives its key with
 * PasswordDeriveBytes and no salt, and runs Rijndael with the initVectorOld bytes as the IV. The
 * newer pair salts an Rfc2898DeriveBytes key with the initVector bytes and runs AES with those
 * same bytes as the IV. Text must be decrypted by the pair that encrypted it. Calls share no
 * state; each builds its own key, cipher and streams.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZennoRa.Interface;

/// <summary>
/// Class for encrypting and decrypting a string
/// </summary>
public static class Encrypt
{
    /// <summary>
    /// Old init vector
    /// Note that this is 16 characters
    /// </summary>
    private const string initVectorOld = "INITVECTOR_OLD01";

    /// <summary>
    /// Note that this is 16 characters
    /// </summary>
    private const string initVector = "INITVECTOR_NEW01";

    /// <summary>
    /// Key length in bits; every method requests keysize / 8 = 32 key bytes from its derivation
    /// object.
    /// </summary>
    private const int keysize = 256;

    /// <summary>
    /// The actual encryption
    /// </summary>
    /// <param name="plainText"></param>
    /// <param name="passPhrase"></param>
    /// <returns></returns>
    public static string EncryptStringOld(string plainText, string passPhrase)
    {
        var initVectorBytes = Encoding.UTF8.GetBytes(initVectorOld);
        byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
        var password = new PasswordDeriveBytes(passPhrase, null);
        byte[] keyBytes = password.GetBytes(keysize / 8);
        var symmetricKey = new RijndaelManaged();
        // CBC with the default padding rounds output up to whole 16-byte blocks, e.g. a 5-byte
        // plaintext gives 16 cipher bytes, or 24 Base64 characters.
        symmetricKey.Mode = CipherMode.CBC;
        var encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes);
        using var memoryStream = new MemoryStream();
        using var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
        cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
        // Writes the padded last block; without it ToArray would miss the trailing ciphertext.
        cryptoStream.FlushFinalBlock();
        var cipherTextBytes = memoryStream.ToArray();
        memoryStream.Close();
        cryptoStream.Close();
        return Convert.ToBase64String(cipherTextBytes);
    }

    /// <summary>
    /// The actual decryption
    /// </summary>
    /// <param name="cipherText"></param>
    /// <param name="passPhrase"></param>
    /// <returns></returns>
    public static string DecryptStringOld(string cipherText, string passPhrase)
    {
        // Any failure, such as text that is not Base64 or a wrong passphrase failing the padding
        // check, yields an empty string, the same result as decrypting an encrypted empty string.
        try
        {
            var initVectorBytes = Encoding.UTF8.GetBytes(initVectorOld);
            byte[] cipherTextBytes = Convert.FromBase64String(cipherText);
            var password = new PasswordDeriveBytes(passPhrase, null);
            byte[] keyBytes = password.GetBytes(keysize / 8);
            var symmetricKey = new RijndaelManaged();
            symmetricKey.Mode = CipherMode.CBC;
            var decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes);
            using var memoryStream = new MemoryStream(cipherTextBytes);
            using var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
            // Padded ciphertext is never shorter than its plaintext, so this buffer always fits
            // the output.
            byte[] plainTextBytes = new byte[cipherTextBytes.Length];
            int decryptedByteCount = 0;
            int bytesRead;
            // Read may return fewer bytes than asked, so the loop reads at the running offset
            // until it returns 0; the count excludes padding, e.g. 16 cipher bytes of a 5-byte
            // message give 5.
            while ((bytesRead = cryptoStream.Read(plainTextBytes, decryptedByteCount, plainTextBytes.Length - decryptedByteCount)) > 0)
                decryptedByteCount += bytesRead;
            memoryStream.Close();
            cryptoStream.Close();
            return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
        }
        catch
        { return string.Empty; }
    }

    /// <summary>
    /// The actual encryption
    /// </summary>
    /// <param name="plainText"></param>
    /// <param name="passPhrase"></param>
    /// <returns></returns>
    public static string EncryptString(string plainText, string passPhrase)
    {
        // Make the 16-byte array that the encryption algorithm needs as an initialization vector
        var initVectorBytes = Encoding.UTF8.GetBytes(initVector);
        byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);

        // The IV bytes double as the salt, so the key depends on both passphrase and initVector.
        using var password = new Rfc2898DeriveBytes(passPhrase, initVectorBytes);
        byte[] keyBytes = password.GetBytes(keysize / 8);

        using var symmetricKey = new AesManaged();
        symmetricKey.Mode = CipherMode.CBC;
        using var encryptor = symmetricKey.CreateEncryptor(keyBytes, initVectorBytes);
        using var memoryStream = new MemoryStream();
        using var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write);
        cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
        cryptoStream.FlushFinalBlock();
        var cipherTextBytes = memoryStream.ToArray();
        return Convert.ToBase64String(cipherTextBytes);
    }

    /// <summary>
    /// The actual decryption
    /// </summary>
    /// <param name="cipherText"></param>
    /// <param name="passPhrase"></param>
    /// <returns></returns>
    public static string DecryptString(string cipherText, string passPhrase)
    {
        // Make the 16-byte array that the encryption algorithm needs as an initialization vector
        var initVectorBytes = Encoding.UTF8.GetBytes(initVector);
        // Nothing is caught here: bad Base64 or a wrong key throws to the caller, which
        // FileHelper.DecryptString catches.
        byte[] cipherTextBytes = Convert.FromBase64String(cipherText);
        using var password = new Rfc2898DeriveBytes(passPhrase, initVectorBytes);
        byte[] keyBytes = password.GetBytes(keysize / 8);

        using var symmetricKey = new AesManaged();
        symmetricKey.Mode = CipherMode.CBC;
        using var decryptor = symmetricKey.CreateDecryptor(keyBytes, initVectorBytes);
        using var memoryStream = new MemoryStream(cipherTextBytes);
        using var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read);
        // StreamReader decodes UTF-8 by default, matching the encoding used by EncryptString.
        using var reader = new StreamReader(cryptoStream);
        return reader.ReadToEnd();
    }
}
