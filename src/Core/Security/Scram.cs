using System.Security.Cryptography;
using System.Text;

namespace EvroNex.Core.Security;

/// <summary>
/// SCRAM-SHA-256 adımları: kod ya da şifre hat üzerinden hiç gitmez; viewer anahtarı bildiğini
/// kanıtlar, sunucu da imzasıyla aynı anahtarı bildiğini gösterir.
/// </summary>
public static class Scram
{
    public static byte[] SaltedPassword(string password, byte[] salt, int iterations)
    {
#if NET
        return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, 32);
#else
        using var kdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256);
        return kdf.GetBytes(32);
#endif
    }

    public static string Nonce()
    {
        var b = new byte[18];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
        return Convert.ToBase64String(b);
    }

    /// <summary>Sunucunun sakladığı: H(HMAC(anahtar, "Client Key")).</summary>
    public static byte[] StoredKey(byte[] salted) => Sha256(Hmac(salted, "Client Key"));

    public static byte[] ClientProof(byte[] salted, string clientNonce, string serverNonce)
    {
        var clientKey = Hmac(salted, "Client Key");
        return Xor(clientKey, Hmac(Sha256(clientKey), clientNonce + "," + serverNonce));
    }

    public static bool VerifyProof(byte[] storedKey, byte[] proof, string clientNonce, string serverNonce)
    {
        if (proof.Length != storedKey.Length) return false;
        var clientKey = Xor(proof, Hmac(storedKey, clientNonce + "," + serverNonce));
        return Sha256(clientKey).SequenceEqual(storedKey);
    }

    public static byte[] ServerSignature(byte[] salted, string clientNonce, string serverNonce)
        => Hmac(Hmac(salted, "Server Key"), clientNonce + "," + serverNonce);

    private static byte[] Hmac(byte[] key, string text)
    {
        using var h = new HMACSHA256(key);
        return h.ComputeHash(Encoding.UTF8.GetBytes(text));
    }

    private static byte[] Sha256(byte[] data)
    {
        using var h = SHA256.Create();
        return h.ComputeHash(data);
    }

    private static byte[] Xor(byte[] a, byte[] b) => a.Zip(b, (x, y) => (byte)(x ^ y)).ToArray();
}
