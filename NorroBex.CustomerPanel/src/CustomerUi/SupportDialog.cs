using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace NorroBex.CustomerUi;

/// <summary>
/// Modal confirmation dialog; returns true only when the accept button was pressed and, if a
/// deadline was given, before that deadline passed.
/// </summary>
public static class SupportDialog
{
    /// <summary>
    /// When <paramref name="expiresUtc"/> is supplied (e.g. for a remote-approval
    /// request), the dialog counts down and automatically declines AND CLOSES once
    /// that moment passes, so a waiting dialog cannot still be approved late.
    /// </summary>
    public static bool Show(Window? owner, string title, string message, string accept = "הבנתי", string? reject = null, DateTime? expiresUtc = null)
    {
        var approved = false;
        var ink = new SolidColorBrush(Color.FromRgb(24, 53, 78));
        var window = new Window
        {
            Title = "פתרונות דיגיטל · " + title, Width = 520, MinWidth = 420,
            SizeToContent = SizeToContent.Height,   // grow to fit a long message — never a fixed height
            MaxHeight = SystemParameters.WorkArea.Height - 40,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            FlowDirection = FlowDirection.RightToLeft, Background = Brushes.White, Foreground = ink,
            FontFamily = new FontFamily("Segoe UI"), FontSize = 16, ResizeMode = ResizeMode.NoResize
        };
        if (owner is not null) window.Owner = owner;
        var content = new StackPanel { Margin = new Thickness(24) };
        content.Children.Add(new TextBlock { Text = title, Foreground = ink, FontSize = 23, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        content.Children.Add(new TextBlock
        {
            Text = message, Foreground = ink, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 16, 0, 16)
        });
        // Live countdown line (stays empty when there is no deadline to count down to).
        var remaining = new TextBlock { Foreground = ink, FontSize = 14, Margin = new Thickness(0, 0, 0, 12) };
        content.Children.Add(remaining);

        var actions = new WrapPanel();
        // Without a reject button, Enter triggers accept; with one, Escape maps to reject via
        // IsCancel and accept is not the default.
        var acceptButton = new Button { Content = accept, IsDefault = reject is null };
        acceptButton.Click += (_, _) => { approved = true; window.Close(); };
        actions.Children.Add(acceptButton);
        if (reject is not null)
        {
            // Requires the "CustomerSecondary" style in application resources; FindResource throws
            // if it is absent.
            var rejectButton = new Button { Content = reject, IsCancel = true, Style = (Style)Application.Current.FindResource("CustomerSecondary") };
            // Closing without setting approved leaves the result false, the same outcome as
            // closing via the title bar.
            rejectButton.Click += (_, _) => window.Close();
            actions.Children.Add(rejectButton);
        }
        content.Children.Add(actions);
        // ContentControl accepts one child, so a vertically scrolling container holds
        // the whole layout — a long message stays readable and the buttons stay
        // reachable, instead of the window being clipped.
        window.Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // The countdown must actually close the window when it runs out, not just
        // change the label (otherwise a stale dialog remains on screen and can be
        // approved long after it "expired").
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        void Tick()
        {
            if (expiresUtc is not { } expiresAt) return;
            // Rounds up so the label never shows 0 while time remains; e.g. 4.2 s left shows 5.
            // Negative spans clamp to 0.
            var left = Math.Max(0, (int)Math.Ceiling((expiresAt - DateTime.UtcNow).TotalSeconds));
            remaining.Text = $"בקשה זו תקפה לעוד {left} שניות. אפשר לבחור לא לאפשר את החיבור.";
            if (left == 0)
            {
                // Overrides any earlier click state so an expired dialog always reports decline.
                approved = false;
                window.Close();
            }
        }
        timer.Tick += (_, _) => Tick();
        // Ticks once on load so the countdown text appears immediately instead of after the first
        // one-second interval.
        window.Loaded += (_, _) => { if (expiresUtc is not null) { Tick(); timer.Start(); } };
        // Stops the timer so it cannot keep firing against a closed window.
        window.Closed += (_, _) => timer.Stop();
        window.ShowDialog();
        // Even an affirmative answer is void if the window was left open past expiry.
        return approved && (expiresUtc is not { } gate || DateTime.UtcNow < gate);
    }
}
