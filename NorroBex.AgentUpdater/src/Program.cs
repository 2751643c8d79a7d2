/*
 * Replaces the agent's two executables from a hash-checked zip package while its Windows service
 * is stopped, then starts the service again. Main validates six fixed-position arguments, checks
 * both paths and the SHA-256, and extracts into a fresh temp folder. It then stops the service
 * through sc.exe, polls until it reports STOPPED, and backs up and overwrites each target. A
 * failure after extraction restores each file recorded in changed, attempts a restart and appends
 * the error to a log. The staging folder and the package are deleted either way.
 */
namespace NorroBex.AgentUpdater;

class Program
{
    static async Task Main(string[] args)
    {
        // Arguments must be exactly --package P --root R --sha256 H in that order. Anything else
        // exits with no log entry, since logging happens only in the catch below.
        if (args.Length != 6 || args[0] != "--package" || args[2] != "--root" || args[4] != "--sha256")
        {
            return;
        }

        // GetFullPath resolves relative parts and ".." segments, so the prefix check below runs on
        // the canonical path rather than on the raw argument.
        var package = Path.GetFullPath(args[1]);
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(args[3]));
        var expected = args[5];
        var installedRoot = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NorroBex", "Agent-v3"));
        var trustedPackageRoot = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorroBex", "v3", "updates"));
        // The root must equal the installed folder exactly, a trailing separator aside, since the
        // agent passes its base directory with one. The package must sit inside the
        // updates folder, and the appended separator stops a sibling such as "updates2" from
        // passing the prefix test. 64 characters is the hex length of a 32-byte SHA-256 hash.
        if (!root.Equals(installedRoot, StringComparison.OrdinalIgnoreCase)
            || !package.StartsWith(trustedPackageRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            || !File.Exists(package)
            || expected.Length != 64)
        {
            return;
        }
        using (var stream = File.OpenRead(package))
        {
            // HashData reads the whole stream, and ToHexString renders the result as uppercase
            // hex, so the ignore-case comparison also accepts a lowercase expected value. A
            // mismatch returns before the try block, so nothing is extracted and the package is
            // not deleted.
            var actual = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
            if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        // The "N" format gives 32 hex digits without hyphens, so each run gets its own staging
        // folder.
        var staging = Path.Combine(Path.GetTempPath(), "norrobex-updater-" + Guid.NewGuid().ToString("N"));
        var backup = Path.Combine(staging, "backup");
        Directory.CreateDirectory(staging);
        // Holds only destinations whose old file was already copied into backup, so the rollback
        // never copies from a backup that was not made.
        var changed = new List<string>();
        try
        {
            // Extraction happens before the service is stopped, so a corrupt or incomplete package
            // fails while the agent is still running.
            System.IO.Compression.ZipFile.ExtractToDirectory(package, staging);
            (string Source, string Destination)[] entries =
            [
                ("Agent/NorroBex.Agent.exe", "NorroBex.Agent.exe"),
                ("UserHelper/NorroBex.UserHelper.exe", "UserHelper/NorroBex.UserHelper.exe")
            ];
            if (entries.Any(item => !File.Exists(Path.Combine(staging, item.Source))))
            {
                throw new InvalidDataException("Update package missing required binaries.");
            }
            // Stopping a service that is already stopped fails, so it is stopped only while it runs.
            if (!await IsServiceStoppedAsync()) await ControlServiceAsync("stop", "NorroBexAgent");
            // Up to 60 checks one second apart, about a minute, because the service may still be
            // stopping when sc.exe returns.
            for (var attempt = 0; attempt < 60; attempt++)
            {
                if (await IsServiceStoppedAsync()) break;
                await Task.Delay(1000);
            }
            if (!await IsServiceStoppedAsync()) throw new TimeoutException("Agent service did not stop.");
            foreach (var (source, destination) in entries)
            {
                var target = Path.Combine(root, destination);
                var previous = Path.Combine(backup, destination);
                Directory.CreateDirectory(Path.GetDirectoryName(previous)!);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // The old file is backed up before it is recorded and overwritten. If this copy
                // throws, the entry is not yet in changed and its target is untouched.
                File.Copy(target, previous, true);
                changed.Add(destination);
                File.Copy(Path.Combine(staging, source), target, true);
            }
            await ControlServiceAsync("start", "NorroBexAgent");
        }
        catch (Exception error)
        {
            foreach (var destination in changed)
            {
                // Each restore is best effort: an IOException on one file does not stop the
                // remaining restores or the restart.
                try { File.Copy(Path.Combine(backup, destination), Path.Combine(root, destination), true); } catch (IOException) { }
            }
            // Any failure of the restart is swallowed so that the log entry below is still
            // written.
            try { await ControlServiceAsync("start", "NorroBexAgent"); } catch (Exception) { }
            try
            {
                Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorroBex", "v3", "logs"));
                // Each entry is one line: a round-trip ISO 8601 UTC timestamp followed by the full
                // exception text, including its stack trace.
                File.AppendAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorroBex", "v3", "logs", "updater.log"), $"{DateTime.UtcNow:O} {error}\n");
            }
            catch (IOException) { }
        }
        finally
        {
            try { Directory.Delete(staging, true); } catch (IOException) { }
            // Reached only after the hash check has passed, so a verified package is removed
            // whether the update succeeded or failed.
            try { File.Delete(package); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Passes the action and the service name to sc.exe as separate arguments and treats any
    /// nonzero exit code as failure.
    /// </summary>
    internal static async Task ControlServiceAsync(string action, string service)
    {
        var start = new System.Diagnostics.ProcessStartInfo("sc.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(action);
        start.ArgumentList.Add(service);
        using var process = System.Diagnostics.Process.Start(start) ?? throw new IOException("sc.exe did not start.");
        await process.WaitForExitAsync();
        if (process.ExitCode != 0) throw new IOException("Service command failed: " + action);
    }

    internal static async Task<bool> IsServiceStoppedAsync()
    {
        var start = new System.Diagnostics.ProcessStartInfo("sc.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add("query");
        start.ArgumentList.Add("NorroBexAgent");
        using var process = System.Diagnostics.Process.Start(start) ?? throw new IOException("sc.exe did not start.");
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        // The stopped state is found by searching the query output for STOPPED. The exit code is
        // not checked, so output without that word yields false rather than an exception.
        return output.Contains("STOPPED", StringComparison.OrdinalIgnoreCase);
    }
}
