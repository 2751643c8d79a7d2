/*
 * Runs a helper executable to completion and returns its captured output, or throws on a nonzero
 * exit, a timeout or cancellation. Run starts one ReadOutput task per redirected stream before it
 * waits, so neither pipe can fill and stall the child. Run shares a drain token with both readers
 * and cancels it once the process has exited or the run is abandoned.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace NorroBex.CustomerSetup;

public static class ProcessRunner
{
    public static async Task<string> Run(string executable, CancellationToken cancellation,
        params string[] args)
    {
        var info = new ProcessStartInfo(executable)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info) ??
            throw new InvalidOperationException("לא ניתן להפעיל רכיב התקנה.");
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        using var drain = CancellationTokenSource.CreateLinkedTokenSource(limit.Token);
        // The whole run, including the wait for exit, is capped at two minutes. The drain token
        // inherits this limit and the caller's token, so the readers stop on either one.
        limit.CancelAfter(TimeSpan.FromMinutes(2));
        try
        {
            var output = ReadOutput(process.StandardOutput, drain.Token);
            var error = ReadOutput(process.StandardError, drain.Token);
            await process.WaitForExitAsync(limit.Token);
            // After the child exits, the readers get one more second to collect what is still
            // buffered. Then their token fires and they return whatever they hold.
            drain.CancelAfter(TimeSpan.FromSeconds(1));
            // Standard output comes first and standard error follows with no separator. A nonzero
            // exit code discards this text.
            var text = await output + await error;
            if (process.ExitCode != 0)
                throw new SetupProcessException(executable, process.ExitCode);
            return text;
        }
        catch (OperationCanceledException)
        {
            // Kill(true) ends the whole process tree, so children started by the tool do not
            // outlive a timed-out or cancelled run.
            if (!process.HasExited) process.Kill(true);
            throw;
        }
        finally { drain.Cancel(); }
    }

    /// <summary>
    /// Keeps at most 32768 characters and silently ends on its own token's cancellation with
    /// partial text. For example, with 32000 characters held, a 2048-character read appends only
    /// 768, and later reads are consumed but dropped.
    /// </summary>
    private static async Task<string> ReadOutput(StreamReader reader,
        CancellationToken cancellation)
    {
        var text = new StringBuilder();
        var buffer = new char[2048];
        try
        {
            while (true)
            {
                var read = await reader.ReadAsync(buffer.AsMemory(), cancellation);
                if (read <= 0) break;
                // Bound the parent's memory; the child can never block on a
                // full pipe after the bounded reader stops consuming it.
                if (text.Length < 32768)
                    text.Append(buffer, 0, Math.Min(read, 32768 - text.Length));
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        return text.ToString();
    }
}
