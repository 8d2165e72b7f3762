/*
 * Declares the COM message filter interface so managed code can implement it. Each PreserveSig
 * method hands its int result straight to COM instead of turning failure codes into exceptions.
 * Reordering the methods would break calls, because an IUnknown ComImport interface maps methods
 * to slots by declaration order.
 */
using System;
using System.Runtime.InteropServices;

namespace BrisaRel
{
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("00000016-0000-0000-C000-000000000046")]
    internal interface IOleMessageFilter
    {
        [PreserveSig]
        int HandleInComingCall(int callType, IntPtr taskCaller, int tickCount, IntPtr interfaceInfo);
        [PreserveSig]
        int RetryRejectedCall(IntPtr taskCallee, int tickCount, int rejectType);
        [PreserveSig]
        int MessagePending(IntPtr taskCallee, int tickCount, int pendingType);
    }
}
