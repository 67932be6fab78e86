/*
 * Puts a tray icon with Open and Exit menu items on screen as soon as it is constructed, and turns
 * user actions into the OnOpen and OnExit events. Double-clicking the icon and choosing Open both
 * raise OnOpen, while Exit hides the icon before raising OnExit. Callers can disable and re-enable
 * the Exit item.
 */
using NLog;
using System;
using System.Reflection;
using System.Windows.Forms;

namespace SetupTool.Helpers
{
    public class SysTrayMenu
    {
        public NotifyIcon trayIcon;

        private MenuItem exitMenuItem;

        static Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Raised when the User opens the application
        /// </summary>
        public event Action OnOpen;

        /// <summary>
        /// Raised when the User wishes to exit from the app
        /// </summary>
        public event Action OnExit;

        public SysTrayMenu()
        {
            ContextMenu trayMenu = new ContextMenu();
            trayMenu.MenuItems.Add("Open", OpenItem_Click);
            exitMenuItem = trayMenu.MenuItems.Add("Exit", ExitItem_Click);
            // The entry assembly's name serves as the tooltip if looking up the title attribute
            // throws.
            string appName = System.Reflection.Assembly.GetEntryAssembly().GetName().Name;
            try
            {
                appName = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>().Title;
            }
            catch (ArgumentNullException ex)
            {
                logger.Error(ex);
            }
            catch (AmbiguousMatchException ex)
            {
                logger.Error(ex);
            }
            trayIcon = new NotifyIcon {
                Text = appName,
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location),
                ContextMenu = trayMenu,
                Visible = true
            };

            trayIcon.DoubleClick += (object sender, EventArgs e) => { OnOpen?.Invoke(); };
        }

        public void DisableExitButton()
        {
            // Both toggles do nothing when there is no Exit item.
            if (exitMenuItem == null) return;
            exitMenuItem.Enabled = false;
        }

        public void EnableExitButton()
        {
            if (exitMenuItem == null) return;
            exitMenuItem.Enabled = true;
        }

        private void OpenItem_Click(object sender, EventArgs e)
        {
            OnOpen?.Invoke();
        }

        private void ExitItem_Click(object sender, EventArgs e)
        {
            // Hiding the icon first keeps it from lingering in the tray while the exit handlers
            // run.
            trayIcon.Visible = false;
            OnExit?.Invoke();
        }

    }
}
