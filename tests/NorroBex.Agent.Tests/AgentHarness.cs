using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroBex.Shared;

namespace NorroBex.Agent.Tests;

/// <summary>
/// The built hub stand-in and the built agent, each as its own process, as the README starts them:
/// the hub pairs a fresh folder, the agent runs in dev mode on that folder with stubs/ on PATH.
/// </summary>
public sealed class AgentHarness : IAsyncDisposable
{
    public static readonly string RepositoryRoot = FindRoot(AppContext.BaseDirectory);
    public string Folder { get; } = Directory.CreateTempSubdirectory("norrobex-agent-").FullName;
    public string Control => Path.Combine(Folder, "Control");
    private readonly int _port = FreePort();
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(100) };
    private readonly Process _hub, _agent;
    private readonly TaskCompletionSource _connected = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private AgentHarness(LocalConsentState consent, string? token)
    {
        Directory.CreateDirectory(Control);
        LocalConsentState.Save(Path.Combine(Control, "consent.json"), consent);
        _hub = Start("stubs/hub", "NorroBex.Hub.dll", line => { if (line?.Contains("Agent connected.") == true) _connected.TrySetResult(); },
            "--urls", $"http://127.0.0.1:{_port}", "--pair", Folder);
        WaitFor(() => File.Exists(Path.Combine(Folder, "agent.json")), TimeSpan.FromSeconds(30));
        if (token is not null)
        {
            // A token the hub never issued, protected as the setup protects the real one.
            var config = InstalledAgentConfig.Load(Path.Combine(Folder, "agent.json"));
            File.WriteAllText(Path.Combine(Folder, "agent.json"), JsonSerializer.Serialize(config with { DeviceTokenProtected = InstalledAgentConfig.ProtectToken(token) }));
        }
        _agent = Start("NorroBex.Agent", "NorroBex.Agent.dll", _ => { });
    }

    public static async Task<AgentHarness> Start(LocalConsentState consent)
    {
        var harness = new AgentHarness(consent, null);
        await harness._connected.Task.WaitAsync(TimeSpan.FromSeconds(30));
        return harness;
    }

    public static AgentHarness StartWithToken(string token) => new(Consent("unattended"), token);

    public static LocalConsentState Consent(string mode, bool repairs = false, bool enabled = true) =>
        new("0501234567", mode, mode == "unattended" ? DateTime.UtcNow.AddHours(1) : null, repairs, enabled);

    /// <summary>Plays the technician: the hub sends the message and answers with the agent's reply.</summary>
    public async Task<JsonObject> Send(object message)
    {
        using var response = await _http.PostAsync($"http://127.0.0.1:{_port}/v3/technician",
            new StringContent(JsonSerializer.Serialize(message), Encoding.UTF8, "application/json"));
        response.EnsureSuccessStatusCode();
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!.AsObject();
    }

    public static void WaitFor(Func<bool> condition, TimeSpan limit)
    {
        var deadline = DateTime.UtcNow + limit;
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The condition was not met in time.");
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Runs a program from its own build output, built in the configuration of this test run.
    /// </summary>
    private Process Start(string project, string program, Action<string?> output, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        var configuration = Path.GetFileName(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)));
        info.ArgumentList.Add(Path.Combine(RepositoryRoot, project, "bin", configuration!, "net10.0", program));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        info.Environment["NORROBEX_AGENT_DEV"] = "1";
        info.Environment["NORROBEX_APPROVAL_DIR"] = Folder;
        info.Environment["PATH"] = Path.Combine(RepositoryRoot, "stubs") + Path.PathSeparator + info.Environment["PATH"];
        var process = Process.Start(info)!;
        // Both streams are drained, so neither program can block on a full pipe.
        process.OutputDataReceived += (_, line) => output(line.Data);
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static string FindRoot(string folder) =>
        File.Exists(Path.Combine(folder, "NorroBex.slnx")) ? folder : FindRoot(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(folder))!);

    public async ValueTask DisposeAsync()
    {
        foreach (var process in new[] { _agent, _hub })
        {
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync();
            process.Dispose();
        }
        _http.Dispose();
        Directory.Delete(Folder, true);
    }
}
