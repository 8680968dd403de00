/*
 * Checks a file's Authenticode signature with WinVerifyTrust, either by path alone or by path plus
 * the handle of an open FileStream. Both overloads end in VerifyCore, which places the file-info
 * and trust-data structures and the path in unmanaged memory, runs the verify call, and in every
 * case issues a closing call and frees both buffers. Off Windows every overload returns false.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace DallaRen.Installer
{
    public static class NativeSignature
    {
        internal const bool HandleBoundAuthenticode = true;
        public static bool HandleBound => HandleBoundAuthenticode;
        /// <summary>
        /// Field order and widths must match the native file-info structure exactly, because it is
        /// copied into unmanaged memory field by field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct FileInfo
        {
            public uint Size;
            public IntPtr Path;
            public IntPtr File;
            public IntPtr Subject;
        }
        /// <summary>
        /// Passed by reference to WinVerifyTrust; the same instance is reused for the closing call,
        /// so its State field must survive between the two calls.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct TrustData
        {
            public uint Size;
            public IntPtr Policy;
            public IntPtr Sip;
            public uint UI;
            public uint Revocation;
            public uint Union;
            public IntPtr File;
            public uint StateAction;
            public IntPtr State;
            public IntPtr URL;
            public uint Flags;
            public uint Context;
        }
        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);
        public static bool Verify(string path)
        {
            return VerifyCore(path, IntPtr.Zero);
        }
        public static bool Verify(FileStream stream, string path)
        {
            if (!OperatingSystem.IsWindows()) return false;
            SafeFileHandle? handle = stream?.SafeFileHandle;
            if (handle is null || handle.IsInvalid || handle.IsClosed) return false;
            bool referenced = false;
            try
            {
                // The added reference keeps the handle from being closed or reused while the
                // native call holds its raw value; it is released only if the add succeeded.
                handle.DangerousAddRef(ref referenced);
                if (!referenced) return false;
                return VerifyCore(path, handle.DangerousGetHandle());
            }
            finally
            {
                if (referenced)
                {
                    handle.DangerousRelease();
                }
                // Keeps the stream reachable until verification ends so its finalizer cannot close
                // the handle mid-call.
                GC.KeepAlive(stream);
            }
        }
        private static bool VerifyCore(string path, IntPtr fileHandle)
        {
            if (!OperatingSystem.IsWindows()) return false;
            // The full path is used so the result does not depend on the current directory.
            IntPtr pathBuffer = Marshal.StringToCoTaskMemUni(Path.GetFullPath(path));
            IntPtr information = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());
            Guid action = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
            var data = new TrustData
            {
                Size = (uint)Marshal.SizeOf<TrustData>(),
                UI = 2,
                Union = 1,
                File = information,
                StateAction = 1,
                Flags = 0x00001000
            };
            try
            {
                Marshal.StructureToPtr(new FileInfo
                {
                    Size = (uint)Marshal.SizeOf<FileInfo>(),
                    Path = pathBuffer,
                    File = fileHandle
                }, information, false);
                // Only a return of zero counts as a valid signature; every nonzero status yields
                // false.
                return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
            }
            finally
            {
                // The closing call runs even when verification failed or threw, releasing the
                // state the verify call stored in data; only then are the buffers it references
                // freed.
                data.StateAction = 2;
                WinVerifyTrust(IntPtr.Zero, ref action, ref data);
                Marshal.FreeHGlobal(information);
                Marshal.FreeCoTaskMem(pathBuffer);
            }
        }
    }
}
