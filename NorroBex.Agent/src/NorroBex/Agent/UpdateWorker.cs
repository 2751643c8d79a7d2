/*
 * Background service that checks the download server for a newer agent release, then every six
 * hours. When it finds one, it downloads the agent ZIP and checks its SHA-256 against the
 * manifest. It then starts the updater executable beside the agent, passing it the package and the
 * hash. A failed check is logged, and the loop goes on; only service shutdown ends it. Development
 * mode disables it entirely.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

using NorroBex.Shared;

namespace NorroBex.Agent;

public sealed class UpdateWorker : BackgroundService
{
    private static readonly Uri Downloads = new("https://downloads.example/v3/");
    /// <summary>
    /// The assembly version, or 0.0.0 if none is set.
    /// </summary>
    private static readonly Version Current = typeof(UpdateWorker).Assembly.GetName().Version ?? new Version(0, 0, 0);
    private readonly HttpClient _http = NetFreeTrust.CreateHttpClient(Downloads, TimeSpan.FromMinutes(5));

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (Environment.GetEnvironmentVariable("NORROBEX_AGENT_DEV") == "1") return;
        while (!stoppingToken.IsCancellationRequested)
        {
            // Any error other than cancellation during shutdown is logged, and the next check
            // comes six hours later.
            try { await Check(stoppingToken); }
            // Service shutdown cancels this worker.
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
            catch (Exception error) { AgentLog.Write("Update check", error); }
            try { await Task.Delay(TimeSpan.FromHours(6), stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
        }
    }

    private async Task Check(CancellationToken cancellation)
    {
        using var versionResponse = await _http.GetAsync("version.json", cancellation);
        if (!versionResponse.IsSuccessStatusCode) return;
        var manifest = JsonNode.Parse(await versionResponse.Content.ReadAsStringAsync(cancellation));
        // A missing or unparseable version returns quietly; so does one not strictly newer, e.g.
        // current 1.4.2 against manifest 1.4.2.
        if (!Version.TryParse(manifest?["version"]?.ToString(), out var version) || version <= Current) return;
        var agentArtifact = manifest?["artifacts"]?.AsArray().FirstOrDefault(item => item?["path"]?.ToString() == "NorroBex.AgentUpdate.zip");
        var expectedHash = agentArtifact?["sha256"]?.ToString() ?? "";
        // The hash must be 64 hex digits; case is ignored in the comparison below.
        if (expectedHash.Length != 64 || !expectedHash.All(Uri.IsHexDigit))
            throw new InvalidDataException("Update manifest lacks a valid Agent ZIP hash.");
        var updaterPath = Path.Combine(AppContext.BaseDirectory, "NorroBex.AgentUpdater.exe");
        if (!File.Exists(updaterPath)) throw new FileNotFoundException("Agent updater missing.");
        var updatesPath = Path.Combine(LocalPaths.Root, "updates");
        Directory.CreateDirectory(updatesPath);
        // Named by version, so a repeat download of the same release overwrites the earlier file.
        var packagePath = Path.Combine(updatesPath, $"agent-{version}.zip");
        // ResponseHeadersRead streams the body to disk instead of buffering the whole ZIP in
        // memory.
        using var response = await _http.GetAsync("NorroBex.AgentUpdate.zip", HttpCompletionOption.ResponseHeadersRead, cancellation);
        response.EnsureSuccessStatusCode();
        // The write stream is closed before the file is reopened for hashing.
        await using (var target = File.Create(packagePath)) await response.Content.CopyToAsync(target, cancellation);
        bool hashMatches;
        using (var package = File.OpenRead(packagePath))
            hashMatches = Convert.ToHexString(SHA256.HashData(package)).Equals(expectedHash, StringComparison.OrdinalIgnoreCase);
        if (!hashMatches)
        {
            // The mismatching package is deleted, so it cannot be handed to the updater.
            File.Delete(packagePath);
            throw new InvalidDataException("Agent update hash mismatch.");
        }
        var info = new ProcessStartInfo(updaterPath) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var arg in new[] { "--package", packagePath, "--root", AppContext.BaseDirectory, "--sha256", expectedHash })
            info.ArgumentList.Add(arg);
        // The updater is started but not awaited; disposing the handle only releases it and leaves
        // the updater running.
        using var process = Process.Start(info) ?? throw new IOException("Agent updater did not start.");
    }

    public override void Dispose()
    {
        // The HttpClient is owned by this worker and released before the base cleanup.
        _http.Dispose();
        base.Dispose();
    }
}
