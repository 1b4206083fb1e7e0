/*
 * Declares a COM activation object for interop: a key-value attribute store keyed by GUIDs, plus
 * methods that create, shut down or detach the object it activates. Every method returns its
 * HRESULT as an int, so failures never throw and callers must test for negative codes. The
 * attribute methods are repeated here in the same order as IMFAttributes, because they must fill
 * the first vtable slots ahead of ActivateObject; dropping or reordering one would shift every
 * later call.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;

namespace SmartLabelManager
{
    [ComImport]
    [Guid("7FEE9E9A-4A89-47A6-899C-B6A53A70FB67")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFActivate
    {
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetItem(ref Guid guidKey, IntPtr pValue);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetItemType(ref Guid guidKey, out int pType);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CompareItem(ref Guid guidKey, int value, IntPtr pUnknown, out bool pbResult);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int Compare(IntPtr pTheirs, int MatchType, out bool pbResult);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetUINT32(ref Guid guidKey, out uint punValue);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetUINT64(ref Guid guidKey, out long punValue);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetDouble(ref Guid guidKey, out double pfValue);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetGUID(ref Guid guidKey, out Guid pguidValue);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetStringLength(ref Guid guidKey, out int pcchLength);
        /// <summary>
        /// cchBufSize should match the builder's capacity; size it from GetStringLength plus one
        /// for the terminator, or the call fails with a small buffer.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetString(ref Guid guidKey,
            [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pwszValue,
            int cchBufSize, out int pcchLength);
        /// <summary>
        /// The marshaler builds the managed string and frees the native copy, so no manual release
        /// is needed here.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetAllocatedString(ref Guid guidKey, [MarshalAs(UnmanagedType.LPWStr)] out string ppwszValue, out int pcchLength);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetBlobSize(ref Guid guidKey, out int pcbBlobSize);
        /// <summary>
        /// Call GetBlobSize first and pass an array at least that long; cbBufSize must not exceed
        /// the array length.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetBlob(ref Guid guidKey, [Out] byte[] pBuf, int cbBufSize, out int pcbBlobSize);
        /// <summary>
        /// The buffer comes back as a raw IntPtr, so the marshaler does not free it and releasing
        /// it falls to the caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetAllocatedBlob(ref Guid guidKey, out IntPtr ppBuf, out int pcbSize);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetUnknown(ref Guid guidKey, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out object ppv);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetItem(ref Guid guidKey, int value);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int DeleteItem(ref Guid guidKey);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int DeleteAllItems();
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetUINT32(ref Guid guidKey, uint unValue);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetUINT64(ref Guid guidKey, long unValue);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetDouble(ref Guid guidKey, double fValue);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetGUID(ref Guid guidKey, ref Guid guidValue);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetString(ref Guid guidKey, [In, MarshalAs(UnmanagedType.LPWStr)] string wszValue);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetBlob(ref Guid guidKey, [In] byte[] pBuf, int cbBufSize);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int SetUnknown(ref Guid guidKey, [In, MarshalAs(UnmanagedType.Interface)] object pUnknown);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int LockStore();
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int UnlockStore();
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetCount(out int pcItems);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int GetItemByIndex(int unIndex, out Guid pguidKey, IntPtr pValue);
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int CopyAllItems(IntPtr pDest);
        /// <summary>
        /// The created object arrives as a runtime callable wrapper for the interface named by
        /// riid.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int ActivateObject(ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out object ppv);
        /// <summary>
        /// Shuts down the activated object, while DetachObject lets go of it without shutting it
        /// down.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int ShutdownObject();
        [MethodImpl(MethodImplOptions.PreserveSig)]
        int DetachObject();
    }
}
