namespace SetupTool.Softphones
{
    /// <summary>
    /// How a softphone hears about the headset: through its HID interface, or through the
    /// softphone's own client API that this application drives.
    /// </summary>
    public enum USBInterfaceType
    {
        HIDAPI,
        SoftphoneAPI
    }
}
