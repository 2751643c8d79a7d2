/*
 * Installs and removes a Windows remote-support setup made of a screen engine run as the
 * "NorroBex" service, an agent service, a user helper and a customer panel. Install validates the
 * request, checks the bundled payload, takes an exclusive setup lock and gets a device token from
 * the hub, either by reusing the stored one or by registering again. It then writes protected
 * config, identity and consent files, stops running components, installs or reuses the engine,
 * verifies it, and swaps in each component tree. It finishes with the agent service, autostart,
 * shortcut and uninstall entries. The install marker is written last, and Uninstall reads its
 * OwnsRustDesk flag to decide whether the engine is removed.
 */
using NorroBex.Shared;
using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Nodes;
using TimeoutException = System.TimeoutException;

namespace NorroBex.CustomerSetup;

public static class SetupEngine
{
    /// <summary>
    /// Relative request paths such as "api/device/register" resolve under "v3/" only because this
    /// base URI ends with a slash.
    /// </summary>
    public static readonly Uri Hub = new("https://remote-care.example/v3/");
    /// <summary>
    /// Uppercase hex SHA-256 that the bundled engine executable must match exactly.
    /// Convert.ToHexString also produces uppercase, so the plain equality checks below are
    /// case-consistent.
    /// </summary>
    private const string EngineHash = "69CF7DB3D71351AC86158601641ACB81979C69DA05411ADC0106D3400F332461";
    /// <summary>
    /// Accepted only for an already installed engine file in InstalledEngineMatches, never for the
    /// payload copy checked by PreflightPayload.
    /// </summary>
    private const string CompatibleInstalledEngineHash = "E036BAF93E84F8C29B27DF246705455A82B0CD6DD7B9AFD71DADB059C492AB29";
    /// <summary>
    /// Name of the agent service; the screen engine service is addressed by the literal "NorroBex"
    /// instead.
    /// </summary>
    private const string ServiceName = "NorroBexAgent";

    /// <summary>
    /// Used by DeleteOrSchedule with a null target and flag 0x4 (MOVEFILE_DELAY_UNTIL_REBOOT),
    /// which asks Windows to delete the path at the next restart.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileEx(string existingFile, string? newFile, uint flags);

    /// <summary>
    /// When the request is unattended, a non-null preserveConsentUntilUtc replaces the fresh
    /// 24-hour window, so an existing expiry survives a reinstall; in prompt mode it is ignored.
    /// </summary>
    public static async Task Install(SetupRequest request, Action<string> progress,
        CancellationToken cancellation, DateTime? preserveConsentUntilUtc = null,
        Action<SetupProgress>? detailedProgress = null)
    {
        // Sends every message to the plain callback and, when one was given, to the detailed
        // callback with its stage number and completion flag.
        void Report(int stage, string message, bool completed = false)
        {
            progress(message);
            detailedProgress?.Invoke(new SetupProgress(stage, message, completed));
        }

        // Validate returns null for a valid request, so a bad request is rejected before the
        // system is changed at all.
        string? problem = SetupRequest.Validate(request);
        if (problem is not null)
            throw new InvalidOperationException(problem);

        Report(1, "פותח ובודק את חבילת ההתקנה. ייתכן שהפעולה תימשך מספר דקות.");
        using var payload = SetupPayload.Extract();
        // The payload is checked before any system change, so a damaged or mismatched bundle fails
        // without touching an existing installation.
        PreflightPayload(payload.Root);
        Report(2, "מזהה רכיבי NorroBex קיימים ומכין התקנה או שדרוג.");
        // The data directories must exist first because the lock file lives in LocalPaths.Root.
        await PrepareDataDirectories(cancellation);
        using FileStream installLock = AcquireInstallLock();
        EngineInstallPlan enginePlan = ScreenEngineInstaller.Inspect();
        ScreenEngineInstaller.ThrowIfForeign(enginePlan);
        // The check for an unrelated viewer only matters when a new engine will be installed, so a
        // reused engine skips it.
        if (enginePlan != EngineInstallPlan.Reuse)
            ScreenEngineInstaller.EnsureNoUnrelatedViewer();
        Report(3, "מתחבר לשרת התמיכה ושומר את פרטי החיבור המוצפנים.");
        string agentToken;
        // The existing token is reused only with no replacement ticket, both config and identity
        // files present, and the stored phone equal to the normalized request phone. Otherwise a
        // fresh registration is made.
        if (string.IsNullOrWhiteSpace(request.ReplacementTicket) &&
            File.Exists(InstalledAgentConfig.DefaultPath) &&
            File.Exists(CustomerIdentity.DefaultPath) &&
            CustomerIdentity.Load(CustomerIdentity.DefaultPath).Phone == request.NormalizedPhone)
        {
            string existingToken = InstalledAgentConfig.Load(InstalledAgentConfig.DefaultPath).UnprotectToken();
            // ChangeExistingPin returns false only when the hub answers 401, so a rejected stored
            // token falls back to a new registration while other errors abort setup.
            agentToken = await ChangeExistingPin(existingToken, request.Pin, request.Name, cancellation)
                ? existingToken
                : await Register(request, cancellation);
        }
        else
        {
            agentToken = await Register(request, cancellation);
        }
        // Overwrites any previous config; the token is stored only in protected form, together
        // with the hub address and machine name.
        File.WriteAllText(InstalledAgentConfig.DefaultPath, JsonSerializer.Serialize(
            new InstalledAgentConfig(Hub.ToString(),
                InstalledAgentConfig.ProtectToken(agentToken), Environment.MachineName)));
        File.WriteAllText(CustomerIdentity.DefaultPath, JsonSerializer.Serialize(
            new CustomerIdentity(request.NormalizedPhone, CustomerIdentity.ProtectPin(request.Pin), request.Name.Trim())));
        // "/grant:r" replaces any explicit grant for the built-in Users group (S-1-5-32-545) with
        // read access, so ordinary users can read the identity file.
        await ProcessRunner.Run("icacls.exe", cancellation, CustomerIdentity.DefaultPath,
            "/grant:r", "*S-1-5-32-545:R");
        string consentMode = request.UnattendedFor24Hours ? "unattended" : "prompt";
        // Example: unattended with no preserved value at 10:00 UTC gives an expiry of 10:00 UTC
        // the next day; prompt mode always gives null.
        DateTime? consentUntilUtc = request.UnattendedFor24Hours
            ? (preserveConsentUntilUtc ?? DateTime.UtcNow.AddHours(24))
            : null;
        LocalConsentState.Save(LocalConsentState.DefaultPath, new LocalConsentState(
            request.NormalizedPhone, consentMode, consentUntilUtc, request.AllowRepairs, true));

        // File.Delete does nothing for a missing file, and ControlRoot was created by
        // PrepareDataDirectories, so this cannot fail on a first install.
        File.Delete(Path.Combine(LocalPaths.ControlRoot, "stop"));
        await StopExistingAgent(cancellation);
        await StopCustomerPanel(cancellation);
        // Only the message text depends on the plan here; any value other than Reuse or Replace
        // gets the fresh-install message.
        string engineMessage = enginePlan switch
        {
            EngineInstallPlan.Reuse => "נמצאה שליטה מרחוק תואמת. משתמש בהתקנה הקיימת ומתקן את הגדרת השירות.",
            EngineInstallPlan.Replace => "מגבה את השליטה הקודמת ומתקין את הגרסה הכלולה במתקין.",
            _ => "מתקין את רכיב השליטה מרחוק באופן אוטומטי. אין צורך בהתקנה נפרדת."
        };
        Report(4, engineMessage);
        bool shouldInstallEngine = enginePlan != EngineInstallPlan.Reuse;
        // Read from the old marker before it is overwritten, so ownership carries over. Example:
        // the first run installs the engine (true), a later run reuses it (shouldInstallEngine
        // false), and the new marker still records true.
        bool previouslyOwnedRemoteControl =
            File.Exists(SetupPaths.Marker) &&
            JsonSerializer.Deserialize<InstallMarker>(File.ReadAllText(SetupPaths.Marker))?.OwnsRustDesk == true;
        // Engine processes are stopped before the engine binary is replaced or reconfigured.
        await ScreenEngineInstaller.StopOwnedProcesses(cancellation);
        if (shouldInstallEngine)
        {
            if (enginePlan == EngineInstallPlan.Replace)
            {
                // The timestamp plus a GUID keeps backup folders unique even when two runs start
                // in the same second; only the engine executable is backed up.
                string engineBackup = Path.Combine(LocalPaths.Root, "EngineBackups",
                    DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(engineBackup);
                File.Copy(SetupPaths.RustDeskExe, Path.Combine(engineBackup, "NorroBex.exe"));
            }
            // Recorded before the installer is launched and handed to WaitForNativeInstaller.
            DateTime engineInstallStartedUtc = DateTime.UtcNow;
            await ProcessRunner.Run(Path.Combine(payload.Root, "NorroBex.exe"), cancellation, "--silent-install");
            await ScreenEngineInstaller.WaitForNativeInstaller(engineInstallStartedUtc, cancellation);
            // The engine copies files asynchronously after launching. Wait for the expected files
            // before copying the rest of the agent so a half-written executable is never installed.
            for (int attempt = 0; attempt < 120 && !InstalledEngineMatches(SetupPaths.RustDeskExe); attempt++)
                await Task.Delay(500, cancellation);
            // The polling loop can also end by using up its 120 attempts of 500 ms, about one
            // minute, so the file is checked once more. Either accepted hash counts as a finished
            // install.
            if (!InstalledEngineMatches(SetupPaths.RustDeskExe))
            {
                throw new SetupFault("ENGINE_INSTALL",
                    "רכיב השליטה מרחוק לא הותקן במלואו",
                    "ייתכן שקובץ נחסם או נשאר נעול. בדקו את היסטוריית ההגנה ומסרו לטכנאי את פרטי השגיאה. פרטי הלקוח נשמרו לניסיון נוסף.");
            }
        }
        // Runs for every plan, so a reused engine also gets its service binary path, start mode
        // and account rewritten.
        await EnsureScreenService(cancellation);
        Report(5, "בודק שהשליטה מרחוק פועלת ושומר את הגדרות החיבור.");
        await VerifyScreenEngine(cancellation);

        Report(6, "מתקין את עוזר התיקונים ואת חלון התמיכה של הלקוח.");
        // Agent must be copied before UserHelper. CopyTree replaces the whole AgentRoot, so
        // copying the helper first would move it into the backup.
        CopyTree(Path.Combine(payload.Root, "Agent"), SetupPaths.AgentRoot);
        // The user helper runs from the agent directory.
        CopyTree(Path.Combine(payload.Root, "UserHelper"), Path.Combine(SetupPaths.AgentRoot, "UserHelper"));
        CopyTree(Path.Combine(payload.Root, "CustomerPanel"), SetupPaths.PanelRoot);
        CopySetupForUninstall();
        // A last check that both executables the services and autostart point to are present after
        // the swaps.
        if (!File.Exists(SetupPaths.AgentExe) || !File.Exists(SetupPaths.PanelExe))
            throw new InvalidOperationException("קבצי התוכנה חסרים לאחר ההעתקה.");

        Report(7, "מפעיל את שירות התמיכה ובודק את הרשאות ההפעלה.");
        await InstallAgentService(cancellation);

        Report(8, "יוצר קיצור דרך ובודק שכל רכיבי ההתקנה קיימים.");
        ConfigurePanelStartup();
        RegisterUninstall();
        // Written last, so an install that fails partway leaves the previous marker, or none, in
        // place.
        File.WriteAllText(SetupPaths.Marker, JsonSerializer.Serialize(new InstallMarker(
            OwnsRustDesk: shouldInstallEngine || previouslyOwnedRemoteControl,
            InstalledAtUtc: DateTime.UtcNow.ToString("O"))));
        // Stage 8 is reported twice; only this second report is flagged as completed.
        Report(8, "השליטה מרחוק ועוזר התיקונים הותקנו. אפשר לפתוח את חלון התמיכה.", true);
    }

    private static FileStream AcquireInstallLock()
    {
        const int ERROR_SHARING_VIOLATION = 32;
        const int ERROR_LOCK_VIOLATION = 33;
        try
        {
            // FileShare.None makes the handle exclusive, and the lock is released when the
            // returned stream is disposed.
            return new FileStream(Path.Combine(LocalPaths.Root, "setup.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException error) when ((error.HResult & 0xFFFF) is ERROR_SHARING_VIOLATION or ERROR_LOCK_VIOLATION)
        {
            throw new SetupFault("SETUP_BUSY",
                "מתקין נוסף של NorroBex כבר פועל",
                "חזרו לחלון ההתקנה שכבר פתוח והמתינו לסיומו. אין צורך להפעיל מתקין נוסף.",
                error);
        }
    }

    private static void PreflightPayload(string payloadRoot)
    {
        // Only the exact EngineHash passes here; the compatible installed hash is never accepted
        // for the bundled file.
        if (!EngineMatches(Path.Combine(payloadRoot, "NorroBex.exe")))
            throw new InvalidOperationException("קובץ מנוע השליטה חסר או לא תואם לחותמת המאושרת.");
        foreach (string path in new[]
        {
            Path.Combine(payloadRoot, "Agent", "NorroBex.Agent.exe"),
            Path.Combine(payloadRoot, "Agent", "NorroBex.AgentUpdater.exe"),
            Path.Combine(payloadRoot, "UserHelper", "NorroBex.UserHelper.exe"),
            Path.Combine(payloadRoot, "CustomerPanel", "NorroBex.CustomerPanel.exe")
        })
        {
            // Throws on the first missing component, naming only its file name.
            if (!File.Exists(path)) throw new FileNotFoundException("חסר רכיב התקנה: " + Path.GetFileName(path));
        }
    }

    /// <summary>
    /// A missing file gives false rather than an exception; otherwise the file is streamed through
    /// SHA-256 and compared as uppercase hex.
    /// </summary>
    public static bool EngineMatches(string path)
    {
        if (!File.Exists(path)) return false;
        using var input = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(input)) == EngineHash;
    }

    /// <summary>
    /// Same check as EngineMatches but also accepts CompatibleInstalledEngineHash, for the engine
    /// file already on disk.
    /// </summary>
    public static bool InstalledEngineMatches(string path)
    {
        if (!File.Exists(path)) return false;
        using var input = File.OpenRead(path);
        string hash = Convert.ToHexString(SHA256.HashData(input));
        return hash == EngineHash || hash == CompatibleInstalledEngineHash;
    }

    private static async Task VerifyScreenEngine(CancellationToken cancellation)
    {
        try
        {
            await ProcessRunner.Run("sc.exe", cancellation, "start", "NorroBex");
        }
        catch (SetupProcessException exception) when (exception.ExitCode == 1056)
        {
            // Service is already running.
        }

        // Waits for the engine service to reach Running whether it was just started or was already
        // running.
        await ScreenEngineInstaller.WaitForService("NorroBex", ServiceControllerStatus.Running, cancellation);

        // The service can report itself as running before it accepts commands,
        // so retry setting the password until the engine confirms it.
        await Task.Delay(1500, cancellation);
        string rustDeskExe = SetupPaths.RustDeskExe;
        // 16 random bytes give a 32-character hex password; it stays in this local variable and is
        // not stored or returned.
        string temporaryPassword = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        string response = "";
        // Up to 12 attempts 500 ms apart. Success means the engine's output contains "Done" in any
        // letter case.
        for (int attempt = 0; attempt < 12; attempt++)
        {
            response = await ProcessRunner.Run(rustDeskExe, cancellation, "--password", temporaryPassword);
            if (response.Contains("Done", StringComparison.OrdinalIgnoreCase)) break;
            await Task.Delay(500, cancellation);
        }
        // After the loop, response holds the output of the last attempt, so this check covers the
        // case where every attempt failed.
        if (!response.Contains("Done", StringComparison.OrdinalIgnoreCase))
        {
            throw new SetupFault("SCREEN_NOT_READY",
                "רכיב השליטה הותקן אך עדיין אינו מוכן לחיבור",
                "סגרו חלון נוסף של השליטה הרגילה ולחצו על ניסיון נוסף. אם הבעיה חוזרת, העבירו לטכנאי את פרטי השגיאה.");
        }

        await ProcessRunner.Run(rustDeskExe, cancellation, "--option", "approve-mode", "password");
        await ProcessRunner.Run(rustDeskExe, cancellation, "--option", "verification-method", "use-permanent-password");
        // Reads the option back so a setting the engine accepted but did not keep is caught; Trim
        // drops the trailing newline of the output.
        string mode = (await ProcessRunner.Run(rustDeskExe, cancellation, "--option", "approve-mode")).Trim();
        if (mode != "password") throw new InvalidOperationException("מנוע השליטה לא שמר את הגדרות האישור.");
    }

    private static async Task EnsureScreenService(CancellationToken cancellation)
    {
        // The service key decides between "create" for a new service and "config" for an existing
        // one.
        using var service = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\NorroBex");
        string operation = service is null ? "create" : "config";
        // sc.exe expects each "name=" token followed by its value as a separate argument; the
        // quotes keep a path containing spaces intact, followed by "--service".
        await ProcessRunner.Run("sc.exe", cancellation, operation, "NorroBex",
            "binPath=", "\"" + SetupPaths.RustDeskExe + "\" --service", "start=", "auto", "obj=", "LocalSystem");
    }

    private static async Task PrepareDataDirectories(CancellationToken cancellation)
    {
        Directory.CreateDirectory(LocalPaths.Root);
        // "/inheritance:r" drops inherited entries. SYSTEM and Administrators get full control
        // that flows to children, while Users get read and execute on the root folder only,
        // because that grant has no (OI)(CI).
        await ProcessRunner.Run("icacls.exe", cancellation, LocalPaths.Root,
            "/inheritance:r", "/grant:r",
            "*S-1-5-18:(OI)(CI)F", "*S-1-5-32-544:(OI)(CI)F", "*S-1-5-32-545:RX");
        Directory.CreateDirectory(LocalPaths.ControlRoot);
        // ControlRoot differs from the root by giving Users Modify, inherited by its files and
        // subfolders.
        await ProcessRunner.Run("icacls.exe", cancellation, LocalPaths.ControlRoot,
            "/inheritance:r", "/grant:r",
            "*S-1-5-18:(OI)(CI)F", "*S-1-5-32-544:(OI)(CI)F", "*S-1-5-32-545:(OI)(CI)M");
    }

    /// <summary>
    /// Posts the registration with a 20-second client timeout and maps 409 to PHONE_REGISTERED and
    /// 400 to PIN_REJECTED. Any other failure status throws from EnsureSuccessStatusCode, and a
    /// body without a "token" field throws InvalidDataException.
    /// </summary>
    private static async Task<string> Register(SetupRequest request, CancellationToken cancellation)
    {
        using var http = NetFreeTrust.CreateHttpClient(Hub, TimeSpan.FromSeconds(20));
        var payload = new
        {
            phone = request.NormalizedPhone,
            pin = request.Pin,
            deviceName = Environment.MachineName,
            osVersion = Environment.OSVersion.ToString(),
            agentVersion = typeof(SetupEngine).Assembly.GetName().Version?.ToString(3) ?? "unknown",
            replacementTicket = request.ReplacementTicket,
            customerName = request.Name.Trim()
        };
        using var response = await http.PostAsJsonAsync("api/device/register", payload, cancellation);
        // Runs before the status checks, so its own check takes precedence over the 409 and 400
        // mapping.
        SetupNetworkErrors.ThrowIfNetFreeBlocked(response, new Uri(Hub, "api/device/register"));
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            throw new SetupFault("PHONE_REGISTERED",
                "הטלפון כבר משויך למחשב אחר",
                "בקשו מהטכנאי אישור החלפת מחשב והזינו אותו בשדה האפשרויות הנוספות, ואז לחצו על ניסיון נוסף.");
        }
        if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
        {
            throw new SetupFault("PIN_REJECTED",
                "הטלפון או הקוד לא התקבלו בשרת",
                "בדקו את מספר הטלפון ובחרו קוד אישי אחר בן 6 ספרות, ואז נסו שוב.");
        }
        response.EnsureSuccessStatusCode();
        string body = await response.Content.ReadAsStringAsync(cancellation);
        JsonNode? json = JsonNode.Parse(body);
        return json?["token"]?.ToString() ??
               throw new InvalidDataException("שרת התמיכה לא החזיר אסימון מכשיר.");
    }

    /// <summary>
    /// Returns true when the hub accepted the new PIN and name for the existing token, and false
    /// only on 401. Any other failure throws EXISTING_REGISTRATION, so a stale token leads to
    /// re-registration but other server errors stop setup.
    /// </summary>
    private static async Task<bool> ChangeExistingPin(string token, string pin, string name, CancellationToken cancellation)
    {
        using var http = NetFreeTrust.CreateHttpClient(Hub, TimeSpan.FromSeconds(20));
        using var message = new HttpRequestMessage(HttpMethod.Post, "api/device/pin")
        {
            Content = JsonContent.Create(new { pin, customerName = name.Trim() })
        };
        // TryAddWithoutValidation lets the custom "Device" scheme through without the header
        // format checks.
        message.Headers.TryAddWithoutValidation("Authorization", "Device " + token);
        using HttpResponseMessage response = await http.SendAsync(message, cancellation);
        SetupNetworkErrors.ThrowIfNetFreeBlocked(response, new Uri(Hub, "api/device/pin"));
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized) return false;
        if (!response.IsSuccessStatusCode)
        {
            throw new SetupFault("EXISTING_REGISTRATION",
                "לא ניתן לעדכן את הרישום הקיים של המחשב",
                "בקשו מהטכנאי אישור החלפת מחשב, הזינו אותו באפשרויות הנוספות ונסו שוב. פרטי ההתקנה הקודמת נשמרו.");
        }
        return true;
    }

    /// <summary>
    /// Owns the Process objects from one GetProcessesByName call, so each polling pass disposes
    /// every handle after reading the count.
    /// </summary>
    private sealed class ProcessSnapshot : IDisposable
    {
        private readonly Process[] _processes;
        public ProcessSnapshot(Process[] processes) => _processes = processes;
        public int Count => _processes.Length;
        /// <summary>
        /// Disposes every Process in the snapshot, releasing its handle.
        /// </summary>
        public void Dispose()
        {
            foreach (Process process in _processes) process.Dispose();
        }
    }

    private static async Task StopExistingAgent(CancellationToken cancellation)
    {
        using var service = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\NorroBexAgent");
        // With no agent service registered there is nothing to stop.
        if (service is null) return;

        // The agent is a background helper with no interactive UI, so it is stopped
        // through the service and then awaited instead of being killed.
        try { await ProcessRunner.Run("sc.exe", cancellation, "stop", ServiceName); }
        catch (SetupProcessException exception) when (exception.ExitCode is 1060 or 1062) { }
        // Polls up to 60 times at 250 ms, about 15 seconds, until no NorroBex.Agent process
        // remains, and checks cancellation on each pass.
        for (int attempt = 0; attempt < 60; attempt++)
        {
            cancellation.ThrowIfCancellationRequested();
            using var processes = new ProcessSnapshot(Process.GetProcessesByName("NorroBex.Agent"));
            if (processes.Count == 0) return;
            await Task.Delay(250, cancellation);
        }
        // Reached only when agent processes are still running after every attempt, so the files
        // are never replaced while in use.
        throw new TimeoutException("שירות התמיכה לא נעצר בזמן, ולכן לא ניתן להחליף את קובצי התוכנה.");
    }

    private static async Task StopCustomerPanel(CancellationToken cancellation)
    {
        // CloseMainWindow returns false when the panel has no main window or the close request
        // could not be sent; only then is the process killed.
        foreach (Process process in Process.GetProcessesByName("NorroBex.CustomerPanel"))
        {
            using (process)
                if (!process.CloseMainWindow()) process.Kill();
        }
        // A close request being sent does not mean the process exited, so the same 15-second poll
        // as for the agent waits for it to disappear.
        for (int attempt = 0; attempt < 60; attempt++)
        {
            cancellation.ThrowIfCancellationRequested();
            using var processes = new ProcessSnapshot(Process.GetProcessesByName("NorroBex.CustomerPanel"));
            if (processes.Count == 0) return;
            await Task.Delay(250, cancellation);
        }
        throw new TimeoutException("פאנל הלקוח לא נסגר בזמן, ולכן לא ניתן להחליף את קובצי התוכנה.");
    }

    private static async Task InstallAgentService(CancellationToken cancellation)
    {
        using var service = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\NorroBexAgent");
        // Only creation sets the display name; an existing service keeps its name and gets its
        // path, start mode and account rewritten.
        if (service is null)
            await ProcessRunner.Run("sc.exe", cancellation, "create", ServiceName, "binPath=", "\"" + SetupPaths.AgentExe + "\"", "start=", "auto", "obj=", "LocalSystem", "DisplayName=", "NorroBex Agent");
        else
            await ProcessRunner.Run("sc.exe", cancellation, "config", ServiceName, "binPath=", "\"" + SetupPaths.AgentExe + "\"", "start=", "auto", "obj=", "LocalSystem");
        await ProcessRunner.Run("sc.exe", cancellation, "start", ServiceName);
        // Waits for Running, then reads ObjectName back from the registry and accepts
        // "LocalSystem" in any letter case.
        await ScreenEngineInstaller.WaitForService(ServiceName, ServiceControllerStatus.Running, cancellation);
        using var installed = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\NorroBexAgent");
        if (!string.Equals(installed?.GetValue("ObjectName") as string, "LocalSystem", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("שירות התיקון לא הוגדר להרצה בהרשאות מערכת.");
    }

    /// <summary>
    /// Copies source into a fresh staging folder, moves any existing destination into
    /// ComponentBackups and then moves staging into place. The previous tree stays in its backup
    /// folder after success. A missing source throws from EnumerateFiles, and the finally block
    /// then removes the empty staging folder.
    /// </summary>
    private static void CopyTree(string source, string destination)
    {
        // Keep the staging directory beside the target so the final replacement is a same-volume,
        // same-parent directory move.
        string staging = Path.GetFullPath(destination + ".staging-" + Guid.NewGuid().ToString("N"));
        // Example: destination C:\X\Agent gives staging C:\X\Agent.staging-<32 hex> and backup
        // <Root>\ComponentBackups\<guid>\Agent.
        string backup = Path.Combine(LocalPaths.Root, "ComponentBackups",
            Guid.NewGuid().ToString("N"), Path.GetFileName(destination));
        Directory.CreateDirectory(staging);
        bool movedExisting = false;
        try
        {
            foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                string relative = Path.GetRelativePath(source, file);
                string target = Path.Combine(staging, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Staging is new and empty, so copying without overwrite cannot hit an existing
                // file.
                File.Copy(file, target);
            }

            if (Directory.Exists(destination))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                Directory.Move(destination, backup);
                movedExisting = true;
            }

            try
            {
                Directory.Move(staging, destination);
            }
            catch
            {
                // If publishing fails, put the previously working tree back before surfacing the error.
                if (movedExisting && !Directory.Exists(destination))
                    Directory.Move(backup, destination);
                throw;
            }
        }
        finally
        {
            // After a successful move staging no longer exists, so this only cleans up after
            // failures. The prefix test confirms the path is the one built from destination, and
            // cleanup errors are swallowed so the original exception surfaces.
            if (staging.StartsWith(Path.GetFullPath(destination) + ".staging-", StringComparison.OrdinalIgnoreCase) &&
                Directory.Exists(staging))
            {
                try { Directory.Delete(staging, recursive: true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>
    /// Keeps a copy of the running setup program under Setup-v3, the path RegisterUninstall writes
    /// as the uninstall command.
    /// </summary>
    private static void CopySetupForUninstall()
    {
        string setupRoot = Path.Combine(SetupPaths.InstallRoot, "Setup-v3");
        Directory.CreateDirectory(setupRoot);
        string? current = Environment.ProcessPath;
        // Copy only the setup executable itself, never the folder it was started from.
        if (Assembly.GetEntryAssembly()?.GetName().Name != "NorroBex.CustomerSetup")
            throw new InvalidOperationException("יש להריץ את מתקין הלקוח המלא להתקנה או לעדכון.");
        if (current is null) throw new InvalidOperationException("קובץ המתקין אינו זמין.");
        string destination = Path.Combine(setupRoot, "NorroBex.CustomerSetup.exe");
        // Skips the copy when setup already runs from the installed copy, since a file cannot be
        // copied onto itself.
        if (!Path.GetFullPath(current).Equals(Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
            File.Copy(current, destination, overwrite: true);
    }

    private static void ConfigurePanelStartup()
    {
        using RegistryKey run = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true)
                               ?? throw new InvalidOperationException("לא ניתן להגדיר הפעלה אוטומטית.");
        // A value under the machine-wide Run key starts the panel at each user's logon; the quotes
        // keep a path with spaces intact.
        run.SetValue("NorroBexCustomerPanel", "\"" + SetupPaths.PanelExe + "\"");

        string manualShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "מרכז העזרה - תמיכה.lnk");
        // The WScript.Shell COM object is late-bound through dynamic to create and read .lnk
        // files.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")
                                                 ?? throw new InvalidOperationException("לא ניתן ליצור קיצור דרך."))!;
        dynamic shortcut = shell.CreateShortcut(manualShortcut);
        shortcut.TargetPath = SetupPaths.PanelExe;
        shortcut.WorkingDirectory = SetupPaths.PanelRoot;
        shortcut.Description = "מרכז העזרה - תמיכה מרחוק";
        shortcut.Save();

        // Remove the native installer's tray shortcut from the shared startup folder.
        string startupShortcut = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
            "NorroBex Tray.lnk");
        if (File.Exists(startupShortcut))
        {
            dynamic trayShortcut = shell.CreateShortcut(startupShortcut);
            // The shortcut is deleted only when it targets the engine executable, so a same-named
            // shortcut for another program is left alone.
            if (string.Equals((string)trayShortcut.TargetPath, SetupPaths.RustDeskExe, StringComparison.OrdinalIgnoreCase))
                File.Delete(startupShortcut);
        }
    }

    private static void RegisterUninstall()
    {
        using RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\NorroBexV3");
        key.SetValue("DisplayName", "מרכז העזרה - תמיכה מרחוק");
        key.SetValue("Publisher", "מרכז העזרה");
        key.SetValue("DisplayVersion", typeof(SetupEngine).Assembly.GetName().Version?.ToString(3) ?? "unknown");
        key.SetValue("InstallLocation", SetupPaths.InstallRoot);
        // Points at the copy made by CopySetupForUninstall and passes "--uninstall".
        key.SetValue("UninstallString", "\"" + Path.Combine(SetupPaths.InstallRoot, "Setup-v3", "NorroBex.CustomerSetup.exe") + "\" --uninstall");
    }

    public static async Task Uninstall(CancellationToken cancellation)
    {
        // The marker is required because it records whether the engine belongs to this setup.
        if (!File.Exists(SetupPaths.Marker))
            throw new InvalidOperationException("לא נמצאה התקנת NorroBex v3 להסרה.");
        InstallMarker marker = JsonSerializer.Deserialize<InstallMarker>(File.ReadAllText(SetupPaths.Marker))
                               ?? throw new InvalidDataException("נתוני ההתקנה אינם תקינים.");

        // Best effort only: the computer may already be offline.
        if (File.Exists(InstalledAgentConfig.DefaultPath))
        {
            // Unregistering uses a 5-second timeout; only network, timeout and I/O errors are
            // ignored, and any other exception propagates.
            try
            {
                string token = InstalledAgentConfig.Load(InstalledAgentConfig.DefaultPath).UnprotectToken();
                using var http = NetFreeTrust.CreateHttpClient(Hub, TimeSpan.FromSeconds(5));
                using var unregister = new HttpRequestMessage(HttpMethod.Post, "api/device/unregister");
                unregister.Headers.TryAddWithoutValidation("Authorization", "Device " + token);
                using HttpResponseMessage ignored = await http.SendAsync(unregister, cancellation);
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException) { }
        }

        using (RegistryKey? service = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\NorroBexAgent"))
        {
            if (service is not null)
            {
                // Exit codes 1060 (no such service) and 1062 (not started) are ignored so removal
                // still reaches the delete step.
                try { await ProcessRunner.Run("sc.exe", cancellation, "stop", ServiceName); }
                catch (SetupProcessException exception) when (exception.ExitCode is 1060 or 1062) { }
                await ProcessRunner.Run("sc.exe", cancellation, "delete", ServiceName);
            }
        }
        using (RegistryKey? run = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true))
            run?.DeleteValue("NorroBexCustomerPanel", throwOnMissingValue: false);
        // The false argument suppresses the exception when the uninstall key is already gone.
        Registry.LocalMachine.DeleteSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\NorroBexV3", false);
        File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), "מרכז העזרה - תמיכה.lnk"));

        // Preserve any pre-existing RustDesk. Remove only the engine that this setup installed.
        if (marker.OwnsRustDesk && File.Exists(SetupPaths.RustDeskExe))
            await ProcessRunner.Run(SetupPaths.RustDeskExe, cancellation, "--uninstall");
        // Folders are removed only after the services are stopped and the engine uninstalled;
        // anything still locked is left for deletion at reboot.
        DeleteOrSchedule(SetupPaths.AgentRoot);
        DeleteOrSchedule(SetupPaths.PanelRoot);
        DeleteOrSchedule(LocalPaths.Root);
        DeleteOrSchedule(Path.Combine(SetupPaths.InstallRoot, "Setup-v3"));
    }

    /// <summary>
    /// Tries an immediate recursive delete; when a file is in use it schedules the remaining
    /// entries for deletion at the next restart.
    /// </summary>
    private static void DeleteOrSchedule(string path)
    {
        if (!Directory.Exists(path)) return;
        try { Directory.Delete(path, recursive: true); }
        // A running executable, such as the panel or this uninstaller, refuses deletion with
        // access denied rather than a sharing violation.
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Files are scheduled first, then folders, because a folder can only be removed at
            // reboot once it is empty.
            foreach (string file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                MoveFileEx(file, null, 0x00000004);
            // Longer paths come first so children precede parents. Example: a\b\c is scheduled
            // before a\b, and the root comes last.
            foreach (string directory in Directory.EnumerateDirectories(path, "*", SearchOption.AllDirectories).OrderByDescending(item => item.Length))
                MoveFileEx(directory, null, 0x00000004);
            MoveFileEx(path, null, 0x00000004);
        }
    }
}
