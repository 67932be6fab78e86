/*
 * Drives call control through the simulated device folder. A device is plugged in from a sample,
 * headset buttons are appended to its events file, and each test waits for the device's state text
 * or its JSON files to change. Other tests check the DeviceMultiCallState rules directly, check
 * that a softphone enabled again runs only one polling worker, and check that headset events reach
 * only the softphone whose device serial key they carry. Dispose disables every softphone in the
 * list so none keeps running into the next test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using DeviceDataProvider;
using Newtonsoft.Json.Linq;
using SetupTool.CallControl;
using SetupTool.Softphones;
using SetupTool.Softphones.Avaya;
using Xunit;

namespace SetupTool.Tests
{
    public class CallControlTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor, so SETUPTOOL_SIM already points at the
        /// new folder when the provider is created.
        /// </summary>
        private readonly string simulation = TestEnvironment.NewSimulation();
        private readonly string devicePath;
        private readonly HsDeviceDataProvider provider;
        private readonly DeviceStatesList deviceStatesList;
        private readonly SoftphonesList softphonesList;

        public CallControlTests()
        {
            // The fp1.json sample is the device with serial key "FP-0001" used throughout.
            devicePath = TestEnvironment.PlugIn(simulation, "fp1.json");
            provider = new HsDeviceDataProvider();
            deviceStatesList = new DeviceStatesList(provider);
            softphonesList = new SoftphonesList(provider, deviceStatesList);
        }

        public void Dispose()
        {
            softphonesList.DisableAll(true);
        }

        /// <summary>
        /// The state text shown to the user; it is an empty string when there is no call.
        /// </summary>
        private string DeviceState => DeviceStatePresenter.StateToString(deviceStatesList.Get("FP-0001"));

        [Fact]
        public void CallIsTakenAndEndedFromTheHeadset()
        {
            string client = Path.Combine(simulation, "avaya-equinox.json");
            // The client file holds one ringing call and an audio device name that the test
            // expects to tie the call to FP-0001.
            File.WriteAllText(client, "{\"audioDevice\":\"Headset Earphone (DECT Base 100)\",\"calls\":[{\"id\":\"7\",\"state\":\"Ringing\"}]}");
            var equinox = new AvayaEquinox(provider);
            softphonesList.Register(equinox);
            Assert.True(TestEnvironment.WaitFor(() => DeviceState == "Ringing"));

            // Off-hook answers the call: the client file then shows it as Established, and
            // callState.inCall in the device file is true.
            TestEnvironment.Press(devicePath, "HS_EVENT_PHONE_OFFHOOK");
            Assert.True(TestEnvironment.WaitFor(() => DeviceState == "In a Call"));
            Assert.Contains("Established", File.ReadAllText(client));
            Assert.True((bool)JObject.Parse(File.ReadAllText(devicePath))["callState"]["inCall"]);

            // Hook ends the call, so the state text empties and the client's calls array is
            // cleared.
            TestEnvironment.Press(devicePath, "HS_EVENT_HOOK");
            Assert.True(TestEnvironment.WaitFor(() => DeviceState == ""));
            Assert.Empty((JArray)JObject.Parse(File.ReadAllText(client))["calls"]);

            // The client quits and starts again with a call ringing; the device it used last is
            // still set, as when the quit is seen before the client's audio device goes.
            File.Delete(client);
            // The test waits until the softphone has seen the client go before it sets the key and
            // writes the client file again.
            Assert.True(TestEnvironment.WaitFor(() => !equinox.Connected));
            equinox.ActiveDeviceSerialKey = "FP-0001";
            File.WriteAllText(client, "{\"audioDevice\":\"Headset Earphone (DECT Base 100)\",\"calls\":[{\"id\":\"9\",\"state\":\"Ringing\"}]}");
            Assert.True(TestEnvironment.WaitFor(() => DeviceState == "Ringing"));
        }

        private static SoftphoneCallState Call(string uid, bool ringing = false, bool held = false)
        {
            return new SoftphoneCallState { UID = uid, Ringing = ringing, Held = held };
        }

        [Fact]
        public void DeviceMultiCallStateRules()
        {
            // This state object is the one kept by deviceStatesList, so UpdateState also writes
            // callState into the device file.
            DeviceMultiCallState state = deviceStatesList.Get("FP-0001");
            // With no calls, EndAndAccept hands back call states whose UID is null, not null
            // references.
            state.EndAndAccept(out SoftphoneCallState noneToEnd, out SoftphoneCallState noneToAccept);
            Assert.Null(noneToEnd.UID);
            Assert.Null(noneToAccept.UID);

            SoftphoneCallState held = Call("1", held: true), ringing = Call("2", ringing: true), talking = Call("3");
            state.UpdateState(held);
            state.UpdateState(ringing);
            // For GetFirstByPriority(false), a ringing call ranks above a held one, and a talking
            // call ranks above a ringing one. The text still reads "Ringing", and the device file
            // reports ringing and inCall while held is false.
            Assert.Same(ringing, state.GetFirstByPriority(false));
            state.UpdateState(talking);
            Assert.Same(talking, state.GetFirstByPriority(false));
            Assert.Equal("Ringing", DeviceStatePresenter.StateToString(state));
            JToken sent = JObject.Parse(File.ReadAllText(devicePath))["callState"];
            Assert.True((bool)sent["ringing"] && (bool)sent["inCall"] && !(bool)sent["held"]);

            // RejectCall, SwapCalls and EndAndAccept only pick the calls to act on. All three
            // calls stay in the state, which is why the later picks still find them.
            state.RejectCall(out SoftphoneCallState rejected);
            Assert.Same(ringing, rejected);
            state.SwapCalls(out SoftphoneCallState toHold, out SoftphoneCallState toResume);
            Assert.Same(talking, toHold);
            Assert.Same(held, toResume);
            state.EndAndAccept(out SoftphoneCallState toEnd, out SoftphoneCallState toAccept);
            Assert.Same(talking, toEnd);
            Assert.Same(ringing, toAccept);

            state.EndHeldCall(held);
            // Updates are matched by UID, which the copy constructor keeps. Ending "3" and
            // answering "2" muted leaves one active call, shown as "In a Call (Muted)".
            state.UpdateState(new SoftphoneCallState(talking) { Ended = true });
            state.UpdateState(new SoftphoneCallState(ringing) { Ringing = false, Muted = true });
            Assert.Equal("In a Call (Muted)", DeviceStatePresenter.StateToString(state));
            Assert.Single(state.ActiveCalls);

            // RestoreState replaces the calls. The ended call "5" does not count, so only held
            // call "4" shapes the text.
            state.RestoreState(new List<SoftphoneCallState> { Call("4", held: true), new SoftphoneCallState { UID = "5", Ended = true } });
            Assert.Equal("On Hold", DeviceStatePresenter.StateToString(state));

            // A reset clears the text and writes held false back to the device file.
            state.ResetStateToDefault();
            Assert.Equal("", DeviceStatePresenter.StateToString(state));
            Assert.False((bool)JObject.Parse(File.ReadAllText(devicePath))["callState"]["held"]);
        }

        /// <summary>
        /// Records each event it is sent as "type uid". Report passes a call state on to the device
        /// named by its own ActiveDeviceSerialKey.
        /// </summary>
        private class RecordingSoftphone : SoftphoneBase
        {
            public readonly List<string> Sent = new List<string>();
            public override string Name => "Recording phone";
            public override USBInterfaceType USBInterfaceType => USBInterfaceType.HIDAPI;

            protected override void ConnectToSoftphone()
            {
                Thread.Sleep(50);
            }

            public override void SendEventToSoftphone(SoftphoneEventType eventType, string uid)
            {
                Sent.Add(eventType + " " + uid);
            }

            public void Report(SoftphoneCallState callState)
            {
                UpdateMultiCallDeviceState(ActiveDeviceSerialKey, callState);
            }
        }

        /// <summary>
        /// Counts each start of ConnectToSoftphone; every pass blocks for three seconds.
        /// </summary>
        private class SlowSoftphone : SoftphoneBase
        {
            public int Passes;
            public override string Name => "Slow phone";
            public override USBInterfaceType USBInterfaceType => USBInterfaceType.HIDAPI;

            protected override void ConnectToSoftphone()
            {
                Interlocked.Increment(ref Passes);
                // Longer than Disable waits for the worker.
                Thread.Sleep(3000);
            }
        }

        [Fact]
        public void SoftphoneEnabledAgainIsPolledByOneWorker()
        {
            var softphone = new SlowSoftphone();
            // The first Enable starts pass 1. Disable returns while that worker is still asleep,
            // and the second Enable starts pass 2. A third pass would mean the disabled first
            // worker polled again after waking.
            softphone.Enable();
            Thread.Sleep(100);
            softphone.Disable();
            softphone.Enable();
            try
            {
                // The first worker wakes up in this second; it must not poll again.
                Thread.Sleep(2000);
                Assert.Equal(2, softphone.Passes);
            }
            finally
            {
                // Disabling in finally stops the second worker even when the assert fails.
                softphone.Disable(true);
            }
        }

        [Fact]
        public void HeadsetEventsReachOnlyTheSoftphoneOfTheirCall()
        {
            // Two softphones on different serial keys; every press below carries FP-0001.
            var softphone = new RecordingSoftphone { ActiveDeviceSerialKey = "FP-0001" };
            var otherSoftphone = new RecordingSoftphone { ActiveDeviceSerialKey = "FP-0002" };
            softphonesList.Register(softphone);
            softphonesList.Register(otherSoftphone);
            // The provider's event handler is private, so it is invoked by reflection with the
            // provider as sender, as the event would call it.
            MethodInfo onHeadsetEvent = typeof(SoftphonesList).GetMethod("DeviceDataProvider_OnCallControlMessage", BindingFlags.NonPublic | BindingFlags.Instance);
            void Press(HeadsetEventType hsEvent) => onHeadsetEvent.Invoke(softphonesList, new object[] { provider, new CallControlMessageArgs { serialKey = "FP-0001", hsEvent = hsEvent } });

            // Off-hook with no call on the device sends nothing to the softphone.
            Press(HeadsetEventType.HS_EVENT_PHONE_OFFHOOK);
            Assert.Empty(softphone.Sent);

            // After outgoing call "9" is reported, only mute produces an event (MuteOn for "9").
            // Smart-charge and flash send nothing, and the softphone on FP-0002 receives nothing.
            softphone.Report(new SoftphoneCallState { UID = "9", Softphone = softphone, Outgoing = true });
            Press(HeadsetEventType.HS_EVENT_REQUEST_SMART_CHG);
            Press(HeadsetEventType.HS_EVENT_FLASH);
            Press(HeadsetEventType.HS_EVENT_MUTE);
            Assert.Equal(new[] { "MuteOn 9" }, softphone.Sent);
            Assert.Empty(otherSoftphone.Sent);
        }
    }
}
