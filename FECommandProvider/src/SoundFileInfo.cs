using System.Runtime.InteropServices;

namespace FECommandProvider
{
    /// <summary>
    /// The sound API's file information (SNDFILEINFO): a sound file, its display name and the
    /// kind of sound.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public class SoundFileInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szPathName = "";
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szDisplayName = "";
        public SoundType sstType;
    }
}
