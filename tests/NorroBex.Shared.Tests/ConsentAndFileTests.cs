/*
 * Tests the shared local state. LocalConsentState decides whether screen access and commands are
 * allowed, and it survives a save-and-load round trip. LocalPaths.Root moves to a test folder only
 * when both environment variables are set. ApprovalRequest.ReadPending returns a request only when
 * it is live. The path and approval tests change process-wide environment variables, and Dispose
 * clears them.
 */
using System.Text.Json;

namespace NorroBex.Shared.Tests;

public class LocalConsentStateTests
{
    /// <summary>
    /// Screen access needs unattended mode, support enabled, and an expiry that is set and still in
    /// the future. Commands also need repairs. A null hoursLeft passes no expiry at all.
    /// </summary>
    [Theory]
    [InlineData("unattended", 1, true, true, true, true)]
    [InlineData("prompt", 1, true, true, false, false)]
    [InlineData("unattended", -1, true, true, false, false)]
    [InlineData("unattended", null, true, true, false, false)]
    [InlineData("unattended", 1, true, false, false, false)]
    [InlineData("unattended", 1, false, true, true, false)]
    public void ScreenNeedsLiveUnattendedConsentAndRepairsNeedScreenToo(string mode, int? hoursLeft, bool repairs, bool supportEnabled, bool screen, bool command)
    {
        var state = new LocalConsentState("0501234567", mode, hoursLeft is { } hours ? DateTime.UtcNow.AddHours(hours) : null, repairs, supportEnabled);

        Assert.Equal((screen, command), (state.CanUseScreen(), state.CanRunCommand()));
    }

    [Fact]
    public void SaveThenLoadKeepsTheState()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "consent.json");
        var state = new LocalConsentState("0501234567", "unattended", DateTime.UtcNow.AddHours(24), true, false);

        // Save writes through a ".new" file that must be gone afterwards. Record equality compares
        // every field on reload.
        LocalConsentState.Save(path, state);

        Assert.Equal(state, LocalConsentState.Load(path));
        Assert.False(File.Exists(path + ".new"));
    }
}

/// <summary>
/// These read the process's environment, so they stay in one class and never run side by side.
/// </summary>
public sealed class LocalFilesTests : IDisposable
{
    private static readonly string Default = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorroBex", "v3");
    private readonly string _folder = Directory.CreateTempSubdirectory("norrobex-shared-").FullName;

    [Theory]
    [InlineData("1", true, true)]
    [InlineData(null, true, false)]
    [InlineData("true", true, false)]
    [InlineData("1", false, false)]
    public void DevOverrideNeedsBothVariables(string? dev, bool folderGiven, bool overridden)
    {
        // Only the exact value "1" turns on the override; "true" does not, and an empty folder
        // falls back to Default.
        Environment.SetEnvironmentVariable("NORROBEX_AGENT_DEV", dev);
        Environment.SetEnvironmentVariable("NORROBEX_APPROVAL_DIR", folderGiven ? _folder : "");

        Assert.Equal(overridden ? _folder : Default, LocalPaths.Root);
        Assert.Equal(Path.Combine(LocalPaths.Root, "Control"), LocalPaths.ControlRoot);
    }

    [Theory]
    [InlineData("live")]
    [InlineData("expired")]
    [InlineData("malformed")]
    [InlineData("missing")]
    public void ReadPendingReturnsOnlyALiveRequest(string file)
    {
        Environment.SetEnvironmentVariable("NORROBEX_AGENT_DEV", "1");
        Environment.SetEnvironmentVariable("NORROBEX_APPROVAL_DIR", _folder);
        // The folder is redirected by then, so the request directory must be created before the
        // file is written.
        Directory.CreateDirectory(ApprovalRequest.DirectoryPath);
        var request = new ApprovalRequest("s1", "N1", "Dana", DateTime.UtcNow.AddSeconds(file == "expired" ? -1 : 60));
        if (file != "missing")
            File.WriteAllText(ApprovalRequest.RequestPath, file == "malformed" ? "{\"SessionId\":" : JsonSerializer.Serialize(request));

        // An expired, truncated or missing file gives null rather than an exception.
        Assert.Equal(file == "live" ? request : null, ApprovalRequest.ReadPending());
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("NORROBEX_AGENT_DEV", null);
        Environment.SetEnvironmentVariable("NORROBEX_APPROVAL_DIR", null);
        Directory.Delete(_folder, true);
    }
}
