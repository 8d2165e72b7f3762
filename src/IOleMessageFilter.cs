using System.Runtime.InteropServices;

namespace BrisaRel
{
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("00000016-0000-0000-C000-000000000046")]
    internal interface IOleMessageFilter
    {
        [PreserveSig]
        int HandleInComingCall(int callType, nint taskCaller, int tickCount, nint interfaceInfo);
        [PreserveSig]
        int RetryRejectedCall(nint taskCallee, int tickCount, int rejectType);
        [PreserveSig]
        int MessagePending(nint taskCallee, int tickCount, int pendingType);
    }
}
