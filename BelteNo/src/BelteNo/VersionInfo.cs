/*
 * Holds plain records of widget and plugin details and reads a file's version number through the
 * version APIs in coredll. VersionInfo.Get fills a caller-supplied instance from the file's fixed
 * version block, and PInfo adds an assembly name and type to those version fields.
 */
using System;
using System.Xml.Serialization;
using System.Runtime.InteropServices;

namespace BelteNo
{
    public class WInfo
    {
        public string IconFile;
        public string WidgetFile;
        public string Version;
        public string Configurator;
        public string FriendlyName;
    }

    public class VersionInfo
    {
        public int Major;
        public int Minor;
        public int Build;

        [DllImport("coredll", SetLastError = true)]
        private static extern bool GetFileVersionInfo(string filename, Int32 handle, Int32 len,
            IntPtr buffer);
        [DllImport("coredll", SetLastError = true)]
        private static extern Int32 GetFileVersionInfoSize(string filename, ref Int32 handle);
        [DllImport("coredll", SetLastError = true)]
        private static extern bool VerQueryValue(IntPtr buffer, string subblock,
            ref IntPtr blockbuffer, ref Int32 len);

        /// <summary>
        /// Returns false and leaves v untouched when the size query gives zero or either native
        /// call fails; v must be non-null.
        /// </summary>
        public static bool Get(string fileName, VersionInfo v)
        {
            byte[] subBlock;
            Int32 handle = 0;
            Int32 len = 0;

            Int32 size = GetFileVersionInfoSize(fileName, ref handle);

            IntPtr pBlock = IntPtr.Zero;

            if (size > 0)
            {
                IntPtr buffer = Marshal.AllocHGlobal(size);

                if (GetFileVersionInfo(fileName, handle, size, buffer) == false)
                {
                    Marshal.FreeHGlobal(buffer);
                    return false;
                }

                // The root subblock, a single backslash, yields the fixed-size VS_FIXEDFILEINFO
                // structure with pBlock pointing inside buffer, so the copy must happen before
                // buffer is freed.
                if (VerQueryValue(buffer, "\\", ref pBlock, ref len) == false)
                {
                    Marshal.FreeHGlobal(buffer);
                    return false;
                }

                // copy the fixed version block
                subBlock = new byte[len];
                Marshal.Copy(pBlock, subBlock, 0, len);
                // release the memory we allocated
                Marshal.FreeHGlobal(buffer);

                // The file version sits as two 32-bit values at offsets 8 and 12. Read
                // little-endian, offset 10 is the major part, offset 8 the minor part, and offset
                // 14 the third part, used here as the build.
                v.Major = BitConverter.ToUInt16(subBlock, 10);
                v.Minor = BitConverter.ToUInt16(subBlock, 8);
                v.Build = BitConverter.ToUInt16(subBlock, 14);

                return true;
            }

            return false;
        }

        public override string ToString()
        {
            // For example, Major 2, Minor 1 and Build 30 give "2.1 Build 30".
            return Major.ToString() + "." + Minor.ToString() + " Build " + Build.ToString();
        }
    }

    public class PInfo : VersionInfo
    {
        public string AssemblyDll;
        public string Type;
    }
}
