using System.Text.Json;
using System.Text.Json.Nodes;
using NorroBex.Shared;

namespace NorroBex.Agent.Tests;

public class AgentJobTests
{
    /// <summary>
    /// The password is 24 uppercase hex characters, the shape that RustDeskController.Prepare
    /// accepts.
    /// </summary>
    private const string Password = "0123456789ABCDEF01234567";
    private static readonly TimeSpan Moment = TimeSpan.FromSeconds(10);

    private static object Screen(string sessionId) => new { type = "screen", sessionId, technician = "Dana", password = Password };

    [Fact]
    public async Task UnattendedScreenIsApprovedAndRecordsTheTechnician()
    {
        await using var agent = await AgentHarness.Start(AgentHarness.Consent("unattended"));

        // Unattended consent approves at once, with no approval file for the customer.
        var reply = await agent.Send(Screen("s1"));

        // This compares the exact JSON text, so both property order and any extra field would fail
        // it.
        Assert.Equal("""{"type":"screen","sessionId":"s1","approved":true,"id":"DEVSCREEN1"}""", reply.ToJsonString());
        var active = JsonNode.Parse(File.ReadAllText(Path.Combine(agent.Control, "active-session.json")))!;
        Assert.Equal("Dana", active["technician"]!.ToString());
        Assert.False(File.Exists(ApprovalRequestPath(agent)));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    [InlineData(null)]
    public async Task PromptScreenWaitsForTheCustomersAnswer(bool? answer)
    {
        await using var agent = await AgentHarness.Start(AgentHarness.Consent("prompt"));

        // This isn't awaited yet. The reply stays pending until the customer answers or the
        // request expires.
        var reply = agent.Send(Screen("s2"));
        AgentHarness.WaitFor(() => File.Exists(ApprovalRequestPath(agent)), Moment);
        var request = JsonSerializer.Deserialize<ApprovalRequest>(File.ReadAllText(ApprovalRequestPath(agent)))!;
        Assert.Equal(("s2", "Dana"), (request.SessionId, request.Technician));
        // The request expires about one minute ahead. The 50–61 second range allows for time
        // passed since it was written.
        Assert.InRange(request.ExpiresAtUtc, DateTime.UtcNow.AddSeconds(50), DateTime.UtcNow.AddSeconds(61));
        // With a null answer, no response file is written, so the agent must give up on its own
        // and refuse.
        if (answer is { } approved)
        {
            // An answer to another request is ignored; only the matching nonce counts.
            File.WriteAllText(ApprovalResponsePath(agent), JsonSerializer.Serialize(new ApprovalResponse("s2", "other", true)));
            // The 1.5 seconds give the agent time to read the wrong answer. The reply must still
            // be pending after that.
            await Task.Delay(1500);
            Assert.False(reply.IsCompleted);
            File.WriteAllText(ApprovalResponsePath(agent), JsonSerializer.Serialize(new ApprovalResponse("s2", request.Nonce, approved)));
        }

        var result = await reply;

        // Only a true answer approves. A false answer and no answer both refuse, with no id and no
        // active session.
        Assert.Equal(answer == true, result["approved"]!.GetValue<bool>());
        Assert.Equal(answer == true, result.ContainsKey("id"));
        Assert.Equal(answer == true, File.Exists(Path.Combine(agent.Control, "active-session.json")));
        // Both approval files are gone in every case.
        Assert.False(File.Exists(ApprovalRequestPath(agent)));
        Assert.False(File.Exists(ApprovalResponsePath(agent)));
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, true)]
    public async Task StoppedSupportRefusesScreenAndRepairs(bool supportEnabled, bool stopMarker)
    {
        await using var agent = await AgentHarness.Start(AgentHarness.Consent("unattended", repairs: true, enabled: supportEnabled));
        // An empty file is enough here. The stop marker works by existing.
        if (stopMarker) File.WriteAllText(Path.Combine(agent.Control, "stop"), "");

        var screen = await agent.Send(Screen("s3"));
        var run = await agent.Send(new { type = "run", requestId = "r0", script = "Write-Output no" });

        Assert.False(screen["approved"]!.GetValue<bool>());
        Assert.Equal("consent", run["refused"]!.ToString());
        Assert.False(File.Exists(Path.Combine(agent.Control, "active-session.json")));
    }

    [Fact]
    public async Task StopMarkerDuringASessionClearsTheActiveSession()
    {
        await using var agent = await AgentHarness.Start(AgentHarness.Consent("unattended"));
        Assert.True((await agent.Send(Screen("s4")))["approved"]!.GetValue<bool>());

        File.WriteAllText(Path.Combine(agent.Control, "stop"), DateTime.UtcNow.ToString("O"));

        AgentHarness.WaitFor(() => !File.Exists(Path.Combine(agent.Control, "active-session.json")), Moment);
    }

    [Fact]
    public async Task EndClearsTheActiveSession()
    {
        await using var agent = await AgentHarness.Start(AgentHarness.Consent("unattended"));
        // The session file is written directly, without a screen request, so only "end" can remove
        // it.
        File.WriteAllText(Path.Combine(agent.Control, "active-session.json"), """{"technician":"Dana","sessionId":"s5"}""");

        var reply = await agent.Send(new { type = "end", sessionId = "s5" });

        Assert.Equal("""{"type":"end","sessionId":"s5"}""", reply.ToJsonString());
        Assert.False(File.Exists(Path.Combine(agent.Control, "active-session.json")));
    }

    [Fact]
    public async Task RepairScriptRunsInPowerShellWhenAllowed()
    {
        await using var agent = await AgentHarness.Start(AgentHarness.Consent("unattended", repairs: true));

        // The script exits with 7 and writes to both stdout and stderr. Both streams must appear
        // in output.
        var reply = await agent.Send(new { type = "run", requestId = "r1", script = "Write-Output ('sum ' + (2 + 3)); [Console]::Error.WriteLine('warned'); exit 7" });

        Assert.Equal("r1", reply["requestId"]!.ToString());
        Assert.Equal(7, reply["exitCode"]!.GetValue<int>());
        Assert.Contains("sum 5", reply["output"]!.ToString());
        Assert.Contains("warned", reply["output"]!.ToString());
    }

    [Fact]
    public async Task RepairScriptIsRefusedWithoutConsentOrApproval()
    {
        await using var agent = await AgentHarness.Start(AgentHarness.Consent("unattended", repairs: false));
        Assert.Equal("consent", (await agent.Send(new { type = "run", requestId = "r2", script = "Write-Output hi" }))["refused"]!.ToString());
        // Consent is rewritten while the agent runs. The next request must see repairs allowed.
        LocalConsentState.Save(Path.Combine(agent.Control, "consent.json"), AgentHarness.Consent("unattended", repairs: true));
        // Stop-Computer appears only inside a string, yet it still needs approval. The approved
        // run prints just the text.
        const string script = "Write-Output 'Stop-Computer would run here'";

        var unconfirmed = await agent.Send(new { type = "run", requestId = "r3", script });
        var confirmed = await agent.Send(new { type = "run", requestId = "r4", script, approved = true });

        Assert.Equal("approval", unconfirmed["refused"]!.ToString());
        Assert.Equal(0, confirmed["exitCode"]!.GetValue<int>());
        Assert.Contains("Stop-Computer would run here", confirmed["output"]!.ToString());
    }

    [Fact]
    public async Task RefusedTokenIsLoggedAndRetried()
    {
        await using var agent = AgentHarness.StartWithToken("not-the-paired-token");
        var log = Path.Combine(agent.Folder, "logs", "agent.log");

        // Two "Hub connection" lines show that the agent retried after the 401, not just failed
        // once.
        AgentHarness.WaitFor(() => File.Exists(log) && File.ReadAllLines(log).Count(line => line.Contains("Hub connection")) >= 2, TimeSpan.FromSeconds(30));

        Assert.Contains("401", File.ReadAllText(log));
    }

    private static string ApprovalRequestPath(AgentHarness agent) => Path.Combine(agent.Control, "pending-approval.json");
    private static string ApprovalResponsePath(AgentHarness agent) => Path.Combine(agent.Control, "approval-response.json");
}
