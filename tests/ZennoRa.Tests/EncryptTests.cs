/*
 * Checks both password ciphers: a round trip with the passphrase that encrypted the text, and a
 * second passphrase that must not give the text back; the older format is checked the same way.
 */
using ZennoRa.Interface;
using Xunit;

namespace ZennoRa.Tests;

/// <summary>
/// The settings file keeps the password encrypted with these; a stored login rests on them.
/// </summary>
public class EncryptTests
{
    [Fact]
    public void APasswordComesBackOnlyWithTheSamePassphrase()
    {
        var cipher = Encrypt.EncryptString("s3cret-Pässword", "device-key");

        Assert.NotEqual("s3cret-Pässword", cipher);
        Assert.Equal("s3cret-Pässword", Encrypt.DecryptString(cipher, "device-key"));
        // A wrong passphrase may throw CryptographicException or decrypt to other text; either way
        // the password must not come back, so a throw counts as null.
        string other;
        try { other = Encrypt.DecryptString(cipher, "another-key"); }
        catch (System.Security.Cryptography.CryptographicException) { other = null; }
        Assert.NotEqual("s3cret-Pässword", other);
    }

    [Fact]
    public void TheOldFormatStillDecryptsAndAWrongOneGivesNothingUsable()
    {
        var cipher = Encrypt.EncryptStringOld("1234", "pin-key");

        Assert.Equal("1234", Encrypt.DecryptStringOld(cipher, "pin-key"));
        Assert.NotEqual("1234", Encrypt.DecryptStringOld(cipher, "wrong-key"));
        Assert.Equal(string.Empty, Encrypt.DecryptStringOld("not base64!", "pin-key"));
    }
}
