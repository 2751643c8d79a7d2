/*
 * Decides how the NorroBex engine should be installed and stops or waits for only those engine
 * processes and services it can attribute to this installation. Inspect reads the service's
 * ImagePath from the registry and extracts its executable with ServiceExecutable to judge service
 * ownership. It then passes file facts to Plan, and ThrowIfForeign turns a ForeignConflict result
 * into a SetupFault. StopOwnedProcesses, EnsureNoUnrelatedViewer and WaitForNativeInstaller all
 * identify processes by image name and then confirm ownership through SamePath, the version
 * resource's product name or a fixed file hash.
 */
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using Microsoft.Win32;

namespace NorroBex.CustomerSetup;

public static class ScreenEngineInstaller
{
    /// <summary>
    /// Arms are tried in order, so an unowned service outranks every file fact. For example, (true,
    /// false, true, true) yields Replace, (true, true, false, true) yields Reuse, and (false, any,
    /// any, true) yields Fresh.
    /// </summary>
    public static EngineInstallPlan Plan(bool exists, bool approved, bool branded,
        bool serviceOwned) => (exists, approved, branded, serviceOwned) switch
        {
            (_, _, _, false) => EngineInstallPlan.ForeignConflict,
            (true, false, false, _) => EngineInstallPlan.ForeignConflict,
            (true, false, true, _) => EngineInstallPlan.Replace,
            (true, true, _, _) => EngineInstallPlan.Reuse,
            _ => EngineInstallPlan.Fresh,
        };

    /// <summary>
    /// Quoted commands yield the text between the first two quotes, and an empty or unclosed quote
    /// gives null. Unquoted commands are cut after the first ".exe", which must end the string or
    /// be followed by whitespace. For example, "C:\App\NorroBex.exe --service" gives
    /// "C:\App\NorroBex.exe", while "C:\a.exec" gives null.
    /// </summary>
    public static string? ServiceExecutable(string? command)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;
        command = Environment.ExpandEnvironmentVariables(command.Trim());
        if (command.StartsWith('"'))
        {
            var end = command.IndexOf('"', 1);
            if (end <= 1) return null;
            return command[1..end];
        }
        var index = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (index < 0 || (command.Length != index + 4 &&
                          !char.IsWhiteSpace(command[index + 4]))) return null;
        return command[..(index + 4)];
    }

    /// <summary>
    /// A missing file or one with no product name counts as not branded.
    /// </summary>
    public static bool IsNorroBex(string path) =>
        File.Exists(path) && FileVersionInfo.GetVersionInfo(path)
            .ProductName?.Equals("NorroBex", StringComparison.OrdinalIgnoreCase) == true;

    public static EngineInstallPlan Inspect()
    {
        using var service = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services\NorroBex");
        var command = service?.GetValue("ImagePath") as string;
        var serviceExecutable = ServiceExecutable(command);
        // A missing service key counts as owned. An ImagePath that cannot be parsed makes the
        // service unowned, which forces ForeignConflict in Plan.
        var serviceOwned = service is null || serviceExecutable is not null &&
            (SamePath(serviceExecutable, SetupPaths.RustDeskExe) ||
             IsLegacyInstallPath(serviceExecutable) && IsNorroBex(serviceExecutable));
        var destination = SetupPaths.RustDeskExe;
        return Plan(File.Exists(destination),
            SetupEngine.InstalledEngineMatches(destination), IsNorroBex(destination),
            serviceOwned);
    }

    public static async Task StopOwnedProcesses(CancellationToken cancellation)
    {
        // sc.exe exit codes 1061 and 1062 are tolerated so the process sweep still runs. Any other
        // failure propagates.
        using (var service = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services\NorroBex"))
            if (service is not null)
                try { await ProcessRunner.Run("sc.exe", cancellation, "stop", "NorroBex"); }
                catch (SetupProcessException exception)
                    when (exception.ExitCode is 1061 or 1062) { }
        // A process that exits mid-check (InvalidOperationException) or denies access (native
        // error 5) is skipped. Other Win32 errors propagate.
        foreach (var process in Process.GetProcessesByName("NorroBex"))
        using (process)
        try
        {
            var path = process.MainModule?.FileName;
            if (path is null || !MayStopProcess(path)) continue;
            process.Kill(true);
            // A process still alive after 15 seconds makes WaitAsync throw a TimeoutException out
            // of this method.
            await process.WaitForExitAsync(cancellation)
                .WaitAsync(TimeSpan.FromSeconds(15), cancellation);
        }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception exception)
            when (exception.NativeErrorCode == 5) { }
        // The key is reopened because the service may have been registered or removed while
        // processes were stopped.
        using var installed = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Services\NorroBex");
        if (installed is not null)
            await WaitForService("NorroBex", ServiceControllerStatus.Stopped, cancellation);
    }

    // Never terminate a viewer this installer cannot prove is ours.
    public static void EnsureNoUnrelatedViewer()
    {
        foreach (var process in Process.GetProcessesByName("NorroBex"))
        using (process)
        {
            try
            {
                var path = process.MainModule?.FileName;
                // A process whose path can be read and proven ours is skipped, and one that exits
                // during the check is skipped too. An unreadable path (Win32Exception) or a null
                // path falls through to the fault.
                if (path is not null && MayStopProcess(path)) continue;
            }
            catch (InvalidOperationException) { continue; }
            catch (System.ComponentModel.Win32Exception) { }
            throw new SetupFault("OTHER_NORROBEX_RUNNING",
                "פתוח חלון נוסף של NorroBex שאינו שייך להתקנת הלקוח",
                "סגרו את חלון השליטה הנוסף ולחצו על ניסיון נוסף. ההתקנה לא תסגור תוכנת טכנאי או עותק שלא ניתן לזהות.");
        }
    }

    /// <summary>
    /// Polls every 250 ms for about 30 seconds. Refresh is required because ServiceController
    /// caches Status between reads.
    /// </summary>
    public static async Task WaitForService(string name, ServiceControllerStatus expected,
        CancellationToken cancellation)
    {
        using var service = new ServiceController(name);
        var deadline = DateTime.UtcNow.AddSeconds(30);
        do
        {
            service.Refresh();
            if (service.Status == expected) return;
            await Task.Delay(250, cancellation);
        } while (DateTime.UtcNow < deadline);
        throw new SetupFault("SERVICE_TIMEOUT",
            "שירות התמיכה לא הגיע למצב הנדרש בזמן",
            "ייתכן ששירות מההתקנה הקודמת עדיין נסגר. הפעילו מחדש את המחשב ונסו להתקין שוב. פרטי החיבור נשמרים.");
    }

    public static async Task WaitForNativeInstaller(DateTime startedUtc,
        CancellationToken cancellation)
    {
        var deadline = DateTime.UtcNow.AddSeconds(90);
        DateTime? stableSince = null;
        do
        {
            var engineProcessBlocked = false;
            foreach (var process in Process.GetProcessesByName("NorroBex"))
            using (process)
            try
            {
                var path = process.MainModule?.FileName;
                if (path is null || SamePath(path, SetupPaths.RustDeskExe)) continue;
                // A process counts as blocking only if it is branded, runs from a path other than
                // the engine path, and started no earlier than one second before startedUtc.
                if (process.StartTime.ToUniversalTime() >= startedUtc.AddSeconds(-1) &&
                    IsNorroBex(path))
                    // Only a branded native installer started after this
                    // customer installation is considered part of it.
                    engineProcessBlocked = true;
            }
            catch (Exception exception) when (exception is System.ComponentModel.Win32Exception
                or InvalidOperationException or IOException) { }
            var engineReady = !engineProcessBlocked &&
                SetupEngine.InstalledEngineMatches(SetupPaths.RustDeskExe);
            // Any poll that is not ready resets the stable window. For example, ready polls from
            // t=10s onward return at about t=15s, but a blocked poll at t=12s restarts the count.
            stableSince = engineReady ? stableSince ?? DateTime.UtcNow : null;
            if (stableSince is { } ready && DateTime.UtcNow - ready >=
                TimeSpan.FromSeconds(5)) return;
            await Task.Delay(500, cancellation);
        } while (DateTime.UtcNow < deadline);
        throw new SetupFault("NATIVE_INSTALL_PENDING",
            "רכיב השליטה עדיין לא סיים את ההתקנה",
            "סגרו חלון נוסף של השליטה הרגילה, המתינו מעט ולחצו על ניסיון נוסף. אם השגיאה חוזרת, העבירו את פרטי השגיאה לטכנאי.");
    }

    /// <summary>
    /// A process may be stopped only if it runs from the current engine path, from the legacy path
    /// with a branded file, or from a file named NorroBex.exe whose SHA-256 matches the approved
    /// value.
    /// </summary>
    public static bool MayStopProcess(string path) =>
        SamePath(path, SetupPaths.RustDeskExe) ||
        (IsLegacyInstallPath(path) && IsNorroBex(path)) ||
        // A temporary portable instance with the approved hash may be stopped.
        // Nothing else with this image name is touched.
        HasApprovedPortableHash(path);

    private static bool HasApprovedPortableHash(string path)
    {
        if (!File.Exists(path) ||
            !Path.GetFileName(path).Equals("NorroBex.exe", StringComparison.OrdinalIgnoreCase)) return false;
        // The cheaper checks in MayStopProcess run first, so the whole file is hashed only when
        // both path tests fail. ToHexString emits uppercase, which matches the constant.
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)) ==
            "3EC71407EA768CF4E1E659ADB9FD62BA9E1DC591E116879D9CE30A0F1B73BA10";
    }

    private static bool IsLegacyInstallPath(string path) => SamePath(path,
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            "NorroBex", "NorroBex.exe"));

    /// <summary>
    /// GetFullPath normalises relative segments such as ".\" before the case-insensitive
    /// comparison.
    /// </summary>
    private static bool SamePath(string a, string b) => Path.GetFullPath(a)
        .Equals(Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    public static void ThrowIfForeign(EngineInstallPlan plan)
    {
        // Only ForeignConflict throws; every other plan passes through unchanged.
        if (plan == EngineInstallPlan.ForeignConflict)
            throw new SetupFault("FOREIGN_ENGINE",
                "נמצא שירות או קובץ בשם NorroBex שלא ניתן לזהות כהתקנה שלנו",
                "לא הוסר דבר. העבירו לטכנאי את פרטי השגיאה כדי שיבדוק את השירות הקיים. תוכנות שליטה אחרות אינן דורשות הסרה אוטומטית.");
    }
}
