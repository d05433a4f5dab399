/*
 * Declares Win32 structures and imports for named file mappings (create, map, unmap, close, query
 * a handle) and for building security descriptors. Structures are laid out sequentially so their
 * fields line up with the native layouts. Imports marked SetLastError let callers read a failure
 * code through Marshal.GetLastWin32Error right after the call.
 */
using System;
using System.Runtime.InteropServices;
namespace TELVAREX
{
    static class ApiHelper
    {
        /// <summary>
        /// Mirrors the absolute-format native descriptor: a revision byte, a reserved byte, control
        /// flags, then owner, group, SACL and DACL pointers. InitializeSecurityDescriptor fills it
        /// in place through its ref parameter.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_DESCRIPTOR
        {
            public Byte Revision;
            public Byte Sbz1;
            public UInt16 Control;
            public IntPtr Owner;
            public IntPtr Group;
            public IntPtr Sacl;
            public IntPtr Dacl;
        }

        /// <summary>
        /// The native side expects nLength to be this structure's size, such as Marshal.SizeOf of
        /// it. bInheritHandle is a Win32 BOOL, so any nonzero value makes the handle inheritable.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_ATTRIBUTES
        {
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public int bInheritHandle;
        }

        /// <summary>
        /// Copies the descriptor into a new unmanaged block, so later changes to the managed struct
        /// are not seen there. The block belongs to the caller until it is freed with
        /// Marshal.FreeHGlobal.
        /// </summary>
        public static IntPtr VarPtr(SECURITY_DESCRIPTOR sd)
        {
            IntPtr pointer = Marshal.AllocHGlobal(Marshal.SizeOf(sd));
            Marshal.StructureToPtr(sd, pointer, false);
            return pointer;
        }

        /// <summary>
        /// Forwards to the ANSI entry point, which marshals the name as an ANSI string. The handle
        /// comes back as an int.
        /// </summary>
        public static int CreateFileMapping(IntPtr hFile, ref SECURITY_ATTRIBUTES lpAttributes, int flProtect, int dwMaximumSizeHigh, int dwMaximumSizeLow, ref String lpName)
        {
            return CreateFileMappingA(hFile, ref lpAttributes, flProtect, dwMaximumSizeHigh, dwMaximumSizeLow, lpName);
        }

        [DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = true)]
        static extern int CreateFileMappingA(IntPtr hFile, ref SECURITY_ATTRIBUTES lpAttributes, int flProtect, int dwMaximumSizeHigh, int dwMaximumSizeLow, String lpName);

        /// <summary>
        /// A zero byte count maps the whole mapping object from the given offset.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        public static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject, int dwDesiredAccess, int dwFileOffsetHigh, int dwFileOffsetLow, IntPtr dwNumberOfBytesToMap);

        [DllImport("kernel32", SetLastError = true)]
        public static extern Boolean UnmapViewOfFile(IntPtr lpBaseAddress);

        [DllImport("kernel32", SetLastError = true)]
        public static extern Boolean CloseHandle(IntPtr hObject);

        [DllImport("kernel32", SetLastError = true)]
        public static extern Boolean GetHandleInformation(IntPtr hObject, out uint lpdwFlags);

        [DllImport("kernel32")]
        public static extern uint GetLastError();

        [DllImport("advapi32", SetLastError = true)]
        public static extern Int32 InitializeSecurityDescriptor(ref SECURITY_DESCRIPTOR pSecurityDescriptor, uint dwRevision);

        [DllImport("advapi32", SetLastError = true)]
        public static extern Int32 SetSecurityDescriptorDacl(ref SECURITY_DESCRIPTOR pSecurityDescriptor, int bDaclPresent, IntPtr pDacl, int bDaclDefaulted);

        /// <summary>
        /// Binds to the ANSI entry point. On success the system allocates the returned
        /// self-relative descriptor, which the caller releases with LocalFree.
        /// </summary>
        [DllImport("advapi32", EntryPoint = "ConvertStringSecurityDescriptorToSecurityDescriptorA", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern Int32 ConvertStringSecurityDescriptorToSecurityDescriptor(String StringSecurityDescriptor, uint StringSDRevision, ref IntPtr SecurityDescriptor, ref Int32 SecurityDescriptorSize);

        [DllImport("advapi32", SetLastError = true)]
        public static extern Int32 GetSecurityDescriptorSacl(IntPtr pSecurityDescriptor, ref Int32 lpbSaclPresent, ref IntPtr pSacl, ref Int32 lpbSaclDefaulted);

        [DllImport("advapi32", SetLastError = true)]
        public static extern Int32 SetSecurityDescriptorSacl(ref SECURITY_DESCRIPTOR pSecurityDescriptor, int bSaclPresent, IntPtr pSacl, int bSaclDefaulted);
    }
}
