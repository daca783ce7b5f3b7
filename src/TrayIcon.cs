/*
 * Shows a tray icon while the owning WPF window is minimized and hides the window from the
 * taskbar, then swaps back when the window leaves that state. Double-clicking the icon or choosing
 * Open restores the window on its dispatcher, while Exit shuts down the whole application. The
 * icon is disposed when the window closes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Forms;

namespace FenroVia
{
    /// <summary>
    /// System tray presence: minimizing the main window hides it to the tray; double-click restores.
    /// Does not block window close (closing still exits the process).
    /// </summary>
    public sealed class TrayIcon : IDisposable
    {
        private readonly NotifyIcon _notify;
        private readonly System.Windows.Window _window;

        public TrayIcon(System.Windows.Window window)
        {
            _window = window;
            // Starts hidden; OnStateChanged makes it visible only on minimize.
            _notify = new NotifyIcon
            {
                Text = "ВАРЯГ Maps",
                Visible = false,
                Icon = LoadIcon(),
            };

            var menu = new ContextMenuStrip();
            menu.Items.Add("Открыть", null, (_, _) => Restore());
            menu.Items.Add(new ToolStripSeparator());
            // Shutdown is marshalled onto the window's dispatcher, so the menu click never calls
            // it from another thread.
            menu.Items.Add("Выход", null, (_, _) => _window.Dispatcher.Invoke(() => System.Windows.Application.Current.Shutdown()));

            _notify.ContextMenuStrip = menu;
            _notify.DoubleClick += (_, _) => Restore();

            _window.StateChanged += OnStateChanged;
            // Ties the icon's lifetime to the window so that it disappears when the window closes.
            _window.Closed += (_, _) => Dispose();
        }

        private void OnStateChanged(object? sender, EventArgs e)
        {
            // Minimized moves the window to the tray; any other state puts it back on the taskbar.
            if (_window.WindowState == WindowState.Minimized)
            {
                _window.ShowInTaskbar = false;
                _notify.Visible = true;
            }
            else
            {
                _notify.Visible = false;
                _window.ShowInTaskbar = true;
            }
        }

        private void Restore()
        {
            _window.Dispatcher.Invoke(() =>
            {
                _window.Show();
                // Setting Normal also raises StateChanged, which hides the icon; the explicit
                // lines repeat that and activate the window.
                _window.WindowState = WindowState.Normal;
                _window.ShowInTaskbar = true;
                _window.Activate();
                _notify.Visible = false;
            });
        }

        public void Notify(string title, string message)
        {
            try
            {
                _notify.BalloonTipTitle = title;
                _notify.BalloonTipText = message;
                _notify.BalloonTipIcon = ToolTipIcon.Info;
                // The timeout is 5000 ms.
                _notify.ShowBalloonTip(5000);
            }
            catch { }
        }

        private static System.Drawing.Icon LoadIcon()
        {
            try
            {
                var iconPath = Path.Combine(AppContext.BaseDirectory, "Resources", "app.ico");
                if (File.Exists(iconPath))
                    return new System.Drawing.Icon(iconPath);
            }
            catch { }
            // Falls back to the generic application icon when the file is missing or cannot be
            // loaded.
            return SystemIcons.Application;
        }

        public void Dispose()
        {
            // Hiding before disposing clears the icon from the tray, and errors are swallowed
            // because this can run more than once.
            try { _notify.Visible = false; _notify.Dispose(); } catch { }
        }
    }
}
