/*
 * Shows a modal right-to-left dialog built in code and returns whether the user accepted. A reject
 * label adds a second button. An expiry adds a countdown that runs each second and closes the
 * dialog as declined once time runs out.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace NorroBex.CustomerUi;

public static class SupportDialog
{
    public static bool Show(Window? owner, string title, string message, string accept = "הבנתי", string? reject = null, DateTime? expiresUtc = null)
    {
        var approved = false;
        var ink = new SolidColorBrush(Color.FromRgb(24, 53, 78));
        var window = new Window
        {
            Title = "נובה טק · " + title,
            Width = 520,
            MinWidth = 420,
            SizeToContent = SizeToContent.Height,
            MaxHeight = SystemParameters.WorkArea.Height - 40,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            FlowDirection = FlowDirection.RightToLeft,
            Background = Brushes.White,
            Foreground = ink,
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 16,
            ResizeMode = ResizeMode.NoResize
        };
        if (owner != null) window.Owner = owner;

        var panel = new StackPanel { Margin = new Thickness(24) };
        panel.Children.Add(new TextBlock
        {
            Text = title,
            Foreground = ink,
            FontSize = 23,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock
        {
            Text = message,
            Foreground = ink,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 16, 0, 16)
        });
        var remaining = new TextBlock { Foreground = ink, FontSize = 14, Margin = new Thickness(0, 0, 0, 12) };
        panel.Children.Add(remaining);

        var actions = new WrapPanel();
        // Enter triggers accept only when there is no reject choice; when there is one, Escape
        // maps to reject through IsCancel.
        var approveButton = new Button { Content = accept, IsDefault = reject == null };
        approveButton.Click += (_, _) => { approved = true; window.Close(); };
        actions.Children.Add(approveButton);
        if (reject != null)
        {
            // Needs a CustomerSecondary style in the application resources; FindResource throws if
            // it is missing.
            var rejectButton = new Button { Content = reject, IsCancel = true, Style = (Style)Application.Current.FindResource("CustomerSecondary") };
            rejectButton.Click += (_, _) => window.Close();
            actions.Children.Add(rejectButton);
        }
        panel.Children.Add(actions);
        window.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        void update()
        {
            if (expiresUtc == null) return;
            // Rounds up, so 4.2 seconds left shows 5. A past expiry clamps to 0 and closes the
            // dialog as declined.
            var seconds = Math.Max(0, (int)Math.Ceiling((expiresUtc.Value - DateTime.UtcNow).TotalSeconds));
            remaining.Text = $"בקשה זו תקפה לעוד {seconds} שניות. אפשר לבחור לא לאפשר את החיבור.";
            if (seconds == 0) { approved = false; window.Close(); }
        }
        timer.Tick += (_, _) => update();
        // The countdown starts on load only when an expiry is given; without one, the remaining
        // line stays empty.
        window.Loaded += (_, _) => { if (expiresUtc != null) { update(); timer.Start(); } };
        // Stopping the timer on close keeps it from ticking against a closed window.
        window.Closed += (_, _) => timer.Stop();
        window.ShowDialog();
        // The expiry is checked again because an accept click can land after the deadline but
        // before the next tick closes the window.
        return approved && (expiresUtc == null || expiresUtc.Value > DateTime.UtcNow);
    }
}
