using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;

namespace SetupTool
{
    /// <summary>
    /// The main window: the embedded page, with hostInterop as its backend. The methods below
    /// call the page's functions of the same names.
    /// </summary>
    public class Main : Form
    {
        private readonly ChromiumWebBrowser browser;

        public Main(HostInterop hostInterop, string url, string cultureName, string screenName)
        {
            InitializeCef();
            Text = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>()?.Title;
            Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
            ClientSize = new Size(1000, 700);
            StartPosition = FormStartPosition.CenterScreen;

            browser = new ChromiumWebBrowser(url + "?culture=" + Uri.EscapeDataString(cultureName ?? "") + "&screen=" + Uri.EscapeDataString(screenName ?? ""))
            {
                Dock = DockStyle.Fill
            };
            browser.JavascriptObjectRepository.Register("hostInterop", hostInterop, true, BindingOptions.DefaultBinder);
            Controls.Add(browser);
        }

        /// <summary>
        /// Cef can be initialised once per process, with the embed scheme that serves the page.
        /// </summary>
        private static void InitializeCef()
        {
            if (!Cef.IsInitialized)
            {
                var settings = new CefSettings();
                settings.RegisterScheme(new CefCustomScheme { SchemeName = "embed", SchemeHandlerFactory = new EmbedResourceHandler() });
                Cef.Initialize(settings);
            }
        }

        public void AddDevice(string serialKey)
        {
            browser.ExecuteScriptAsync("addDevice", serialKey);
        }

        public void RemoveDevice(string serialKey)
        {
            browser.ExecuteScriptAsync("removeDevice", serialKey);
        }

        public void RefreshDevices()
        {
            browser.ExecuteScriptAsync("refreshDevices()");
        }

        public void RefreshDeviceSettings(string serialKey)
        {
            browser.ExecuteScriptAsync("refreshDeviceSettings", serialKey);
        }

        public void RefreshDevicesAndSettings(string serialKey)
        {
            browser.ExecuteScriptAsync("refreshDevicesAndSettings", serialKey);
        }

        public void RefreshApplicationSettings()
        {
            browser.ExecuteScriptAsync("refreshApplicationSettings()");
        }

        public void GoTo(string screenName)
        {
            browser.ExecuteScriptAsync("goTo", screenName);
        }

        /// <summary>
        /// The page asked to close the window (its close button); the program stays in the tray.
        /// </summary>
        public void ConfirmedFormClose()
        {
            Close();
        }
    }
}
