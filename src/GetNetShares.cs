/*
 * Calls NetShareEnum once at level 1, asking for every entry in a single buffer. It copies each
 * native record out of that buffer into a managed array, then releases the buffer with
 * NetApiBufferFree. A non-zero API result comes back as data rather than as an exception, so
 * callers tell failure apart by the first entry's name.
 */
using System;
using System.Runtime.InteropServices;

namespace Jellyfish_Connect
{
    /// <summary>
    /// Lists a server's shares with Netapi32.dll's NetShareEnum at level 1.
    /// </summary>
    public class GetNetShares
    {
        /// <summary>
        /// The value -1 is Win32's MAX_PREFERRED_LENGTH, which lets the API allocate as much as it
        /// needs, so all entries arrive in one call and resumeHandle is not looped on.
        /// </summary>
        private const int MAX_PREFERRED_LENGTH = -1;

        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetShareEnum(string serverName, int level, ref IntPtr bufPtr, int prefmaxlen, ref int entriesRead, ref int totalEntries, ref int resumeHandle);

        [DllImport("Netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);

        /// <summary>
        /// Field order and types follow the native SHARE_INFO_1 record. CharSet.Unicode reads the
        /// name and remark pointers as UTF-16 strings, and the struct's marshalled size sets the
        /// stride between records in the buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHARE_INFO_1
        {
            public string shi1_netname;
            public uint shi1_type;
            public string shi1_remark;

            public SHARE_INFO_1(string netname, uint type, string remark)
            {
                shi1_netname = netname;
                shi1_type = type;
                shi1_remark = remark;
            }
        }

        /// <summary>
        /// The shares of server (e.g. \\jellyfish\); on an error, a single entry whose
        /// shi1_netname holds ERROR and the code.
        /// </summary>
        public SHARE_INFO_1[] EnumNetShares(string server)
        {
            IntPtr buffer = IntPtr.Zero;
            int entriesRead = 0;
            int totalEntries = 0;
            int resumeHandle = 0;

            int result = NetShareEnum(server, 1, ref buffer, MAX_PREFERRED_LENGTH, ref entriesRead, ref totalEntries, ref resumeHandle);
            if (result != 0)
            {
                // For example, a result of 53 gives one entry named "ERROR=53" with type 0 and an
                // empty remark.
                return new[] { new SHARE_INFO_1("ERROR=" + result, 0, string.Empty) };
            }

            SHARE_INFO_1[] shares = new SHARE_INFO_1[entriesRead];
            // In a 64-bit process this is 24 bytes (an 8-byte pointer, a 4-byte uint plus 4 bytes
            // of padding, and an 8-byte pointer). In a 32-bit process it is 12 bytes.
            int size = Marshal.SizeOf(typeof(SHARE_INFO_1));
            for (int i = 0; i < entriesRead; i++)
            {
                // Record i starts at buffer + i * size; on 64-bit, record 2 starts at offset 48.
                shares[i] = (SHARE_INFO_1)Marshal.PtrToStructure(new IntPtr(buffer.ToInt64() + i * size), typeof(SHARE_INFO_1));
            }
            // This is safe only after the loop, because PtrToStructure has already copied each
            // string into managed memory.
            NetApiBufferFree(buffer);
            return shares;
        }
    }
}
