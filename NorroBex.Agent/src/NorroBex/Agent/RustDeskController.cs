/*
 * Drives the installed remote-screen engine executable through its command line, and the Windows
 * service named NorroBex. Prepare checks the session password, makes sure the service is running,
 * sets the password with retries, switches approval to password mode, reads that setting back and
 * returns the engine ID. Rotate replaces the password with a random one, and CloseConnections
 * stops the service and kills engine processes started from the installed path. Every engine
 * command goes through Run, which applies a 15-second limit and treats a non-zero exit code as
 * failure. When NORROBEX_AGENT_DEV is "1", all three methods skip the engine.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.RegularExpressions;

namespace NorroBex.Agent;

public static class RustDeskController
{
    public static async Task<string> Prepare(string password, CancellationToken cancellation)
    {
        // Only exactly 24 uppercase hex digits pass; lowercase letters or any other length are
        // rejected before the engine is touched.
        if (!Regex.IsMatch(password, "^[A-F0-9]{24}$"))
            throw new InvalidDataException("Invalid screen password.");

        // Development mode returns a fixed ID without checking the engine file or the service.
        if (Environment.GetEnvironmentVariable("NORROBEX_AGENT_DEV") == "1")
            return "DEVSCREEN1";

        var engine = InstalledEnginePath;
        if (!File.Exists(engine)) throw new FileNotFoundException("RustDesk engine is missing.");

        // ServiceController calls block, so they run on the thread pool; the token only stops the
        // task from starting and does not interrupt WaitForStatus.
        await Task.Run(() =>
        {
            using var service = new ServiceController("NorroBex");
            // A service that is still stopping cannot be started, so it gets up to 15 seconds to
            // stop first; WaitForStatus throws if the timeout passes.
            if (service.Status == ServiceControllerStatus.StopPending)
                service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
            if (service.Status != ServiceControllerStatus.Running)
            {
                // A service that is already starting is only waited on, not started a second time.
                if (service.Status != ServiceControllerStatus.StartPending) service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
            }
        }, cancellation);

        var changed = "";
        // Up to 12 tries, 400 ms apart, while the engine output lacks "Done" in any case; a
        // non-zero exit makes Run throw and ends the loop at once rather than retrying.
        for (var attempt = 0; attempt < 12; attempt++)
        {
            changed = await Run(engine, cancellation, "--password", password);
            if (changed.Contains("Done", StringComparison.OrdinalIgnoreCase)) break;
            await Task.Delay(400, cancellation);
        }
        if (!changed.Contains("Done", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("RustDesk did not accept the session password.");
        await Run(engine, cancellation, "--option", "approve-mode", "password");
        await Run(engine, cancellation, "--option", "verification-method", "use-permanent-password");
        // The setting is read back, and only the exact word "password" after trimming counts as
        // applied.
        var approve = await Run(engine, cancellation, "--option", "approve-mode");
        if (approve.Trim() != "password") throw new InvalidOperationException("RustDesk approval mode is unavailable.");
        var id = (await Run(engine, cancellation, "--get-id")).Trim();
        // The ID must be 6 to 32 letters, digits, underscores or hyphens.
        if (!Regex.IsMatch(id, "^[A-Za-z0-9_-]{6,32}$")) throw new InvalidOperationException("RustDesk ID is unavailable.");
        return id;
    }

    public static async Task Rotate(CancellationToken cancellation = default)
    {
        // Returns without error when in development mode, when the engine file is missing or when
        // the service is not running.
        if (Environment.GetEnvironmentVariable("NORROBEX_AGENT_DEV") == "1") return;
        var engine = InstalledEnginePath;
        if (!File.Exists(engine)) return;
        // The controller is disposed here, before the engine command runs.
        using (var service = new ServiceController("NorroBex"))
            if (service.Status != ServiceControllerStatus.Running) return;
        // 16 random bytes give a 32-character uppercase hex password.
        var password = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        await Run(engine, cancellation, "--password", password);
    }

    public static async Task CloseConnections()
    {
        if (Environment.GetEnvironmentVariable("NORROBEX_AGENT_DEV") == "1") return;
        await Task.Run(() =>
        {
            // A failure to stop the service is held rather than thrown, so the process sweep below
            // still runs.
            Exception? serviceError = null;
            try
            {
                using var service = new ServiceController("NorroBex");
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    if (service.Status != ServiceControllerStatus.StopPending) service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
                }
            }
            catch (Exception error) { serviceError = error; }

            foreach (var process in Process.GetProcessesByName("NorroBex"))
            {
                using (process)
                {
                    try
                    {
                        // Only processes whose main module path matches the installed engine,
                        // ignoring case, are killed along with their child processes.
                        if (string.Equals(process.MainModule?.FileName, InstalledEnginePath, StringComparison.OrdinalIgnoreCase))
                        {
                            process.Kill(entireProcessTree: true);
                        }
                    }
                    // Another helper may already have exited between enumeration and inspection.
                    catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException)
                    {
                        continue;
                    }
                }
            }
            // A held service error is raised after the sweep, wrapped so that the cause is kept.
            if (serviceError is not null) throw new InvalidOperationException("Screen service did not stop cleanly.", serviceError);
        });
    }

    private static async Task<string> Run(string path, CancellationToken cancellation, params string[] args)
    {
        var info = new ProcessStartInfo(path) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // ArgumentList passes each value as its own argument, without manual quoting.
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info) ?? throw new InvalidOperationException("RustDesk did not start.");
        // The linked source cancels on either the caller's token or the 15-second limit.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        limit.CancelAfter(TimeSpan.FromSeconds(15));
        try
        {
            // Both pipes are read while the process runs, so a child that fills one pipe cannot
            // block waiting for a reader.
            var stdout = process.StandardOutput.ReadToEndAsync(limit.Token);
            var stderr = process.StandardError.ReadToEndAsync(limit.Token);
            await process.WaitForExitAsync(limit.Token);
            var output = await stdout;
            var error = await stderr;
            if (process.ExitCode != 0) throw new InvalidOperationException("RustDesk command failed.");
            // Standard output comes first, followed by standard error, so checks such as the
            // "Done" test match text from either stream.
            return output + error;
        }
        catch (OperationCanceledException)
        {
            // On cancellation or timeout the process tree is killed, and the
            // OperationCanceledException is rethrown to the caller.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
            throw;
        }
    }

    /// <summary>
    /// A fixed location: the NorroBex folder under Program Files, holding NorroBex.exe.
    /// </summary>
    private static string InstalledEnginePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "NorroBex", "NorroBex.exe");
}
