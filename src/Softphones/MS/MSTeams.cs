/*
 * Polls every five seconds for a running Teams process under either of two process names, and
 * turns changes into connect and disconnect events. Each event is raised only when the Connected
 * flag differs from what the process list shows. The SoftphoneBase worker calls ConnectToSoftphone
 * in a loop, and the sleep here sets its pace.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace SetupTool.Softphones.MS
{
    internal class MSTeams : SoftphoneBase
    {
        private const string OLD_PROCESS_NAME = @"Teams";
        private const string PROCESS_NAME = @"ms-teams";

        public const string SoftphoneName = @"Microsoft Teams";
        public override string Name => SoftphoneName;
        public override USBInterfaceType USBInterfaceType => USBInterfaceType.HIDAPI;

        protected override void ConnectToSoftphone()
        {
            try
            {
                List<string> processNames = new List<string>
                {
                    PROCESS_NAME, OLD_PROCESS_NAME
                };
                Process[] processFound = processNames.SelectMany(Process.GetProcessesByName).ToArray();

                if (processFound.Length > 0 && !Connected)
                {
                    RaiseConnectedEvent();
                }
                else if (processFound.Length == 0 && Connected)
                {
                    RaiseDisconnectedEvent();
                }
            }
            catch
            {
                // A failed process query counts as the process being gone, so a connected
                // softphone reports a disconnect.
                if (Connected) RaiseDisconnectedEvent();
            }
            finally
            {
                // Shutdown skips the wait so the worker's last pass can end within the join in
                // Disable.
                if (!ShutDownMode)
                {
                    Thread.Sleep(5000);
                }
            }
        }

        protected override void BeforeStayingConnectedStopped()
        {
            RaiseDisconnectedEvent();
        }
    }
}
