/*
 * Watches the Lync / Skype for Business client and reports connected only while it is signed in,
 * checking every five seconds from the SoftphoneBase worker loop. A client object is fetched when
 * there is none or its state is Invalid, and is reused otherwise. Any exception, or stopping the
 * loop, raises a disconnect and drops the client.
 */
using System.Threading;
using Microsoft.Lync.Model;

namespace SetupTool.Softphones.MS
{
    public class Skype4Business : SoftphoneBase
    {
        public const string SoftphoneName = @"Microsoft Lync & Skype for Business";
        public override string Name => SoftphoneName;
        public override USBInterfaceType USBInterfaceType => USBInterfaceType.HIDAPI;

        private LyncClient client = null;

        protected override void ConnectToSoftphone()
        {
            try
            {
                if (client == null || client.State == ClientState.Invalid)
                {
                    client = LyncClient.GetClient();
                }

                var state = client.State;
                // Events fire only on transitions: signed in while not yet connected, or any other
                // state while connected.
                if (state == ClientState.SignedIn && !Connected)
                {
                    RaiseConnectedEvent();
                }
                else if (state != ClientState.SignedIn && Connected)
                {
                    RaiseDisconnectedEvent();
                }
            }
            catch
            {
                if (Connected)
                {
                    RaiseDisconnectedEvent();
                }
                // Drops the client after any failure, so the next pass fetches a new one.
                client = null;
            }
            finally
            {
                if (!ShutDownMode)
                {
                    Thread.Sleep(5000);
                }
            }
        }

        protected override void BeforeStayingConnectedStopped()
        {
            RaiseDisconnectedEvent();
            client = null;
        }
    }
}
