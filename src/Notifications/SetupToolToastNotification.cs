using System.Windows.Forms;

namespace SetupTool.Notifications
{
    /// <summary>
    /// Windows 8 to 10 show the tray icon's balloon tips as toasts, with the application's own
    /// icon, so the toast takes no icon of its own.
    /// </summary>
    public class SetupToolToastNotification : SetupToolBalloonNotification
    {
        public SetupToolToastNotification(string[] lines) : base(lines)
        {
        }

        protected override ToolTipIcon Icon => ToolTipIcon.None;
    }
}
