using System.Text.RegularExpressions;

namespace NorroBex.Agent;

public static partial class ScriptGuard
{
    public static bool RequiresApproval(string script)
    {
        if (Dangerous().IsMatch(script)) return true;
        foreach (Match match in RemoveItem().Matches(script))
        {
            // A Remove-Item command, or one of its aliases, is taken to run up to the next semicolon
            // or line break, and only that segment is checked.
            var semicolon = script.IndexOfAny([';', '\n', '\r'], match.Index);
            var segment = script[match.Index..(semicolon < 0 ? script.Length : semicolon)];
            // Any ".." in the segment, or a target outside the listed temp, spool and cache
            // locations, needs approval. Several targets are a comma-separated list, and each must
            // lie in those locations.
            if (segment.Contains("..", StringComparison.Ordinal) || segment.Split(',').Any(target => !SafeCleanupPath().IsMatch(target)))
                return true;
        }
        return false;
    }

    // The drive form of format ends in a colon, so it stands outside the closing word boundary,
    // which would need a letter right after the colon.
    [GeneratedRegex(@"(?i)\b(Restart-Computer|Stop-Computer|Format-Volume|Clear-Disk|Set-MpPreference|diskpart|bcdedit|reg\s+delete)\b|\bformat\s+[a-z]:")]
    private static partial Regex Dangerous();

    [GeneratedRegex(@"(?i)\b(Remove-Item|ri|rm|rmdir|rd|del|erase)\b")]
    private static partial Regex RemoveItem();

    [GeneratedRegex(@"(?i)(\$env:(TEMP|TMP)\b|C:\\Windows\\Temp\\|C:\\Windows\\System32\\spool\\PRINTERS\\|\$env:LOCALAPPDATA\\[^\s;]*\\Cache\\)")]
    private static partial Regex SafeCleanupPath();
}
