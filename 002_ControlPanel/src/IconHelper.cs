using System;
using System.Runtime.InteropServices;

namespace Control_Panel
{
    /// <summary>
    /// The shell's jumbo (256x256) icon of a file: its index in the system image list, then that
    /// image as an icon handle, which the caller frees with Shell32.DestroyIcon.
    /// </summary>
    public static class IconHelper
    {
        private const int SHGFI_SYSICONINDEX = 0x4000;
        private const int SHIL_JUMBO = 0x4;
        private const int ILD_TRANSPARENT = 0x1;

        public static int GetIconIndex(string path)
        {
            var info = new Shell32.SHFILEINFO();
            Shell32.SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf(info), SHGFI_SYSICONINDEX);
            return info.iIcon;
        }

        public static IntPtr GetJumboIcon(int index)
        {
            // The IImageList that SHGetImageList returns is also the image list's handle.
            var iidImageList = new Guid("46EB5926-582E-4017-9FDF-E8998DAA0950");
            Marshal.ThrowExceptionForHR(Shell32.SHGetImageList(SHIL_JUMBO, ref iidImageList, out IntPtr imageList));
            return Shell32.ImageList_GetIcon(imageList, index, ILD_TRANSPARENT);
        }

        public static class Shell32
        {
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            public struct SHFILEINFO
            {
                public IntPtr hIcon;
                public int iIcon;
                public uint dwAttributes;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
            }

            [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
            public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

            [DllImport("shell32.dll", EntryPoint = "#727")]
            public static extern int SHGetImageList(int iImageList, ref Guid riid, out IntPtr ppv);

            [DllImport("comctl32.dll")]
            public static extern IntPtr ImageList_GetIcon(IntPtr himl, int i, int flags);

            [DllImport("user32.dll")]
            public static extern bool DestroyIcon(IntPtr hIcon);
        }
    }
}
