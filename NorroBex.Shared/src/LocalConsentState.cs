/*
 * Records the customer's consent in the control directory and decides from it whether screen
 * access and commands are allowed.
 */
using System.Text.Json;

namespace NorroBex.Shared;

public sealed record LocalConsentState(string Phone, string ConsentMode, DateTime? ConsentUntilUtc, bool AllowRepairs, bool SupportEnabled)
{
    public static string DefaultPath => Path.Combine(LocalPaths.ControlRoot, "consent.json");
    public static LocalConsentState Load(string path) => JsonSerializer.Deserialize<LocalConsentState>(File.ReadAllText(path)) ?? throw new InvalidDataException("Invalid local consent state.");
    /// <summary>
    /// Writing to a side file and then moving it over the target keeps readers from seeing a
    /// half-written file.
    /// </summary>
    public static void Save(string path, LocalConsentState state) { var temp = path + ".new"; File.WriteAllText(temp, JsonSerializer.Serialize(state)); File.Move(temp, path, true); }
    /// <summary>
    /// A null ConsentUntilUtc compares false, so consent without an end time grants nothing; the
    /// mode must match exactly.
    /// </summary>
    public bool CanUseScreen() => SupportEnabled && ConsentMode == "unattended" && ConsentUntilUtc > DateTime.UtcNow;
    public bool CanRunCommand() => CanUseScreen() && AllowRepairs;
}
