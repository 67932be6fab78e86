/*
 * Runs HostInterop.UpdateFirmware against an UpdateServer that serves a copy of the update-server
 * folder, and checks FirmwareVerification on signed and altered files. The constructor deletes the
 * local firmware folder so no files from an earlier test remain. The started and done lists record
 * the update events. Each update test first fills UpdatesInfoCache for the device, then starts the
 * update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using DeviceDataProvider;
using Newtonsoft.Json.Linq;
using SetupTool.Helpers;
using SetupTool.Providers;
using SetupTool.Softphones;
using SetupTool.Updates;
using Xunit;

namespace SetupTool.Tests
{
    public class FirmwareTests : IDisposable
    {
        private readonly string simulation = TestEnvironment.NewSimulation();
        /// <summary>
        /// This initializer runs after the simulation field, and the server points
        /// UpdateChecker.UpdateServerUrl at itself.
        /// </summary>
        private readonly UpdateServer server = new UpdateServer();
        private readonly HsDeviceDataProvider provider = new HsDeviceDataProvider();
        private readonly HostInterop hostInterop;
        private readonly List<string> started = new List<string>();
        private readonly List<string> done = new List<string>();

        public FirmwareTests()
        {
            var localFiles = new LocalFWFilesProvider();
            if (Directory.Exists(localFiles.FolderPath))
            {
                Directory.Delete(localFiles.FolderPath, true);
            }
            var deviceStatesList = new DeviceStatesList(provider);
            // The last constructor argument is an empty action.
            hostInterop = new HostInterop(provider, localFiles, new SoftphonesList(provider, deviceStatesList), deviceStatesList, () => { });
            hostInterop.OnFirmwareUpdateStarted += started.Add;
            hostInterop.OnFirmwareUpdateDone += done.Add;
        }

        public void Dispose()
        {
            server.Dispose();
        }

        [Fact]
        public void DeviceGetsTheVerifiedFirmwareOfBothParts()
        {
            TestEnvironment.PlugIn(simulation, "fp1.json");
            // The update reads what UpdatesInfoCache knows about the device, so the cache is
            // refreshed first.
            UpdatesInfoCache.RefreshFirmwareUpdateInfo(provider.GetDevice("FP-0001"));

            // The answer is the device JSON after the update, with new versions for both parts,
            // and each event is raised once for FP-0001.
            JObject device = JObject.Parse(hostInterop.UpdateFirmware("FP-0001"));
            Assert.Equal("2.0.0", (string)device["firmwareVersionFP"]);
            Assert.Equal("1.1.0", (string)device["firmwareVersionPP"]);
            Assert.Equal(new[] { "FP-0001" }, started);
            Assert.Equal(new[] { "FP-0001" }, done);
        }

        [Fact]
        public async Task DeviceRemovedDuringTheUpdateEndsIt()
        {
            string devicePath = TestEnvironment.PlugIn(simulation, "fp1.json");
            UpdatesInfoCache.RefreshFirmwareUpdateInfo(provider.GetDevice("FP-0001"));

            // A removal reported before the update notices it stops the update.
            Task<string> update = Task.Run(() => hostInterop.UpdateFirmware("FP-0001"));
            // The progress entry in the device file shows the update is running before the device
            // is taken away.
            Assert.True(TestEnvironment.WaitFor(() => File.ReadAllText(devicePath).Contains("firmwareUpdateProgress")));
            // A removal reported through HostInterop ends the update with ERROR_FWU_FAILED.
            hostInterop.RemoveDevice("FP-0001");
            Assert.Equal("ERROR_FWU_FAILED", (string)JObject.Parse(await update)["error"]["type"]);

            update = Task.Run(() => hostInterop.UpdateFirmware("FP-0001"));
            Assert.True(TestEnvironment.WaitFor(() => File.ReadAllText(devicePath).Contains("firmwareUpdateProgress")));
            // A device file that vanishes gives ERROR_DEVICE_NOT_FOUND instead, and both failed
            // updates still raise the done event.
            File.Delete(devicePath);
            Assert.Equal("ERROR_DEVICE_NOT_FOUND", (string)JObject.Parse(await update)["error"]["type"]);
            Assert.Equal(new[] { "FP-0001", "FP-0001" }, done);
        }

        [Fact]
        public void VerificationAcceptsOnlySignedFirmwareWithItsSignature()
        {
            string firmware = Path.Combine(server.Folder, "files", "dect-base-100-2.0.0.fw");
            string signature = firmware + ".sig";
            // A matching pair passes without throwing; every refusal is a SetupToolException whose
            // ApiErrorType names the cause.
            FirmwareVerification.VerifySignature(firmware, signature);

            string tampered = Path.Combine(simulation, "tampered.fw");
            // Changing one version string in the file is enough to break the signature.
            File.WriteAllText(tampered, File.ReadAllText(firmware).Replace("2.0.0", "2.0.1"));
            var refused = Assert.Throws<SetupToolException>(() => FirmwareVerification.VerifySignature(tampered, signature));
            Assert.Equal(SetupToolErrorType.ERROR_FWU_VERIFICATION_FAIL, refused.ApiErrorType);

            var missing = Assert.Throws<SetupToolException>(() => FirmwareVerification.VerifySignature(firmware, signature + ".missing"));
            Assert.Equal(SetupToolErrorType.ERROR_FWU_MISSING_SIGNATURE_FILE, missing.ApiErrorType);
        }
    }
}
