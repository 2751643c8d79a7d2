/*
 * Drives the interactive install. The window gathers phone, PIN, name and consent choices,
 * prefilled from a previous installation when its files load, and validates them. It then runs
 * SetupEngine.Install on a worker thread while progress reports update the step list, bar and log
 * on the UI thread. _installing blocks a second run and closing the window, _stage keeps the last
 * reported stage for failure handling, and _completed turns the install button into a launcher for
 * the support panel.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using NorroBex.Shared;
using Microsoft.Win32;

namespace NorroBex.CustomerSetup;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds one row per title in SetupProgress.Stages; progress stage N, which is 1-based, maps to
    /// index N - 1.
    /// </summary>
    private readonly SetupStep[] _steps = SetupProgress.Stages.Select(title => new SetupStep(title)).ToArray();
    private readonly Stopwatch _elapsed = new();
    private readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private string _errorDetails = "";
    /// <summary>
    /// Holds a future consent expiry from an earlier install and is passed to Install so an upgrade
    /// keeps it; it is null when the expiry is absent or already past.
    /// </summary>
    private DateTime? _existingConsentUntilUtc;
    private bool _installing, _completed;
    private int _stage;
    private SetupLog? _log;

    public MainWindow()
    {
        InitializeComponent();
        // Caps the window at the screen work area but never below 400 by 420. It then lowers the
        // XAML minimums if they exceed those caps, so a minimum never exceeds a maximum on small
        // screens.
        MaxHeight = Math.Max(400, SystemParameters.WorkArea.Height);
        MaxWidth = Math.Max(420, SystemParameters.WorkArea.Width);
        MinHeight = Math.Min(MinHeight, MaxHeight);
        MinWidth = Math.Min(MinWidth, MaxWidth);
        StepsList.ItemsSource = _steps;
        // Shows minutes and seconds, so 75 elapsed seconds reads 01:15.
        _timer.Tick += (_, _) => ElapsedText.Text = $"זמן שחלף: {_elapsed.Elapsed:mm\\:ss} · המתינו לסיום השלב הנוכחי";
        if (File.Exists(CustomerIdentity.DefaultPath))
        {
            try
            {
                var identity = CustomerIdentity.Load(CustomerIdentity.DefaultPath);
                var consent = LocalConsentState.Load(LocalConsentState.DefaultPath);
                PhoneBox.Text = identity.Phone;
                NameBox.Text = identity.Name;
                PinBox.Password = identity.UnprotectPin();
                SupportConsent.IsChecked = true;
                // A null expiry compares as false here, so only a consent that is still valid now
                // is carried over.
                _existingConsentUntilUtc = consent.ConsentUntilUtc > DateTime.UtcNow ? consent.ConsentUntilUtc : null;
                ProgressText.Text = "נמצאה התקנה קודמת. פרטי החיבור נטענו ויישמרו במהלך השדרוג.";
                InstallButton.Content = "עדכן או תקן את ההתקנה הקיימת";
            }
            catch (Exception ex) when (ex is IOException or JsonException or FormatException or CryptographicException)
            {
                ProgressText.Text = "נמצאה התקנה חלקית. הזינו את פרטי החיבור כדי להשלים אותה.";
            }
        }
    }

    private async void InstallClicked(object sender, RoutedEventArgs e)
    {
        // After a successful install the same button opens the panel; if the launch fails, the
        // user is pointed to the desktop shortcut instead.
        if (_completed)
        {
            try { PanelLauncher.Open(); }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            { ProgressText.Text = "אפשר לפתוח את חלון התמיכה גם מקיצור הדרך בשולחן העבודה: נובה טק - תמיכה."; }
            return;
        }
        if (_installing) return;
        var request = new SetupRequest(PhoneBox.Text, PinBox.Password, ReplacementBox.Text.Trim(),
            UnattendedBox.IsChecked == true, RepairsConsent.IsChecked == true, NameBox.Text.Trim());
        // The checks run in order: name, support consent, then SetupRequest.Validate. Only the
        // first problem found is shown and focused.
        var validationError = string.IsNullOrWhiteSpace(request.Name)
            ? "יש למלא את השם שלך כדי שהטכנאי יוכל לזהות אותך."
            : SupportConsent.IsChecked != true
                ? "יש לאשר את התקנת התמיכה כדי להמשיך."
                : SetupRequest.Validate(request);
        if (validationError != null)
        {
            ErrorTitle.Text = "יש להשלים את הפרטים";
            ErrorGuidance.Text = validationError;
            ProgressText.Text = validationError;
            ErrorCard.Visibility = Visibility.Visible;
            _errorDetails = validationError;
            if (string.IsNullOrWhiteSpace(request.Name)) NameBox.Focus();
            else if (SupportConsent.IsChecked != true) SupportConsent.Focus();
            else if (validationError.Contains("טלפון")) PhoneBox.Focus(); else PinBox.Focus();
            return;
        }
        _installing = true;
        _stage = 0;
        FormFields.IsEnabled = false;
        FormCard.Visibility = Visibility.Collapsed;
        ErrorCard.Visibility = Visibility.Collapsed;
        ProgressCard.Visibility = Visibility.Visible;
        InstallButton.IsEnabled = CloseButton.IsEnabled = false;
        foreach (var step in _steps) step.State = "ממתין";
        InstallProgress.Value = 0;
        LogBox.Clear();
        _elapsed.Restart();
        _timer.Start();
        // Created on the UI thread, so Progress posts each report back to that thread and
        // UpdateProgress can touch controls while Install runs on a pool thread.
        IProgress<SetupProgress> progress = new Progress<SetupProgress>(UpdateProgress);
        try
        {
            // Assigned before the run so the catch can record the failure in the same log.
            _log = new SetupLog();
            // The text log callback is discarded; each progress item is written to the setup log
            // and then reported to the UI.
            await Task.Run(() => SetupEngine.Install(request, _ => { }, System.Threading.CancellationToken.None, _existingConsentUntilUtc, item => { _log.Write(item); progress.Report(item); }));
            _completed = true;
            foreach (var step in _steps) step.State = "הושלם";
            InstallProgress.Value = _steps.Length;
            StageText.Text = "כל רכיבי ההתקנה הושלמו";
            ProgressText.Text = "ההתקנה הושלמה. פתחו את חלון התמיכה ומסרו לטכנאי את הטלפון והקוד שמופיעים בו.";
            InstallButton.Content = "פתח את חלון התמיכה";
        }
        catch (Exception ex)
        {
            var error = SetupError.From(ex);
            _log?.Failure(_stage, error);
            // _stage is the last stage reported, so stage 3 marks index 2 as failed; a value of 0
            // means no report arrived, and no step is marked.
            if (_stage > 0) _steps[_stage - 1].State = "נכשל";
            ErrorTitle.Text = error.Title;
            ErrorGuidance.Text = error.Guidance;
            ErrorCard.Visibility = Visibility.Visible;
            FormCard.Visibility = Visibility.Visible;
            // These codes trigger revealing and expanding the replacement options for the retry.
            if (error.Code is "PHONE_REGISTERED" or "EXISTING_REGISTRATION")
            {
                ReplacementOptions.Visibility = Visibility.Visible;
                ReplacementOptions.IsExpanded = true;
            }
            ProgressText.Text = _stage > 0 ? $"ההתקנה נעצרה בשלב {_stage} מתוך {_steps.Length}. אפשר לתקן את הבעיה ולנסות שוב." : "ההתקנה לא התחילה.";
            // Builds a report for pasting to a technician: version, time, stage, code, texts and
            // the log path, or a placeholder when no log was created.
            _errorDetails = $"NorroBex {typeof(MainWindow).Assembly.GetName().Version}\nזמן UTC: {DateTime.UtcNow:O}\nשלב: {_stage}/{_steps.Length}\nקוד שגיאה: {error.Code}\n{error.Title}\n{error.Guidance}\nיומן התקנה: {_log?.Path ?? "לא נוצר"}";
            LogBox.AppendText($"\n{DateTime.Now:HH:mm:ss} · נעצר: {error.Title} ({error.Code})");
            InstallButton.Content = "ניסיון נוסף להתקנה";
        }
        finally
        {
            _timer.Stop();
            _elapsed.Stop();
            ElapsedText.Text = $"זמן שחלף: {_elapsed.Elapsed:mm\\:ss}";
            _installing = false;
            FormFields.IsEnabled = true;
            InstallButton.IsEnabled = CloseButton.IsEnabled = true;
        }
    }

    private void UpdateProgress(SetupProgress progress)
    {
        // Stage must lie between 1 and the step count, because the stage title is read at index
        // Stage - 1.
        _stage = progress.Stage;
        // With 5 steps and Stage 3, indices 0 and 1 are done, 2 is running, 3 and 4 wait, and the
        // bar shows 2. Completed marks every step done and fills the bar.
        for (var i = 0; i < _steps.Length; i++)
            _steps[i].State = progress.Completed || i < progress.Stage - 1 ? "הושלם"
                : i == progress.Stage - 1 ? "מתבצע כעת" : "ממתין";
        InstallProgress.Value = progress.Completed ? _steps.Length : Math.Max(0, progress.Stage - 1);
        StageText.Text = $"שלב {progress.Stage} מתוך {_steps.Length}: {_steps[progress.Stage - 1].Title}";
        ProgressText.Text = progress.Message;
        LogBox.AppendText($"{DateTime.Now:HH:mm:ss} · {progress.Message}\n");
        LogBox.ScrollToEnd();
    }

    private void CopyErrorClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            // The clipboard may be held by another process; that surfaces as a COMException, and
            // the user is asked to retry.
            Clipboard.SetText(_errorDetails);
            ProgressText.Text = "פרטי השגיאה הועתקו. אפשר להדביק ולשלוח אותם לטכנאי.";
        }
        catch (COMException)
        {
            ProgressText.Text = "לא ניתן להעתיק כרגע. נסו שוב בעוד רגע.";
        }
    }

    private void CloseClicked(object sender, RoutedEventArgs e) => Close();

    private void WindowClosing(object? sender, CancelEventArgs e)
    {
        // While an install runs, closing is cancelled; at any other time the window closes
        // normally.
        if (!_installing) return;
        e.Cancel = true;
        ProgressText.Text = "ההתקנה עדיין פועלת. המתינו לסיומה כדי לא להשאיר רכיב מותקן חלקית.";
    }
}

/// <summary>
/// Starts the support panel under the token of the explorer process in this session, not under this
/// process's own token.
/// </summary>
public static class PanelLauncher
{
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inherit, int processId);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int impersonation, int type, out IntPtr primary);
    [DllImport("userenv.dll", SetLastError = true)] private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);
    [DllImport("userenv.dll")] private static extern bool DestroyEnvironmentBlock(IntPtr environment);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessWithTokenW(IntPtr token, int logonFlags, string application, StringBuilder command, uint flags, IntPtr environment, string directory, ref StartupInfo startup, out ProcessInformation process);
    public static void Open()
    {
        var session = Process.GetCurrentProcess().SessionId;
        // If this session has no explorer process, an InvalidOperationException is thrown, and
        // InstallClicked turns it into the desktop-shortcut hint.
        using var explorer = Process.GetProcessesByName("explorer").FirstOrDefault(process => process.SessionId == session)
            ?? throw new InvalidOperationException("אפשר לפתוח את פאנל התמיכה מקיצור הדרך בשולחן העבודה.");
        var owner = OpenProcess(0x1000, false, explorer.Id);
        if (owner == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        IntPtr token = IntPtr.Zero, primary = IntPtr.Zero, environment = IntPtr.Zero;
        try
        {
            // Explorer's token is duplicated into a primary token for CreateProcessWithTokenW, and
            // the user environment block is built from it. Any failing call throws with the last
            // Win32 error.
            if (!OpenProcessToken(owner, 0x000B, out token) ||
                !DuplicateTokenEx(token, 0x02000000, IntPtr.Zero, 2, 1, out primary) ||
                !CreateEnvironmentBlock(out environment, primary, false))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // Size must hold the marshalled struct size. The desktop is set to the interactive
            // default desktop so the panel is visible.
            var startup = new StartupInfo { Size = Marshal.SizeOf<StartupInfo>(), Desktop = @"winsta0\default" };
            var command = new StringBuilder($"\"{SetupPaths.PanelExe}\"");
            if (!CreateProcessWithTokenW(primary, 1, SetupPaths.PanelExe, command, 0x400,
                environment, SetupPaths.PanelRoot, ref startup, out var process))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // The new process's handles are closed at once, and the panel is not waited on.
            CloseHandle(process.ProcessHandle); CloseHandle(process.ThreadHandle);
        }
        finally
        {
            if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
            if (primary != IntPtr.Zero) CloseHandle(primary);
            if (token != IntPtr.Zero) CloseHandle(token);
            CloseHandle(owner);
        }
    }

    /// <summary>
    /// The field order follows the native Unicode STARTUPINFO layout, which sequential layout
    /// reproduces when marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int Size; public string? Reserved, Desktop, Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2;
        public IntPtr ReservedPointer, StdInput, StdOutput, StdError;
    }

    private struct ProcessInformation
    {
        public IntPtr ProcessHandle, ThreadHandle;
        public uint ProcessId, ThreadId;
    }
}
