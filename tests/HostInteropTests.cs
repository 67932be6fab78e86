/*
 * Calls the JSON string API of HostInterop the way the page would. Failures come back inside the
 * answer as error.type, not as exceptions. The tests cover device settings, a disabled softphone
 * persisting in Properties.Settings, an application setting reaching UpdateChecker through
 * Program's handler, showing the hidden main window on a screen, and the embed resource handler.
 * Dispose disables every softphone in the list.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using CefSharp;
using DeviceDataProvider;
using Newtonsoft.Json.Linq;
using SetupTool.Providers;
using SetupTool.Softphones;
using SetupTool.Softphones.MS;
using SetupTool.Updates;
using Xunit;

namespace SetupTool.Tests
{
    public class HostInteropTests : IDisposable
    {
        private readonly string simulation = TestEnvironment.NewSimulation();
        private readonly HsDeviceDataProvider provider = new HsDeviceDataProvider();
        private readonly DeviceStatesList deviceStatesList;
        private readonly SoftphonesList softphonesList;
        private readonly HostInterop hostInterop;

        public HostInteropTests()
        {
            deviceStatesList = new DeviceStatesList(provider);
            softphonesList = new SoftphonesList(provider, deviceStatesList);
            hostInterop = new HostInterop(provider, new LocalFWFilesProvider(), softphonesList, deviceStatesList, () => { });
        }

        public void Dispose()
        {
            softphonesList.DisableAll(true);
        }

        private static string ErrorType(string answer)
        {
            // This returns null when the answer has no error object.
            return (string)JObject.Parse(answer)["error"]?["type"];
        }

        [Fact]
        public void DeviceSettingsAreSavedToTheDevice()
        {
            string devicePath = TestEnvironment.PlugIn(simulation, "fp1.json");

            // A partial settings object is merged: ringerVolume becomes 9, speakerVolume keeps the
            // sample's 5, and the new value is written to the device file's settings.
            JObject saved = JObject.Parse(hostInterop.SaveDeviceSettings("FP-0001", "{\"ringerVolume\":9}"));
            Assert.Equal(9, (int)saved["ringerVolume"]);
            Assert.Equal(5, (int)saved["speakerVolume"]);
            Assert.Equal(9, (int)JObject.Parse(File.ReadAllText(devicePath))["settings"]["ringerVolume"]);

            JObject devices = JObject.Parse(hostInterop.GetDevices());
            Assert.Equal("DECT Base 100 Office", (string)devices["devices"][0]["displayNameFP"]);
            // An unknown serial key gives ERROR_DEVICE_NOT_FOUND.
            Assert.Equal("ERROR_DEVICE_NOT_FOUND", ErrorType(hostInterop.SaveDeviceSettings("FP-0009", "{}")));
        }

        [Fact]
        public void DisabledSoftphoneIsRememberedAndUnknownNameIsAnError()
        {
            softphonesList.Register(new MSTeams());

            // The answer lists the softphones with their enabled flag; an unknown softphone name
            // gives ERROR_GENERAL.
            JObject settings = JObject.Parse(hostInterop.SetSoftphoneEnabled(MSTeams.SoftphoneName, false));
            Assert.False((bool)settings["softphones"][0]["enabled"]);
            Assert.Equal("ERROR_GENERAL", ErrorType(hostInterop.SetSoftphoneEnabled("Unknown phone", false)));

            // Reload reads the saved settings back. A new softphone registered in a new list then
            // starts disabled, which shows the flag was saved.
            Properties.Settings.Default.Reload();
            var teamsAfterRestart = new MSTeams();
            new SoftphonesList(provider, deviceStatesList).Register(teamsAfterRestart);
            Assert.False(teamsAfterRestart.Enabled);
        }

        [Fact]
        public void ApplicationSettingChangeReachesTheUpdateChecker()
        {
            // Program's handler is private static, so it is wrapped as a delegate. It is attached
            // only for this test and removed in finally so later tests do not run it.
            var programHandler = (PropertyChangedEventHandler)Delegate.CreateDelegate(typeof(PropertyChangedEventHandler),
                typeof(Program).GetMethod("Default_PropertyChanged", BindingFlags.NonPublic | BindingFlags.Static));
            Properties.Settings.Default.PropertyChanged += programHandler;
            try
            {
                // Spaces around the URL are trimmed before saving. An unknown language is refused
                // with ERROR_GENERAL.
                JObject settings = JObject.Parse(hostInterop.SaveApplicationSettings("{\"updateServerUrl\":\" http://localhost:8765/updates/ \"}"));
                Assert.Equal("http://localhost:8765/updates/", (string)settings["updateServerUrl"]);
                Assert.Equal("http://localhost:8765/updates/", UpdateChecker.UpdateServerUrl);
                Assert.Equal("ERROR_GENERAL", ErrorType(hostInterop.SaveApplicationSettings("{\"applicationLanguage\":\"no-such-language\"}")));
            }
            finally
            {
                Properties.Settings.Default.PropertyChanged -= programHandler;
            }
        }

        [Fact]
        public void HiddenWindowIsShownOnTheRequestedScreen()
        {
            // The console is redirected to catch the goTo call the form writes, and restored in
            // finally together with the form.
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            Program.MainForm = new Main(hostInterop, "embed://Embed/index.html", "en-US", "");
            try
            {
                // The false argument and the screen name are passed as ShowMainForm expects. The
                // form becomes visible and navigates to "firmware-update".
                typeof(Program).GetMethod("ShowMainForm", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { "firmware-update", false });
                Assert.True(Program.MainForm.Visible);
                Assert.Contains("goTo(\"firmware-update\")", output.ToString());
            }
            finally
            {
                Program.MainForm.Dispose();
                Program.MainForm = null;
                Console.SetOut(console);
            }
        }

        /// <summary>
        /// Only Url is set; Create gets nulls for the other arguments.
        /// </summary>
        private class Request : IRequest
        {
            public string Url { get; set; }
        }

        [Fact]
        public void EmbedResourcesAreServedIgnoringCase()
        {
            var handler = new EmbedResourceHandler();
            // The lookup ignores case and the query string, so INDEX.html is served as text/html
            // with OK, while an unknown file gets NotFound.
            var page = (ResourceHandler)handler.Create(null, null, "embed", new Request { Url = "embed://Embed/INDEX.html?screen=devices" });
            var missing = (ResourceHandler)handler.Create(null, null, "embed", new Request { Url = "embed://Embed/missing.html" });
            Assert.Equal(HttpStatusCode.OK, page.StatusCode);
            Assert.Equal("text/html", page.MimeType);
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);

            const string headphones = "embed://embed/assets/static/translate/en_US/headphones.json";
            // GetValue finds the entry by model key in the localization JSON; an unknown key or a
            // missing file gives null.
            Assert.Equal("DECT Headset 10 Mono", EmbedResourceHandler.GetValue<EmbedResourceHandler.DeviceLocalization, string>(headphones, "DECT Headset 10").displayName);
            Assert.Null(EmbedResourceHandler.GetValue<EmbedResourceHandler.DeviceLocalization, string>(headphones, "Unknown model"));
            Assert.Null(EmbedResourceHandler.GetValue<EmbedResourceHandler.DeviceLocalization, string>("embed://embed/none.json", "DECT Headset 10"));
        }
    }
}
