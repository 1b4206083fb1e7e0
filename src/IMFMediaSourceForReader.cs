/*
 * Declares the same interface ID and method layout as IMFMediaSource under another name, so a COM
 * object cast to either reaches the same native slots. All parameters are raw IntPtr values or
 * ints and every call returns an HRESULT, so reference counting, memory and error checks stay with
 * the caller.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace SmartLabelManager
{
    [ComImport]
    [Guid("279A808D-AEC7-40C8-9C6B-A6B492C78A66")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFMediaSourceForReader
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetEvent(IntPtr dwFlags, out IntPtr ppEvent);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int BeginGetEvent(IntPtr pCallback, IntPtr pState);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int EndGetEvent(IntPtr pResult, out IntPtr ppEvent);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int QueueEvent(int met, ref Guid guidExtendedType, int hrStatus, IntPtr pvValue);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetCharacteristics(out int pdwCharacteristics);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CreatePresentationDescriptor(IntPtr ppPresentationDescriptor);
        /// <summary>
        /// The descriptor, time format and start position are raw pointers, so a caller must keep
        /// their memory alive for the call.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Start(IntPtr pPresentationDescriptor, IntPtr pguidTimeFormat, IntPtr pvarStartPosition);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Stop();
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Pause();
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Shutdown();
    }
}
