/*
 * Shows the customer's support identity and consent settings, and once a second reloads the
 * consent state from disk, redraws the labels and turns any pending approval request into a
 * countdown dialog whose answer is written back as a response file. Every consent change goes
 * through Save, which writes to disk first and only then updates _state and the display.
 * ToggleSupport also creates or deletes a stop marker next to the approval files. If startup
 * loading fails, _state stays null, polling never starts and every handler returns early.
 */
using System.IO;
using NorroBex.CustomerUi;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Threading;
using NorroBex.Shared;

namespace NorroBex.CustomerPanel;

public partial class MainWindow : System.Windows.Window
{
    private LocalConsentState? _state;
    private static string StopPath => Path.Combine(ApprovalRequest.DirectoryPath, "stop");
    private static string ActivePath => Path.Combine(ApprovalRequest.DirectoryPath, "active-session.json");
    /// <summary>
    /// Nonce of the last request shown, so a request still waiting on disk is not asked about again
    /// on later ticks.
    /// </summary>
    private string? _lastApprovalNonce;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// True only while Refresh sets RepairsCheck itself, so RepairsChanged can ignore that change
    /// instead of saving it again.
    /// </summary>
    private bool _refreshing;

    public MainWindow()
    {
        InitializeComponent();
        try
        {
            _state = LocalConsentState.Load(LocalConsentState.DefaultPath);
            var identity = CustomerIdentity.Load(CustomerIdentity.DefaultPath);
            NameText.Text         = identity.Name;
            NameText.Visibility   = string.IsNullOrWhiteSpace(identity.Name) ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            PhoneText.Text        = "טלפון: " + identity.Phone;
            PinText.Text          = "קוד אישי: " + identity.UnprotectPin();
            // Fills the labels right away instead of waiting one second for the first tick.
            Refresh();
            _timer.Tick += (_, _) => Poll();
            _timer.Start();
        }
        catch (Exception ex) when (ex is IOException or JsonException or FormatException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            PhoneText.Text = "ההתקנה אינה שלמה";
            PinText.Text = "יש לפנות לפתרונות דיגיטל";
            StatusText.Text = "לא ניתן לטעון את פרטי התמיכה";
            SupportButton.IsEnabled = false;
        }
    }

    private void Refresh()
    {
        if (_state is null) return;
        SupportButton.IsEnabled = true;
        _refreshing = true;
        try { RepairsCheck.IsChecked = _state.AllowRepairs; }
        finally { _refreshing = false; }
        // Unattended mode is shown only while its deadline lies ahead. An expired unattended state
        // is displayed as per-connection approval without being rewritten.
        ModeText.Text = _state.ConsentMode == "unattended" && _state.ConsentUntilUtc is { } until && until > DateTime.UtcNow
            ? "גישה מראש עד " + until.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
            : "נדרש אישור שלך בכל חיבור";
        // Whether a technician is connected RIGHT NOW, from the active-session file.
        string? technician = null;
        // A missing, unreadable or malformed active-session file leaves technician null. An empty
        // name still counts as connected but adds no suffix.
        try
        {
            if (File.Exists(ActivePath))
                technician = JsonNode.Parse(File.ReadAllText(ActivePath))?["technician"]?.ToString();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { /* fall back to support state */ }
        StatusText.Text = technician is not null
            ? "פתרונות דיגיטל מחובר כעת" + (technician.Length > 0 ? " · " + technician : "")
            : (_state.SupportEnabled ? "התמיכה זמינה" : "התמיכה עצורה");
        SupportButton.Content = _state.SupportEnabled ? "עצור תמיכה ונתק" : "אפשר תמיכה שוב";
    }

    private void Poll()
    {
        try
        {
            _state = LocalConsentState.Load(LocalConsentState.DefaultPath);
            Refresh();
            var pending = ApprovalRequest.ReadPending();
            // The timer keeps ticking while the modal dialog runs, so Poll can be re-entered.
            // Recording the nonce before showing the dialog stops the same request from opening a
            // second one.
            if (pending is null || pending.Nonce == _lastApprovalNonce || !_state.SupportEnabled) return;
            _lastApprovalNonce = pending.Nonce;
            Activate();
            // Switching Topmost on and then off brings the window to the front without pinning it
            // above other windows.
            Topmost = true;
            Topmost = false;
            var allow = SupportDialog.Show(
                this,
                "בקשת חיבור למחשב שלך",
                pending.Technician + " מבקש להתחבר למחשב שלך לצורך תמיכה מרחוק." +
                "\n\nאם תאשרו, הטכנאי יוכל לצפות במסך ולשלוט בעכבר ובמקלדת במסגרת חיבור זה. אפשר לעצור את התמיכה בכל רגע מתוך חלון התמיכה.",
                "מאשר חיבור זה",
                "לא לאפשר",
                pending.ExpiresAtUtc);
            // If the dialog ran past its deadline its answer no longer exists; writing
            // one then would plant a stale approval on disk.
            if (DateTime.UtcNow <= pending.ExpiresAtUtc)
                File.WriteAllText(ApprovalRequest.ResponsePath,
                    JsonSerializer.Serialize(new ApprovalResponse(pending.SessionId, pending.Nonce, allow)));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // The next successful poll replaces this message through Refresh.
            StatusText.Text = "לא ניתן לקרוא כעת את מצב התמיכה. פנו לטכנאי אם ההודעה נשארת.";
        }
    }

    private void SetPrompt(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_state is null) return;
        // Prompt mode has no deadline, so any earlier unattended expiry is cleared.
        Save(_state with { ConsentMode = "prompt", ConsentUntilUtc = null });
    }

    private void SetUnattended(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_state is null) return;
        // For example, a click at 10:00 UTC allows access until 10:00 UTC the next day.
        Save(_state with { ConsentMode = "unattended", ConsentUntilUtc = DateTime.UtcNow.AddHours(24) });
    }

    private void RepairsChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_state is null || _refreshing) return;
        // IsChecked is nullable, and only an explicit true allows repairs.
        Save(_state with { AllowRepairs = RepairsCheck.IsChecked == true });
    }

    private void ToggleSupport(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_state is null) return;
        var next = !_state.SupportEnabled;
        // If the state was not saved, the stop file is left as it was, and Save has already told
        // the user.
        if (!Save(_state with { SupportEnabled = next })) return;
        try
        {
            // Disabling writes the stop file with a round-trip timestamp, and enabling deletes it.
            // File.Delete does not throw when the file is already gone.
            if (next) File.Delete(StopPath);
            else File.WriteAllText(StopPath, DateTime.UtcNow.ToString("O"));
            Refresh();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Re-enabling saved but the host's control marker wasn't cleared — revert,
            // so the panel never shows "supported" while the host is actually refusing
            // connections.
            if (next) Save(_state with { SupportEnabled = false });
            SupportDialog.Show(this, "לא ניתן להשלים את שינוי מצב התמיכה",
                "שינוי ההרשאה נשמר, אך קובץ בקרת התמיכה לא עודכן. יש לפנות לטכנאי לפני חיבור נוסף.");
        }
    }

    /// <summary>
    /// Returns whether the state was written. On failure _state keeps its old value.
    /// </summary>
    private bool Save(LocalConsentState state)
    {
        try
        {
            LocalConsentState.Save(LocalConsentState.DefaultPath, state);
            _state = state;
            Refresh();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Redraws from the unchanged _state, so a control the user just changed, such as the
            // repairs checkbox, snaps back to the stored value.
            Refresh();
            SupportDialog.Show(this, "לא ניתן לשמור את הבחירה",
                "ההרשאה לא שונתה. נסו שוב בעוד רגע. אם הבעיה חוזרת, יש לפנות לפתרונות דיגיטל.");
            return false;
        }
    }
}
