/*
 * Avaya one-X Agent as a softphone: all behaviour comes from AvayaSoftphone, given the client name
 * "onexagent" and this display name.
 */
using DeviceDataProvider;

namespace SetupTool.Softphones.Avaya
{
    public class AvayaOneXAgent : AvayaSoftphone
    {
        public const string SoftphoneName = @"Avaya one-X Agent";
        public override string Name => SoftphoneName;

        public AvayaOneXAgent(IDeviceDataProvider deviceDataProvider) : base(deviceDataProvider, "onexagent")
        {
        }
    }
}
