/*
 * Turns a DeviceMultiCallState into a short status label for display, reading its flags under the
 * state's own lock so they are seen as one consistent set.
 */
using System;

namespace SetupTool.CallControl
{
    public static class DeviceStatePresenter
    {
        public static String StateToString(DeviceMultiCallState state)
        {
            lock (state.SyncLock)
            {
                String str = String.Empty;

                // Ringing wins over every other flag; when neither Ringing nor InCall is set the
                // label stays empty, whatever Held and Muted say.
                if (state.Ringing)
                {
                    str = "Ringing";
                }
                else if (state.InCall)
                {
                    if (state.Held && state.Muted)
                    {
                        str = "On Hold (Muted)";
                    }
                    else if (state.Held)
                    {
                        str = "On Hold";
                    }
                    else if (state.Muted)
                    {
                        str = "In a Call (Muted)";
                    }
                    else
                    {
                        str = "In a Call";
                    }
                }

                return str;
            }
        }
    }
}
