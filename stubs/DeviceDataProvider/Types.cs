// Stand-in for the headset hardware layer's types (enums, event arguments, device data and interface).
using System;
using System.Collections.Generic;

namespace DeviceDataProvider
{
    public enum AudioDeviceType { input, output }

    public enum HeadsetEventType
    {
        HS_EVENT_PHONE_OFFHOOK, HS_EVENT_PHONE_ONHOOK, HS_EVENT_HOOK, HS_EVENT_MUTE, HS_EVENT_UNMUTE,
        HS_EVENT_FLASH, HS_EVENT_UNFLASH, HS_EVENT_REQUEST_PRIMARY_ACTIVE, HS_EVENT_HOLDCALL_OR_ENDCONS_OR_SWAPHOLD,
        HS_EVENT_ENDCALL_OR_ACCEPTCALL, HS_EVENT_ACCEPT_RINGING_CALL, HS_EVENT_REQUEST_SMART_CHG,
        HS_EVENT_REQUEST_SMART_WIRE_REMOVED
    }

    public enum ConfigMessageType { configurationLocked, configurationUnlocked, batteryLowAlarm, settingsChanged }

    public enum HeadsetStatusEventType { switch_on, switch_off }

    public class UsbDeviceEventArgs : EventArgs
    {
        public string serialKey { get; set; }
    }

    public class CallControlMessageArgs : EventArgs
    {
        public string serialKey { get; set; }
        public HeadsetEventType hsEvent { get; set; }
    }

    public class ConfigMessageArgs : EventArgs
    {
        public string serialKey { get; set; }
        public ConfigMessageType hsMessage { get; set; }
    }

    public class UpdateHeadsetStatusMessageArgs : EventArgs
    {
        public string serialKey { get; set; }
        public HeadsetStatusEventType hsEvent { get; set; }
    }

    public class DeviceLite
    {
        public string serialKey { get; set; }
    }

    public class Device
    {
        public string serialKeyFP { get; set; }
        public string serialNumberFP { get; set; }
        public string modelNameFP { get; set; }
        public string firmwareVersionFP { get; set; }
        public string modelNamePP { get; set; }
        public string firmwareVersionPP { get; set; }
    }

    public class Registration
    {
        public string IPUI { get; set; }
        public bool isConnected { get; set; }
    }

    public class DeviceSettings
    {
        public int? ringerVolume { get; set; }
        public int? speakerVolume { get; set; }
        public bool? autoAnswer { get; set; }
        public string language { get; set; }
    }

    public interface IDeviceDataProvider
    {
        event EventHandler<UsbDeviceEventArgs> OnDeviceInserted;
        event EventHandler<UsbDeviceEventArgs> OnDeviceRemoved;
        event EventHandler<CallControlMessageArgs> OnCallControlMessage;
        event EventHandler<ConfigMessageArgs> OnConfigMessage;
        event EventHandler<UpdateHeadsetStatusMessageArgs> OnUpdateHeadsetStatusMessage;
        List<DeviceLite> GetDevicesLite();
        List<Device> GetDevices();
        Device GetDevice(string serialKey);
        List<Registration> GetRegistrations(string serialKey);
        DeviceSettings GetSettings(string serialKey);
        void UpdateSettings(string serialKey, DeviceSettings settings);
        void InformHsSetupToolStarted(string serialKey);
        void SetCallState(string serialKey, bool ringing, bool inCall, bool held, bool muted);
        string GetSerialKeyFromFriendlyName(string friendlyName, AudioDeviceType type);
        void UpdateFirmware(string serialKey, string firmwarePath);
        void StopFirmwareUpdate(string serialKey);
    }
}
