/*
 * Holds the hub address, machine name and a device token stored DPAPI-protected at machine scope,
 * read from agent.json under the root. The token uses the same UTF-8, DPAPI and Base64 steps as
 * the customer PIN.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NorroBex.Shared;

public sealed record InstalledAgentConfig(string HubUrl, string DeviceTokenProtected, string Machine)
{
    public static string DefaultPath => Path.Combine(LocalPaths.Root, "agent.json");
    public static InstalledAgentConfig Load(string path) => JsonSerializer.Deserialize<InstalledAgentConfig>(File.ReadAllText(path)) ?? throw new InvalidDataException("Invalid installed agent configuration.");
    /// <summary>
    /// Invalid Base64 throws FormatException, and a blob protected on another machine fails to
    /// decrypt with CryptographicException, so a copied config cannot be reused elsewhere.
    /// </summary>
    public string UnprotectToken() { var bytes = ProtectedData.Unprotect(Convert.FromBase64String(DeviceTokenProtected), null, DataProtectionScope.LocalMachine); try { return Encoding.UTF8.GetString(bytes); } finally { CryptographicOperations.ZeroMemory(bytes); } }
    public static string ProtectToken(string token) { var bytes = Encoding.UTF8.GetBytes(token); try { return Convert.ToBase64String(ProtectedData.Protect(bytes, null, DataProtectionScope.LocalMachine)); } finally { CryptographicOperations.ZeroMemory(bytes); } }
}
