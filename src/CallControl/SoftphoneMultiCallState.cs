using System.Collections.Generic;

namespace SetupTool.CallControl
{
    /// <summary>
    /// All calls of a softphone at once; it replaces the device's call list instead of updating one
    /// call.
    /// </summary>
    public class SoftphoneMultiCallState : SoftphoneCallState
    {
        public List<SoftphoneCallState> CallStates { get; set; } = new List<SoftphoneCallState>();
    }
}
