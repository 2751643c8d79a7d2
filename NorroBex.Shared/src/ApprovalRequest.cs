/*
 * Hands a pending approval between processes as a JSON file in the control directory, with replies
 * written to a separate response file. ReadPending gives back the request only when the file
 * exists, parses and has not yet expired; read or parse failures give null.
 */
using System.Text.Json;

namespace NorroBex.Shared;

public sealed record ApprovalRequest(string SessionId, string Nonce, string Technician, DateTime ExpiresAtUtc)
{
    public static string DirectoryPath => LocalPaths.ControlRoot;
    public static string RequestPath => Path.Combine(DirectoryPath, "pending-approval.json");
    public static string ResponsePath => Path.Combine(DirectoryPath, "approval-response.json");
    public static ApprovalRequest? ReadPending()
    {
        try
        {
            if (!File.Exists(RequestPath)) return null;
            var request = JsonSerializer.Deserialize<ApprovalRequest>(File.ReadAllText(RequestPath));
            // A JSON null body or an expiry already past both yield null, because the lifted
            // comparison against a null request is false.
            return request?.ExpiresAtUtc > DateTime.UtcNow ? request : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException) { return null; }
    }
}
public sealed record ApprovalResponse(string SessionId, string Nonce, bool Approved);
