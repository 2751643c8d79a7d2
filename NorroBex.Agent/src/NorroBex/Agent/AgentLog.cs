using NorroBex.Shared;

namespace NorroBex.Agent;

public static class AgentLog
{
    private static readonly object Gate = new();

    /// <summary>
    /// Appends one UTC line to logs/agent.log under the local root, as the updater does for its own
    /// log. A log that cannot be written is skipped, so logging never stops the agent.
    /// </summary>
    public static void Write(string context, Exception error)
    {
        try
        {
            var directory = Path.Combine(LocalPaths.Root, "logs");
            lock (Gate)
            {
                Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory, "agent.log"), $"{DateTime.UtcNow:O} {context}: {error}\n");
            }
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { }
    }
}
