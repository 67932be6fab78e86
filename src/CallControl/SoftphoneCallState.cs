/*
 * Holds one call's flags as a softphone reports them. DeviceMultiCallState treats two states with
 * equal UID and Softphone as the same call. The copy constructor builds a separate state with the
 * same values.
 */
using Newtonsoft.Json;
using SetupTool.Softphones;

namespace SetupTool.CallControl
{
    /// <summary>
    /// One call of one softphone, as the softphone reports it.
    /// </summary>
    public class SoftphoneCallState
    {
        public string UID { get; set; }

        /// <summary>
        /// Softphone is left out of JSON, so a state made from JSON has no softphone until one is
        /// set.
        /// </summary>
        [JsonIgnore]
        public SoftphoneBase Softphone { get; set; }

        public bool Ringing { get; set; }
        public bool Outgoing { get; set; }
        public bool Held { get; set; }
        public bool Muted { get; set; }
        public bool Ended { get; set; }

        public SoftphoneCallState()
        {
        }

        public SoftphoneCallState(SoftphoneCallState callState)
        {
            UID = callState.UID;
            Softphone = callState.Softphone;
            Ringing = callState.Ringing;
            Outgoing = callState.Outgoing;
            Held = callState.Held;
            Muted = callState.Muted;
            Ended = callState.Ended;
        }
    }
}
