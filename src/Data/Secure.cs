using System.Security.Cryptography;

namespace Nova.Data;

/// <summary>
/// Credentials at rest. DPAPI is bound to the Windows user account, so the file is only readable by the
/// same Windows account on the same machine - which is what you want: copying the data folder to another
/// computer leaves the credentials inside it unreadable.
/// </summary>
public static class Secure
{
    /// <summary>
    /// This entropy is needed to decrypt. Changing it makes existing secure.dat files unreadable,
    /// and Load then silently drops the secrets.
    /// </summary>
    private static readonly byte[] Entropy = "NovaIPTV.Desktop.v1"u8.ToArray();

    public static byte[] Protect(byte[] plain) =>
        ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);

    public static byte[] Unprotect(byte[] cipher) =>
        ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
}
