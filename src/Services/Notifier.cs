using System.Security.Cryptography;
using System.Text;
using Microsoft.Toolkit.Uwp.Notifications;
using Nova.Ui;

namespace Nova.Services;

/// <summary>
/// Shows Windows toast notifications for reminders and recordings. Pressing a toast brings the running window forward.
/// </summary>
public static class Notifier
{
    private static bool _init;

    /// <summary>Raised when the user presses a toast or one of its buttons. action: "open" | "view" | "watch" | "recordings", arg: the id of the show, the recording, or the channel.</summary>
    public static event Action<string, string>? Activated;

    /// <summary>
    /// Call once at startup: hooks up toast presses so they bring the running window forward and raise <see cref="Activated"/>.
    /// </summary>
    public static void Init()
    {
        if (_init)
        {
            return;
        }

        // Set before subscribing, so a failed subscription is logged once and never retried on a
        // later call.
        _init = true;
        try
        {
            // Windows may call this on a background thread, so everything that touches the window goes through the dispatcher.
            ToastNotificationManagerCompat.OnActivated += e =>
            {
                var args = ToastArguments.Parse(e.Argument);
                // A toast shown without an argument, or pressed outside a button, falls back to
                // "open" with an empty arg, so handlers always get two non-null strings.
                var action = args.TryGetValue("action", out var a) ? a : "open";
                var arg = args.TryGetValue("arg", out var g) ? g : "";
                App.Trace($"notification pressed: {action} {arg}");
                // Current is null during shutdown; the press is then traced but dropped rather
                // than throwing on a Windows thread.
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    BringToFront();
                    Activated?.Invoke(action, arg);
                });
            };
        }
        catch (Exception ex)
        {
            App.Log(ex);
        }
    }

    /// <summary>True when Nova is the window in front of the user, so the glance toast stays out of the way.</summary>
    public static bool AppInFront
    {
        get
        {
            var w = System.Windows.Application.Current?.MainWindow;
            return w is not null && Native.IsForeground(w);
        }
    }

    /// <summary>
    /// Never forced and never sticky: it shows only while Nova is in the background and
    /// notifications are on in Settings.
    /// </summary>
    public static void Show(string title, string body, string tag, params (string, string, string)[] buttons) =>
        Show(title, body, tag, false, false, buttons);

    /// <summary>
    /// A reminder the user set: if there are buttons, it stays on screen until the user acts on it.
    /// </summary>
    public static void ShowReminder(string title, string body, string tag,
        params (string label, string action, string arg)[] buttons) =>
        Show(title, body, tag, false, true, buttons);

    public static void Show(string title, string body, string tag, bool force, bool sticky,
        params (string label, string action, string arg)[] buttons)
    {
        // Unless forced, the toast is for when Nova is in the background, and can be turned off in Settings.
        if (!force && (!App.State.Settings.NotifyWindows || AppInFront))
        {
            return;
        }

        try
        {
            // The toast body itself repeats the first button's action and arg, so pressing the
            // toast outside the buttons does the same thing as the first button.
            var b = new ToastContentBuilder()
                .AddArgument("action", buttons.Length > 0 ? buttons[0].action : "open")
                .AddArgument("arg", buttons.Length > 0 ? buttons[0].arg : "")
                .AddText(title)
                .AddText(body);

            foreach (var (label, action, arg) in buttons)
            {
                _ = b.AddButton(new ToastButton().SetContent(label).AddArgument("action", action).AddArgument("arg", arg));
            }

            if (buttons.Length > 0)
            {
                // Dismiss is added only alongside real buttons; a toast with no buttons gets none
                // at all.
                _ = b.AddButton(new ToastButtonDismiss("Dismiss"));
            }

            // A sticky toast with buttons stays on screen until the user acts on it.
            if (sticky && buttons.Length > 0)
            {
                _ = b.SetToastScenario(ToastScenario.Reminder);
            }

            if (!App.State.Settings.ReminderSound)
            {
                _ = b.AddAudio(new ToastAudio { Silent = true });
            }

            // Tag and group together identify the toast, so Remove with the same caller tag finds
            // it, and showing again with the same tag replaces the earlier one.
            b.Show(t =>
            {
                t.Tag = Tag(tag);
                t.Group = "nova";
                t.ExpirationTime = DateTimeOffset.Now.AddHours(3);
            });
        }
        catch (Exception ex)
        {
            // A failed toast never reaches the caller; it is only traced.
            App.Trace($"notify: {ex.Message}");
        }
    }

    public static void Remove(string tag)
    {
        try
        {
            ToastNotificationManagerCompat.History.Remove(Tag(tag), "nova");
        }
        catch
        {
        }
    }

    /// <summary>Callers build the tag from their own ids, which can be too long for Windows to accept; anything over 60 characters is replaced by a 40-character hash of it.</summary>
    private static string Tag(string tag) =>
        tag.Length <= 60 ? tag : Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(tag)))[..40];

    private static void BringToFront()
    {
        var w = System.Windows.Application.Current?.MainWindow;
        if (w is null)
        {
            return;
        }

        Native.Restore(w);
    }
}
