// Stand-in for the Skype for Business client SDK (a host program): the client's state is read from <sim>/lync.txt.
using System;
using System.IO;
using Stubs;

namespace Microsoft.Lync.Model
{
    public enum ClientState { Invalid, Uninitialized, SignedOut, SigningIn, SignedIn, SigningOut, ShuttingDown }

    public class ClientNotFoundException : Exception
    {
        public ClientNotFoundException(string message) : base(message)
        {
        }
    }

    public class LyncClient
    {
        private static string StatePath => Path.Combine(Simulation.Folder, "lync.txt");

        private LyncClient()
        {
        }

        public static LyncClient GetClient()
        {
            if (!File.Exists(StatePath))
            {
                throw new ClientNotFoundException($"No Lync or Skype for Business client is running ({StatePath} is missing).");
            }
            return new LyncClient();
        }

        public ClientState State
        {
            get
            {
                string text;
                try
                {
                    text = File.ReadAllText(StatePath).Trim();
                }
                catch (Exception e) when (e is FileNotFoundException || e is DirectoryNotFoundException)
                {
                    return ClientState.Invalid;
                }
                catch (IOException)
                {
                    return ClientState.Uninitialized;
                }
                return Enum.IsDefined(typeof(ClientState), text) ? (ClientState)Enum.Parse(typeof(ClientState), text) : ClientState.Uninitialized;
            }
        }
    }
}
