using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Jellyfish_Connect
{
    /// <summary>
    /// Maps and unmaps an SMB share on a drive letter with mpr.dll. A non-zero result throws a
    /// Win32Exception carrying the Windows error's message.
    /// </summary>
    public class NetworkDrive
    {
        private const int RESOURCETYPE_DISK = 1;
        private const int CONNECT_UPDATE_PROFILE = 0x1;
        private const int CONNECT_INTERACTIVE = 0x8;
        private const int CONNECT_PROMPT = 0x10;
        private const int CONNECT_CMD_SAVECRED = 0x1000;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NETRESOURCE
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2W(ref NETRESOURCE lpNetResource, string lpPassword, string lpUsername, int dwFlags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2W(string lpName, int dwFlags, bool fForce);

        /// <summary>Unmapping goes ahead even when files on the drive are open.</summary>
        public bool Force { get; set; }

        /// <summary>The mapping is remembered and restored at the next sign-in.</summary>
        public bool Persistent { get; set; }

        /// <summary>Drive as "Z:"; empty connects to the share without a letter.</summary>
        public string LocalDrive { get; set; }

        public bool PromptForCredentials { get; set; }

        /// <summary>UNC path, e.g. \\jellyfish\media.</summary>
        public string ShareName { get; set; }

        public bool SaveCredentials { get; set; }

        public void MapDrive()
        {
            NETRESOURCE resource = new NETRESOURCE
            {
                dwType = RESOURCETYPE_DISK,
                lpLocalName = string.IsNullOrEmpty(LocalDrive) ? null : LocalDrive,
                lpRemoteName = ShareName
            };

            int flags = 0;
            if (Persistent) flags |= CONNECT_UPDATE_PROFILE;
            if (PromptForCredentials) flags |= CONNECT_INTERACTIVE | CONNECT_PROMPT;
            if (SaveCredentials) flags |= CONNECT_CMD_SAVECRED;

            int result = WNetAddConnection2W(ref resource, null, null, flags);
            if (result != 0)
            {
                throw new Win32Exception(result);
            }
        }

        public void UnMapDrive()
        {
            int result = WNetCancelConnection2W(LocalDrive, Persistent ? CONNECT_UPDATE_PROFILE : 0, Force);
            if (result != 0)
            {
                throw new Win32Exception(result);
            }
        }
    }
}
