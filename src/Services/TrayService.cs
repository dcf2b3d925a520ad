/*
 * Shows the app's notification-area icon and turns its three menu items and its double-click into
 * events for the rest of the app. Initialize has to run first. Until then, and after Dispose, the
 * icon is null, so ShowBalloon and SetToolTip do nothing.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SchoolBell.Windows.Services;

/// <summary>
/// The notification-area icon: Open, Settings and Exit in its menu, Open on double-click.
/// </summary>
public sealed class TrayService : ITrayService
{
    private NotifyIcon? _icon;

    public event EventHandler? OpenRequested;
    public event EventHandler? SettingsRequested;
    public event EventHandler? ExitRequested;

    public void Initialize()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty));
        menu.Items.Add("Settings", null, (_, _) => SettingsRequested?.Invoke(this, EventArgs.Empty));
        menu.Items.Add("Exit", null, (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty));

        _icon = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = "SchoolBell",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// 5000 is the timeout in milliseconds that is handed to NotifyIcon.ShowBalloonTip.
    /// </summary>
    public void ShowBalloon(string title, string message) =>
        _icon?.ShowBalloonTip(5000, title, message, ToolTipIcon.Info);

    public void SetToolTip(string text)
    {
        if (_icon is not null) _icon.Text = text;
    }

    public void Dispose()
    {
        if (_icon is null) return;
        // The icon is hidden before it is disposed, and its menu is disposed here as well. Setting
        // the field to null makes a second Dispose return at once.
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
        _icon = null;
    }
}
