/*
 * Holds the customer's phone, optional name and a PIN kept at rest as Base64 of a DPAPI blob at
 * machine scope, loaded from customer.json under the root. ProtectPin and UnprotectPin are
 * inverses: UTF-8 bytes, DPAPI, then Base64.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NorroBex.Shared;

public sealed record CustomerIdentity(string Phone, string PinProtected, string Name = "")
{
    public static string DefaultPath => Path.Combine(LocalPaths.Root, "customer.json");
    /// <summary>
    /// Only a literal JSON null reaches this exception; a missing file or malformed JSON throws
    /// from the read or deserializer instead.
    /// </summary>
    public static CustomerIdentity Load(string path) => JsonSerializer.Deserialize<CustomerIdentity>(File.ReadAllText(path)) ?? throw new InvalidDataException("Invalid customer identity.");
    public string UnprotectPin()
    {
        var bytes = ProtectedData.Unprotect(Convert.FromBase64String(PinProtected), null, DataProtectionScope.LocalMachine);
        // The decrypted byte buffer is zeroed even when decoding throws.
        try { return Encoding.UTF8.GetString(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
    public static string ProtectPin(string pin)
    {
        var bytes = Encoding.UTF8.GetBytes(pin);
        try { return Convert.ToBase64String(ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine)); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
}
