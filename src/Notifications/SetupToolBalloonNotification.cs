/*
 * Shows a balloon through the program's tray icon and reports a click through OnActivated. The
 * handlers are attached when the balloon is shown and detached when it closes or is clicked, so
 * the shared icon does not keep handlers of balloons that are gone. An empty line array gives an
 * empty title.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace SetupTool.Notifications
{
    /// <summary>
    /// A balloon tip of the tray icon: the first line is its title, the others its text. Clicking
    /// it raises OnActivated.
    /// </summary>
    public class SetupToolBalloonNotification
    {
        private const int TIMEOUT = 10000; // ms
        private readonly string[] lines;
        private NotifyIcon trayIcon;

        public event EventHandler OnActivated;

        public SetupToolBalloonNotification(string[] lines)
        {
            this.lines = lines;
        }

        protected virtual ToolTipIcon Icon => ToolTipIcon.Info;

        public void ShowNotification()
        {
            // With no tray menu or icon yet, the notification is dropped without being shown.
            trayIcon = Program.sysTrayMenu?.trayIcon;
            if (trayIcon == null)
            {
                return;
            }
            trayIcon.BalloonTipClicked += TrayIcon_BalloonTipClicked;
            trayIcon.BalloonTipClosed += TrayIcon_BalloonTipClosed;
            trayIcon.ShowBalloonTip(TIMEOUT, lines.FirstOrDefault() ?? "", string.Join(Environment.NewLine, lines.Skip(1)), Icon);
        }

        private void TrayIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            // Detaches before raising OnActivated, so the event's handlers see the icon already
            // free of this notification.
            TrayIcon_BalloonTipClosed(sender, e);
            OnActivated?.Invoke(this, e);
        }

        private void TrayIcon_BalloonTipClosed(object sender, EventArgs e)
        {
            trayIcon.BalloonTipClicked -= TrayIcon_BalloonTipClicked;
            trayIcon.BalloonTipClosed -= TrayIcon_BalloonTipClosed;
        }
    }
}
