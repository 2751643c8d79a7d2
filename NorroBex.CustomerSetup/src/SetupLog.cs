using System.IO;
using System.Text.Json;
using System.Windows;

namespace NorroBex.CustomerSetup;

/// <summary>Durable non-secret setup diagnostics written to a per-run log file.</summary>
public sealed partial class SetupLog
{
    public string Path { get; }
    private readonly object _gate = new();

    public SetupLog()
    {
        // CommonApplicationData keeps logs machine-wide, outside the temporary payload folder that
        // is deleted.
        string directory = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorroBex", "SetupLogs");
        Directory.CreateDirectory(directory);
        // The UTC timestamp plus GUID gives each run its own file, even for two runs in the same
        // second.
        Path = System.IO.Path.Combine(directory, $"setup-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.jsonl");
    }

    public void Write(SetupProgress progress) => Append(new
    {
        at = DateTime.UtcNow,
        progress.Stage,
        progress.Message,
        progress.Completed,
    });

    /// <summary>
    /// Logs only the code and title, not the guidance, which may contain component names and paths.
    /// </summary>
    public void Failure(int stage, SetupError error) => Append(new
    {
        at = DateTime.UtcNow,
        stage,
        error.Code,
        error.Title,
    });

    /// <summary>
    /// Writes one JSON line per entry; the gate keeps lines whole when the worker thread and the
    /// window write at once.
    /// </summary>
    private void Append(object entry)
    {
        string line = JsonSerializer.Serialize(entry) + Environment.NewLine;
        lock (_gate) File.AppendAllText(Path, line);
    }
}
