using Microsoft.AspNetCore.DataProtection;

namespace TorroZo.Common.Platform.Biz.Security;

/// <summary>
/// Protects secrets that are stored (carrier credentials, webhook secrets) with ASP.NET Core data
/// protection, under this library's application name and the default key store, so that what one
/// process protects another on the same key store can unprotect.
/// </summary>
public static class DataProtector
{
    private static readonly Lazy<IDataProtector> Protector = new(() =>
        DataProtectionProvider.Create("TorroZo.Data.Platform").CreateProtector("TorroZo.StoredSecrets"));

    public static string Protect(string plaintext) => Protector.Value.Protect(plaintext);

    /// <summary>The plaintext; throws CryptographicException when the value is not ciphertext of these keys.</summary>
    public static string Unprotect(string ciphertext) => Protector.Value.Unprotect(ciphertext);
}
