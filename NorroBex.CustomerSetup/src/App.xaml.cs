/*
 * Routes startup by command-line switch. With --resume-install it reinstalls silently from the
 * saved identity and consent, writing to a log file. With --uninstall it removes the components
 * and reports the outcome in a dialog. Otherwise it opens the setup window. Both switch paths set
 * explicit shutdown so the app stays alive across the awaits with no window open, and then call
 * Shutdown themselves.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Windows;
using NorroBex.CustomerUi;
using NorroBex.Shared;

namespace NorroBex.CustomerSetup;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        if (e.Args.Contains("--resume-install"))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var logPath = Path.Combine(LocalPaths.Root, "setup-resume.log");
            void log(string message) => File.AppendAllText(logPath, $"{DateTime.UtcNow:O} {message}{Environment.NewLine}");
            try
            {
                var identity = CustomerIdentity.Load(CustomerIdentity.DefaultPath);
                var consent = LocalConsentState.Load(LocalConsentState.DefaultPath);
                // If the saved identity and consent have different phones, the resume stops here,
                // and the catch below only records it in the log.
                if (identity.Phone != consent.Phone) throw new InvalidDataException("פרטי הלקוח וההסכמה אינם תואמים.");
                // Log writes append to a file under LocalPaths.Root, so the folder must exist
                // before the first log call.
                Directory.CreateDirectory(LocalPaths.Root);
                log("מתחיל חידוש התקנה קיימת");
                // Unattended mode is granted only when the consent mode is "unattended" and its
                // expiry is set and still in the future; otherwise the install is attended. No
                // replacement value and no progress callback are passed.
                await SetupEngine.Install(
                    new SetupRequest(identity.Phone, identity.UnprotectPin(), null,
                        consent.ConsentMode == "unattended" && consent.ConsentUntilUtc.HasValue && consent.ConsentUntilUtc.Value > DateTime.UtcNow,
                        consent.AllowRepairs, identity.Name),
                    log, CancellationToken.None, consent.ConsentUntilUtc, null);
                log("התקנה הושלמה");
            }
            catch (Exception ex)
            {
                // Loading can fail before the folder was created above, so it is created again
                // before the failure is written.
                Directory.CreateDirectory(LocalPaths.Root);
                File.AppendAllText(logPath, $"{DateTime.UtcNow:O} נכשל: {ex.GetType().Name}: {ex.Message}{Environment.NewLine}");
            }
            Shutdown();
            return;
        }
        if (e.Args.Contains("--uninstall"))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                await SetupEngine.Uninstall(CancellationToken.None);
                SupportDialog.Show(null, "ההסרה הושלמה", "רכיבי התמיכה הוסרו מהמחשב.", "הבנתי");
            }
            catch (Exception ex)
            {
                var error = SetupError.From(ex);
                SupportDialog.Show(null, "ההסרה לא הושלמה", error.Title + "\n\n" + error.Guidance, "הבנתי");
            }
            Shutdown();
            return;
        }
        base.OnStartup(e);
        new MainWindow().Show();
    }
}
