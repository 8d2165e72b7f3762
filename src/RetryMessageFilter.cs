/*
 * Implements the OLE message filter that COM consults on the registering thread when a call it
 * makes is rejected. Register installs a new instance and Revoke removes it; both discard the
 * filter they replace rather than restoring it.
 */
using System;
using System.Runtime.InteropServices;

namespace BrisaRel
{
    /// <summary>
    /// Retries calls that a busy COM server rejects for up to 30 seconds,
    /// rather than failing with "messagefilter_rejectedcall".
    /// </summary>
    internal sealed class RetryMessageFilter : IOleMessageFilter
    {
        private const int RetryWindowMs = 30000;

        public static void Register()
        {
            IOleMessageFilter previous;
            CoRegisterMessageFilter(new RetryMessageFilter(), out previous);
        }

        public static void Revoke()
        {
            IOleMessageFilter previous;
            CoRegisterMessageFilter(null, out previous);
        }

        public int HandleInComingCall(int callType, IntPtr taskCaller, int tickCount, IntPtr interfaceInfo)
        {
            return 0; // SERVERCALL_ISHANDLED
        }

        public int RetryRejectedCall(IntPtr taskCallee, int tickCount, int rejectType)
        {
            // tickCount is milliseconds since the call began. Returning 150 makes COM wait that
            // long and retry a retry-later rejection. Returning -1 cancels, so other rejections
            // and those after 30 seconds fail.
            return rejectType == 2 /* SERVERCALL_RETRYLATER */ && tickCount < RetryWindowMs ? 150 : -1;
        }

        public int MessagePending(IntPtr taskCallee, int tickCount, int pendingType)
        {
            return 2; // PENDINGMSG_WAITDEFPROCESS
        }

        [DllImport("ole32.dll")]
        private static extern int CoRegisterMessageFilter(IOleMessageFilter newFilter, out IOleMessageFilter oldFilter);
    }
}
