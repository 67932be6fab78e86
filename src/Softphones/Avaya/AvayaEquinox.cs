/*
 * Avaya Equinox as a softphone: all behaviour comes from AvayaSoftphone, given the client name
 * "equinox" and this display name.
 */
using DeviceDataProvider;

namespace SetupTool.Softphones.Avaya
{
    public class AvayaEquinox : AvayaSoftphone
    {
        public const string SoftphoneName = @"Avaya Equinox";
        public override string Name => SoftphoneName;

        public AvayaEquinox(IDeviceDataProvider deviceDataProvider) : base(deviceDataProvider, "equinox")
        {
        }
    }
}
