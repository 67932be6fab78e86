/*
 * Starts a single-instance tray application that talks to connected headset devices. Startup runs
 * in a fixed order: back up the config file, write the log header, migrate settings, set the UI
 * culture, and create a hidden form that owns the UI thread. It then builds the device provider,
 * softphone list, host interop and update monitor, wires their events, and enters a message loop
 * that has no main window. Every handler logs its own exceptions and touches the shared MainForm
 * only when IsGUIAvailable holds. FwuDeviceSerialKey records a firmware update in progress so that
 * exit can stop it.
 */
using CefSharp;
using DeviceDataProvider;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using SetupTool.Helpers;
using SetupTool.Models;
using SetupTool.Providers;
using SetupTool.Softphones;
using SetupTool.Softphones.Avaya;
using SetupTool.Softphones.MS;
using SetupTool.Updates;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Application = System.Windows.Forms.Application;
using Form = System.Windows.Forms.Form;
using FormWindowState = System.Windows.Forms.FormWindowState;
using FormClosingEventArgs = System.Windows.Forms.FormClosingEventArgs;
using CloseReason = System.Windows.Forms.CloseReason;


namespace SetupTool
{
    internal static class Program
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Named logger used here only for the startup message that carries the version and build
        /// date.
        /// </summary>
        private static readonly NLog.Logger callControlLogger = NLog.LogManager.GetLogger("callControl");
        /// <summary>
        /// The session-end handler disposes its trayIcon and sets it to null, so later code that
        /// reaches trayIcon has to expect null.
        /// </summary>
        internal static SetupTool.Helpers.SysTrayMenu sysTrayMenu;
        private static UpdatesMonitor updateMonitor;
        private static DevicesTracker devicesTracker;
        /// <summary>
        /// Null until the first ShowMainForm creates it, and disposed again on tray exit;
        /// IsGUIAvailable checks both states before any handler uses it.
        /// </summary>
        internal static Main MainForm;
        private static IDeviceDataProvider deviceDataProvider;
        private static HostInterop hostInterop;
        private static string webUIBaseUrl;
        private static string cultureName;
        private static SoftphonesList softphonesList;
        private static DeviceStatesList deviceStatesList;

        /// <summary>
        /// Showing and then hiding this form creates its window handle on the startup thread.
        /// ShowMainForm uses the form's InvokeRequired and BeginInvoke to marshal onto that thread.
        /// </summary>
        private static readonly Form keepUIThreadForm = new InvisibleForm();
        internal static bool IsGUIAvailable
        {
            get { return MainForm != null && !MainForm.IsDisposed; }
        }

        /// <summary>
        /// Set when a firmware update starts and cleared when it finishes; a non-empty value at
        /// exit makes the cleanup stop that update.
        /// </summary>
        private static string FwuDeviceSerialKey { get; set; }


        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                // The backup runs before any setting is read, so a corrupted config caught below
                // still has a copy to restore from.
                ConfigsHelper.TryBackupConfigFile();
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                // The first callback runs the whole application; the second only brings forward a
                // main form that already exists.
                SingleInstanceApplication.Run(args, () =>
                {
                    //Version info
                    string version = "";
                    string buildDate = "";
                    GetVersionInfo(ref version);
                    GetBuildDate(ref buildDate);
                    // Runs before the first log call in this process, so each file target's
                    // archive decision is based on the previous run's file.
                    SetLogHeader(version, buildDate);
                    string versionInfo = "Version:" + version + ", Build date:" + buildDate;

                    callControlLogger.Info("Starting the application. " + versionInfo);

                    if (Properties.Settings.Default.UpgradeRequired)
                    {
                        // Settings Upgrade copies values saved by the previous application
                        // version; clearing the flag and saving makes this happen once per
                        // version.
                        Properties.Settings.Default.Upgrade();
                        Properties.Settings.Default.UpgradeRequired = false;
                        Properties.Settings.Default.Save();
                    }

                    Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(Properties.Settings.Default.ApplicationLanguage);

                    // Show creates the handle, and Visible = false hides the form straight away;
                    // without the handle, InvokeRequired in ShowMainForm could not marshal calls.
                    keepUIThreadForm.Show();
                    keepUIThreadForm.Visible = false;

                    deviceDataProvider = new HsDeviceDataProvider();

                    webUIBaseUrl = "embed://Embed/index.html";
                    // The --culture-name argument wins; without it the UI culture of the
                    // ApplicationLanguage setting is used.
                    cultureName =
                        GetUICultureName(
                            args.FirstOrDefault(p =>
                                p.StartsWith(
                                    "--culture-name=")));
                    HsDeviceDataProvider.SetCultureInfo(CultureInfo.GetCultureInfo(cultureName));
                    // initialize device states list
                    deviceStatesList = new DeviceStatesList(deviceDataProvider);

                    // inform the devices that the setup tool is running
                    var devices = deviceDataProvider.GetDevicesLite();
                    // Only devices connected at this moment are told; devices plugged in later go
                    // through DeviceDataProvider_OnDeviceInserted.
                    devices.ForEach(d =>
                    {
                        deviceDataProvider.InformHsSetupToolStarted(d.serialKey);
                    });

                    // softphone logic
                    softphonesList = new SoftphonesList(deviceDataProvider, deviceStatesList);
                    // Both handlers are attached before any softphone is registered.
                    softphonesList.OnSoftphoneEvent += SoftphonesList_OnSoftphoneEvent;
                    softphonesList.OnSoftphoneStateChanged += SoftphonesList_OnSoftphoneStateChanged;
                    softphonesList.Register(new Skype4Business());
                    softphonesList.Register(new MSTeams());
                    softphonesList.Register(new AvayaEquinox(deviceDataProvider));
                    softphonesList.Register(new AvayaOneXAgent(deviceDataProvider));
                    //Register your softphone here.

                    LocalFWFilesProvider localProv = new LocalFWFilesProvider();
                    // HostInterop gets a callback instead of the form itself; ConfirmedFormClose
                    // marshals the close onto the form's thread.
                    hostInterop = new HostInterop(deviceDataProvider, localProv,softphonesList, deviceStatesList, () =>
                    {
                        ConfirmedFormClose();
                    });

                    hostInterop.OnFirmwareUpdateStarted += HostInterop_OnFirmwareUpdateStarted;
                    hostInterop.OnFirmwareUpdateDone += HostInterop_OnFirmwareUpdateDone;
                    // The interval comes from settings; Default_PropertyChanged restarts the
                    // monitor when that setting changes.
                    updateMonitor = new UpdatesMonitor(Properties.Settings.Default.UpdatesCheckInterval, deviceDataProvider);

                    updateMonitor.OnDisplayAppUpdateScreen += UpdateMonitor_OnDisplayAppUpdateScreen;
                    updateMonitor.OnDisplayFirmwareUpdateScreen += UpdateMonitor_OnDisplayFirmwareUpdateScreen;
                    updateMonitor.OnFirmwareUpdateInfoChanged += UpdateMonitor_OnFirmwareUpdateInfoChanged;
                    updateMonitor.OnApplicationUpdateInfoChanged += UpdateMonitor_OnApplicationUpdateInfoChanged;
                    updateMonitor.OnConfigUpdateAvailable += UpdateMonitor_OnConfigUpdateAvailable;
                    devicesTracker = new DevicesTracker(deviceDataProvider);

                    // These subscriptions come after softphonesList, hostInterop and
                    // devicesTracker exist, because the handlers use all three.
                    deviceDataProvider.OnDeviceInserted += DeviceDataProvider_OnDeviceInserted;
                    deviceDataProvider.OnDeviceRemoved += DeviceDataProvider_OnDeviceRemoved;
                    deviceDataProvider.OnConfigMessage += DeviceDataProvider_OnConfigMessage;
                    deviceDataProvider.OnUpdateHeadsetStatusMessage += DeviceDataProvider_OnUpdateHeadsetStatusMessage;

                    sysTrayMenu = new SysTrayMenu();
                    sysTrayMenu.OnOpen += SysTrayMenu_OnOpen;
                    sysTrayMenu.OnExit += SysTrayMenu_OnExit;

                    // From here on, saving changed settings also reconfigures the update monitor,
                    // server URL or culture.
                    Properties.Settings.Default.PropertyChanged += Default_PropertyChanged;

                    // Only the first argument is checked, without regard to case. "-HIDE" creates
                    // the form without showing it, but "--culture-name=fr -hide" does not hide it,
                    // because args[0] is the culture argument.
                    ShowMainForm(hide: args.Length > 0 ? args[0].ToLower() == "-hide" : false);

                    SystemEvents.SessionEnded += SystemEvents_SessionEnded;
                    SystemEvents.PowerModeChanged += SystemEvents_PowerModeChanged;

                    // The parameterless Application.Run keeps the message loop going until the
                    // application exits, so closing MainForm does not end the process.
                    Application.Run();

                },
                () =>
                 {
                     // Does nothing before the first form exists; after that it shows or brings
                     // forward the form.
                     if (MainForm != null)
                     {
                         ShowMainForm();
                     }
                 });
            }
            catch (ConfigurationErrorsException ex)
            {
                logger.Error(ex);
                var filename = ex.Filename;

                // Walks down inner exceptions until one supplies a filename. For example, an outer
                // exception with an empty Filename that wraps one carrying a path gives that path
                // after one step. An inner exception of another type yields null, and the walk
                // goes on until there is no inner exception left.
                for (Exception innerEx = ex; string.IsNullOrEmpty(filename) && (innerEx?.InnerException != null); filename = (innerEx as ConfigurationErrorsException)?.Filename)
                {
                    innerEx = innerEx.InnerException;
                }
                // Only when a backup is restored does the app restart with the restored file;
                // otherwise the process ends with no window, after the log entry above.
                if (ConfigsHelper.TryToRestoreConfigFileFromBackup(filename))
                {
                    logger.Warn("Configs were restored from backup because of config file corruption.");
                    // Restart launches a new process with the restored file, and Exit(0) ends this
                    // one right away.
                    Application.Restart();
                    Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                // Any other startup failure is only logged, and the process then ends.
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Takes everything after the first '='. "--culture-name=fr-FR" has '=' at index 14, so
        /// Substring(15) gives "fr-FR". With no argument, the name comes from the culture already
        /// set from ApplicationLanguage.
        /// </summary>
        private static string GetUICultureName(string param)
        {
            return param != null ? param.Substring(param.IndexOf('=') + 1) : Thread.CurrentThread.CurrentUICulture.Name;
        }

        /// <summary>
        /// On resume, every softphone's remembered active device is cleared and the active device
        /// is chosen again, because devices may have changed during suspend. Suspend is only
        /// logged.
        /// </summary>
        private static void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            try
            {
                if (e.Mode == PowerModes.Suspend)
                {
                    logger.Info("The system is about to suspend");
                }
                else if (e.Mode == PowerModes.Resume)
                {
                    logger.Info("The system is resumed from a suspend mode");
                    softphonesList.ForEach(sf =>
                    {
                        if (!string.IsNullOrEmpty(sf.ActiveDeviceSerialKey))
                        {
                            softphonesList.UnsetIfDeviceIsActive(sf.ActiveDeviceSerialKey);
                        }
                    });
                    softphonesList.SyncActiveDevice(false);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Occurs when the session is ending.
        /// </summary>
        private static void SystemEvents_SessionEnded(object sender, SessionEndedEventArgs e)
        {
            try
            {
                if (sysTrayMenu != null)
                {
                    if (sysTrayMenu.trayIcon != null)
                    {
                        // The icon is disposed and the reference set to null so it is not disposed
                        // a second time.
                        sysTrayMenu.trayIcon.Dispose();
                        sysTrayMenu.trayIcon = null;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Create log file header
        /// </summary>
        private static void SetLogHeader(string version, string buildDate)
        {
            // The header holds the version and build date, so it changes whenever either changes;
            // the comparison below depends on this exact text.
            string header = "-------- Application Version:" + version + ", Build date:"+buildDate + " --------";

            LoggingConfiguration config = LogManager.Configuration;
            List<Target> allTargets = LogManager.Configuration.AllTargets.ToList();
            
            // Comma-separated target names, compared exactly as split, so spaces around a comma
            // become part of a name.
            string[] itemsToCheck = Properties.Settings.Default.AllowArchiveOnStartupNLogFileTargets.Split(',');
            
            foreach (var customTarget in allTargets) {

                if (itemsToCheck.Contains(customTarget.Name))
                {
                    var fileTarget = customTarget as FileTarget;
                    if (fileTarget != null)
                    {
                        fileTarget.Header = header;
                        string firstLineLogFile = string.Empty;
                        string logFilePath = string.Empty;

                        try
                        {
                            // The file name layout is rendered with an empty log event;
                            // GetFullPath resolves a relative result against the current
                            // directory.
                            logFilePath = Path.GetFullPath(fileTarget.FileName.Render(LogEventInfo.CreateNullEvent()));
                            var file = new StreamReader(logFilePath);
                            firstLineLogFile = file.ReadLine() ?? string.Empty;
                            file.Close();
                        }
                        catch (Exception)
                        {
                            // A missing or unreadable file counts as empty, which leads to no
                            // archiving.
                            firstLineLogFile = string.Empty;
                        }

                        // Archives only when an existing log starts with a different header, that
                        // is, after a version or build change. The same build keeps appending, and
                        // an empty or missing file needs nothing.
                        if (firstLineLogFile != string.Empty && !firstLineLogFile.Equals(header))
                        {
                            fileTarget.ArchiveOldFileOnStartup = true;
                        }
                        else
                        {
                            fileTarget.ArchiveOldFileOnStartup = false;
                        }
                    }
                }
            }

            //https://github.com/NLog/NLog/wiki/Configure-from-code
            //https://github.com/NLog/NLog/issues/643
            //https://github.com/NLog/NLog/blob/05c7b1f0f8768f4b6db29b1b90bfe1b81d8d8aa5/examples/basic/app/Program.cs
            LogManager.Configuration = config;
            LogManager.ReconfigExistingLoggers();

        }

        public static void GetVersionInfo(ref string version)
        {
            // Reads the file version attribute of this assembly, not the assembly version.
            version = typeof(Program).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>().Version;

        }

        public static void GetBuildDate(ref string buildDate)
        {
            // The build date is the last write time of the executing assembly file in local time,
            // so copying or reinstalling the file changes it.
            buildDate = System.IO.File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location).ToString("yyyy-MM-dd HH:mm");
        }

        public static void CheckForUpdates()
        {
            // updateMonitor is assigned during startup, so this must not be called before then.
            updateMonitor.CheckForUpdates();
        }

        private static void ConfirmedFormClose()
        {
            if (IsGUIAvailable)
            {
                // BeginInvoke runs the close on the form's thread without waiting; when no usable
                // form exists, the request is dropped.
                MainForm.BeginInvoke((Action)delegate
                {
                    logger.Info("Closing the form");
                    MainForm.ConfirmedFormClose();
                });
            }
        }

        private static void SoftphonesList_OnSoftphoneStateChanged()
        {
            try
            {
                if (IsGUIAvailable)
                {
                    MainForm.RefreshApplicationSettings();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Only logs; it does not stop a terminating exception from ending the process.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception)
            {
                if (e.IsTerminating)
                {
                    logger.Error((Exception)e.ExceptionObject, "Terminating Exception Occured: ");
                }
                else
                {
                    logger.Error((Exception)e.ExceptionObject, "Unhandled Exception Occured: ");
                }
            }
        }

        /// <summary>
        /// Softphones event
        /// </summary>
        private static void SoftphonesList_OnSoftphoneEvent(SoftphoneBase softphone, String serialKey)
        {
            try
            {
                if (IsGUIAvailable)
                {
                    MainForm.RefreshDevices();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        private static void DeviceDataProvider_OnDeviceInserted(object sender, UsbDeviceEventArgs args)
        {
            // Device inserted while running - track it and add it to the device list
            try
            {
                // The event key is compared with serialKeyFP across the full device list; when no
                // device matches, the insertion is ignored.
                var device = deviceDataProvider.GetDevices().Find(d => d.serialKeyFP == args.serialKey);
                if (device != null)
                {
                    DevicesTracker.TrackDevice(deviceDataProvider, device);

                    // Runs after the device is tracked, so the active-device sync can consider it.
                    softphonesList.SyncActiveDevice(true);

                    if (IsGUIAvailable)
                    {
                        MainForm.AddDevice(args.serialKey);
                    }

                    //Debug purpose
                    logger.Trace(JsonHelper.ToJson(device));
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Order matters: the device is dropped from host interop, cleared as active if it was, and
        /// then a new active device is chosen before the UI removes it.
        /// </summary>
        private static void DeviceDataProvider_OnDeviceRemoved(object sender, UsbDeviceEventArgs args)
        {            
            try
            {
                hostInterop.RemoveDevice(args.serialKey);

                softphonesList.UnsetIfDeviceIsActive(args.serialKey); 
                softphonesList.SyncActiveDevice(true);

                if (IsGUIAvailable)
                    MainForm.RemoveDevice(args.serialKey);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        private static void DeviceDataProvider_OnConfigMessage(object sender, ConfigMessageArgs args)
        {
            try
            {
                if (IsGUIAvailable && args != null)
                {
                    // Lock and unlock change only the device list, a low battery alarm refreshes
                    // one device's settings, and every other message refreshes both.
                    if (args.hsMessage == ConfigMessageType.configurationLocked)
                        MainForm.RefreshDevices();
                    else if (args.hsMessage == ConfigMessageType.configurationUnlocked)
                        MainForm.RefreshDevices();
                    else if (args.hsMessage == ConfigMessageType.batteryLowAlarm)
                        MainForm.RefreshDeviceSettings(args.serialKey);
                    else
                        MainForm.RefreshDevicesAndSettings(args.serialKey);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        private static void DeviceDataProvider_OnUpdateHeadsetStatusMessage(object sender, UpdateHeadsetStatusMessageArgs args)
        {
            try
            {
                // Visits every active capture endpoint and sets Mute on each one whose friendly
                // name maps to the event's serial key. switch_on mutes and any other event
                // unmutes.
                using var enumerator = new MMDeviceEnumerator();

                //Get the AudioEndpointVolume of the audio capture device
                foreach (var item in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, NAudio.CoreAudioApi.DeviceState.Active))
                {
                    // Disposes each endpoint at the end of its iteration, including endpoints
                    // skipped by continue.
                    using var endpoint = item;
                    var friendlyName = item.FriendlyName;
                    var serialKey = deviceDataProvider.GetSerialKeyFromFriendlyName(friendlyName, AudioDeviceType.input);

                    if (args.serialKey != serialKey)
                        continue; //Go to next AudioEndpointVolume when the serial key doesn't match

                    item.AudioEndpointVolume.Mute = args.hsEvent == HeadsetStatusEventType.switch_on;
                    logger.Trace("Mute status for Windows device has been set to: {0}", args.hsEvent);

                }

            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        private static void HostInterop_OnFirmwareUpdateStarted(string serialKey)
        {
            try
            {
                // While this key is set, the tray Exit button stays disabled, so the user cannot
                // exit from the tray during the update.
                FwuDeviceSerialKey = serialKey;
                sysTrayMenu.DisableExitButton();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        private static void HostInterop_OnFirmwareUpdateDone(string serialKey)
        {
            try
            {
                FwuDeviceSerialKey = null;
                // Cached update info for this device is dropped because it described the firmware
                // from before the update.
                UpdatesInfoCache.RemoveCacheForDevice(serialKey);
                sysTrayMenu.EnableExitButton();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Builds the settings to push in three layers. The saved server config for the device's
        /// serial number comes first. The saved config of its first connected registration (keyed
        /// by IPUI) is overlaid on it. Only the DeviceSettings part is then overlaid onto the
        /// settings read from the device, and the result is written back.
        /// </summary>
        private static void UpdateMonitor_OnConfigUpdateAvailable(DeviceExtended device, IDeviceDataProvider deviceDataProvider)
        {
            // push config update to device: headset and dongle settings
            try
            {
                //read config for already processed files (saved config)
                var newConfigForDevice = ConfigsHelper.GetSavedServerConfig(device.serialNumberFP);
                var registration = deviceDataProvider.GetRegistrations(device.serialKeyFP).FirstOrDefault(r => r.isConnected);
                if (registration != null)
                {
                    var newConfig = ConfigsHelper.GetSavedServerConfig(registration.IPUI);

                    string json = JsonHelper.ToJson(newConfig);
                    // The registration config is serialized and populated onto the device config,
                    // so its values overwrite the device values wherever the JSON carries them.
                    JsonHelper.Populate(json, newConfigForDevice);
                    //merge global config with headset config for best of both worlds
                }
                logger.Trace("New configuration from update server: {0}", JsonHelper.ToJson(newConfigForDevice));

                // only device settings can be received from update server  
                var deviceSettings = deviceDataProvider.GetSettings(device.serialKeyFP);
                logger.Trace("Current device settings: {0}", JsonHelper.ToJson(deviceSettings));

                var newDeviceSettingsJson = JsonHelper.ToJson(newConfigForDevice.DeviceSettings);
                // The overlay starts from what the device currently reports, so settings missing
                // from the server config keep their current values.
                JsonHelper.Populate(newDeviceSettingsJson, deviceSettings);
                logger.Trace("New device settings: {0}", JsonHelper.ToJson(deviceSettings));

                deviceDataProvider.UpdateSettings(device.serialKeyFP, deviceSettings);
                logger.Trace("New settings applied to device: {0}", device.serialKeyFP);
                
                if (IsGUIAvailable)
                {
                    MainForm.RefreshDeviceSettings(device.serialKeyFP);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        private static void UpdateMonitor_OnFirmwareUpdateInfoChanged()
        {
            try
            {
                if (IsGUIAvailable)
                {
                    MainForm.RefreshDevices();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        private static void UpdateMonitor_OnApplicationUpdateInfoChanged()
        {
            try
            {
                if (IsGUIAvailable)
                {
                    MainForm.RefreshApplicationSettings();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        /// <summary>
        /// Shared signature of CreateMainForm and BringMainFormToFront, so ShowMainForm can choose
        /// one and run it on the UI thread.
        /// </summary>
        delegate void DisplayFormMethod(string screenName, bool hide = false);
        private static void ShowMainForm(string screenName = "", bool hide = false)
        {
            try
            {
                DisplayFormMethod displayFormMethod;
                // A missing or hidden form is handled by CreateMainForm, a visible one is brought
                // to the front; both go to screenName.
                if (MainForm == null || !MainForm.Visible)
                {
                    displayFormMethod = new DisplayFormMethod(CreateMainForm);
                }
                else
                {
                    displayFormMethod = new DisplayFormMethod(BringMainFormToFront);
                }
                // Handlers raised on other threads are marshalled through the hidden form with
                // BeginInvoke, which returns before the form appears.
                if (keepUIThreadForm.InvokeRequired)
                {
                    keepUIThreadForm.BeginInvoke((Action)delegate
                    {
                        logger.Info("Displaying the form");
                        displayFormMethod(screenName, hide);
                    });
                }
                else
                {
                    displayFormMethod(screenName, hide);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }
        
        private static void CreateMainForm(string screenName, bool hide = false)
        {
            try
            {
                // A null or disposed form is replaced by a new one that opens on screenName; an
                // existing hidden form is shown and then sent to screenName.
                if (!IsGUIAvailable)
                {
                    MainForm = new Main(hostInterop, webUIBaseUrl, cultureName, screenName) { WindowState = FormWindowState.Normal };
                    // FormClosing is hooked only when a form is created, so each form instance
                    // gets the handler once.
                    MainForm.FormClosing += MainForm_FormClosing;
                    // With hide set, the form is built but stays invisible, and a later
                    // ShowMainForm comes back here because Visible is false.
                    if (!hide)
                    {
                        MainForm.Show();
                        MainForm.Activate();
                    }
                }
                else
                {
                    if (MainForm != null && !MainForm.Visible)
                    {
                        if (!hide)
                        {
                            MainForm.Show();
                            MainForm.Activate();
                        }
                        if (!String.IsNullOrEmpty(screenName))
                        {
                            MainForm.GoTo(screenName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {

                logger.Error(ex);
            }
        }

        private static void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.WindowsShutDown)
            {
                // Hide tray icon, otherwise it will remain shown until user mouses over it
                sysTrayMenu.trayIcon.Visible = false;
            }
        }

        private static void BringMainFormToFront(string screenName, bool hide = false)
        {
            try
            {
                // Restores a minimized window before showing it; with hide set, the form is only
                // restored and navigated, not shown.
                MainForm.WindowState = FormWindowState.Normal;
                if (!hide)
                {
                    MainForm.Show();
                    MainForm.Activate();
                }
                if (!String.IsNullOrEmpty(screenName))
                {
                    MainForm.GoTo(screenName);
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        private static void UpdateMonitor_OnDisplayAppUpdateScreen()
        {
            try
            {
                ShowMainForm("application-settings", false);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        private static void UpdateMonitor_OnDisplayFirmwareUpdateScreen(string serialKey)
        {
            try
            {
                // The selected device is saved first, so the firmware screen opens with the device
                // named by the event.
                Properties.Settings.Default.SelectedDeviceSerialKey = serialKey;
                Properties.Settings.Default.Save();
                ShowMainForm("firmware-update", false);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        private static void SysTrayMenu_OnOpen()
        {
            try
            {
                ShowMainForm();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        private static void SysTrayMenu_OnExit()
        {
            try
            {
                if (IsGUIAvailable)
                {
                    // The handler is unhooked before closing, and the form is hidden, closed and
                    // disposed, after which IsGUIAvailable is false.
                    MainForm.FormClosing -= MainForm_FormClosing;
                    MainForm.Visible = false;
                    MainForm.Close();
                    MainForm.Dispose();
                }
                // The cleanup stops the update monitor and device tracker, stops any firmware
                // update in progress, and then disables all softphones.
                SingleInstanceApplication.Exit(() =>
                {
                    updateMonitor.Stop();
                    devicesTracker.Stop();

                    // Cancel ongoing FWU if needed
                    if (!String.IsNullOrEmpty(FwuDeviceSerialKey))
                    {
                        try
                        {
                            deviceDataProvider.StopFirmwareUpdate(FwuDeviceSerialKey);
                        }
                        catch (Exception exception)
                        {
                            logger.Error(exception);
                        }
                        finally
                        {
                            // Cleared in finally, so a failed stop still leaves no update
                            // recorded.
                            FwuDeviceSerialKey = null;
                        }
                    }

                    softphonesList.DisableAll(true);


                });
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        private static void Default_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "UpdatesCheckInterval")
            {
                updateMonitor.SetIntervalAndRestart(Properties.Settings.Default.UpdatesCheckInterval, false);
            }
            else if (e.PropertyName == "UpdateServerUrl")
            {
                // Trimmed before use; a null URL stays null.
                UpdateChecker.UpdateServerUrl = Properties.Settings.Default.UpdateServerUrl?.Trim();
            }
            else if (e.PropertyName == "ApplicationLanguage")
            {
                string languageCode = Properties.Settings.Default.ApplicationLanguage;
                // Sets the UI culture of the thread that raises the change; cultureName is not
                // updated, so forms created later still get the startup culture name.
                Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(languageCode);
            }
        }
    }
}
