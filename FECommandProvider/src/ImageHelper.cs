/*
 * Scales an image file to a requested pixel size, either through the Windows imaging COM factory
 * or through ordinary GDI+ drawing, and declares the COM interfaces, enums and struct that this
 * interop needs. ImageHelper.Resize picks the path from the file's extension and size. It loads
 * the image, draws it stretched into a new Bitmap of the target size, and releases the factory and
 * image it obtained. The caller owns the returned Bitmap.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.IO;

namespace FECommandProvider {
    #region ImagingFactory definitions
    /// <summary>
    /// The interface derives from IUnknown only, so calls are bound by vtable slot and the methods
    /// must stay in this order; reordering them would call the wrong native method.
    /// </summary>
    [ComImport]
    [Guid("327ABDA9-072B-11D3-9D7B-0000F81EF32E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IImage
    {
        uint GetPhysicalDimension(out Size size);
        uint GetImageInfo(out ImageInfo info);
        uint SetImageFlags(uint flags);
        uint Draw(IntPtr hdc, ref Rectangle dstRect, IntPtr p);
        uint PushIntoSink();
        uint GetThumbnail(uint thumbWidth, uint thumbHeight, out IImage thumbImage);
    };

    /// <summary>
    /// The same slot-order rule as IImage applies here; these methods return IntPtr or int rather
    /// than a uint status.
    /// </summary>
    [ComImport]
    [Guid("327ABDAA-072B-11D3-9D7B-0000F81EF32E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IBitmapImage
    {
        IntPtr GetPixelFormatID();
        IntPtr GetSize(out Size size);
        IntPtr LockBits(Rectangle rect, uint flags, PixelFormatID pixelFormat, IntPtr lockedBitmapData);
        IntPtr UnlockBits(IntPtr lockedBitmapData);
        int GetPalete();
        int SetPalete();
    };

    public enum BufferDisposalFlag
    {
        BufferDisposalFlagNone = 0,
        BufferDisposalFlagGlobalFree,
        BufferDisposalFlagCoTaskMemFree,
        BufferDisposalFlagUnmapView
    }
    public enum InterpolationHint
    {
        InterpolationHintDefault = 0,
        InterpolationHintNearestNeighbor,
        InterpolationHintBilinear,
        InterpolationHintAveraging,
        InterpolationHintBicubic
    }
    /// <summary>
    /// Each concrete format packs an ordinal in the low byte, the bits per pixel in the next byte
    /// and flag bits above; for example PixelFormat24bppRGB is 8 | (24 &lt;&lt; 8) | 0x20000 =
    /// 0x21808.
    /// </summary>
    public enum PixelFormatID
    {
        PixelFormatIndexed = 0x00010000, // Indexes into a palette
        PixelFormatGDI = 0x00020000, // Is a GDI-supported format
        PixelFormatAlpha = 0x00040000, // Has an alpha component
        PixelFormatPAlpha = 0x00080000, // Pre-multiplied alpha
        PixelFormatExtended = 0x00100000, // Extended color 16 bits/channel
        PixelFormatCanonical = 0x00200000,

        /// <summary>
        /// Undefined and DontCare share the value 0, so converting 0 back to a name can yield
        /// either one.
        /// </summary>
        PixelFormatUndefined = 0,
        PixelFormatDontCare = 0,

        PixelFormat1bppIndexed = (1 | (1 << 8) | PixelFormatIndexed | PixelFormatGDI),
        PixelFormat4bppIndexed = (2 | (4 << 8) | PixelFormatIndexed | PixelFormatGDI),
        PixelFormat8bppIndexed = (3 | (8 << 8) | PixelFormatIndexed | PixelFormatGDI),
        PixelFormat16bppRGB555 = (5 | (16 << 8) | PixelFormatGDI),
        PixelFormat16bppRGB565 = (6 | (16 << 8) | PixelFormatGDI),
        PixelFormat16bppARGB1555 = (7 | (16 << 8) | PixelFormatAlpha | PixelFormatGDI),
        PixelFormat24bppRGB = (8 | (24 << 8) | PixelFormatGDI),
        PixelFormat32bppRGB = (9 | (32 << 8) | PixelFormatGDI),
        PixelFormat32bppARGB = (10 | (32 << 8) | PixelFormatAlpha | PixelFormatGDI | PixelFormatCanonical),
        PixelFormat32bppPARGB = (11 | (32 << 8) | PixelFormatAlpha | PixelFormatGDI | PixelFormatPAlpha),
        PixelFormat48bppRGB = (12 | (48 << 8) | PixelFormatExtended),
        PixelFormat64bppARGB = (13 | (64 << 8) | PixelFormatAlpha | PixelFormatCanonical | PixelFormatExtended),
        PixelFormat64bppPARGB = (14 | (64 << 8) | PixelFormatAlpha | PixelFormatPAlpha | PixelFormatExtended),
        /// <summary>
        /// One past the highest ordinal used above, which is 14.
        /// </summary>
        PixelFormatMax = 15
    } ;

    /// <summary>
    /// Field order and types must match the native layout that IImage.GetImageInfo fills; the four
    /// uints hold the format GUID split into parts.
    /// </summary>
    public struct ImageInfo
    {
        public uint GuidPart1, GuidPart2, GuidPart3, GuidPart4;
        public PixelFormatID pixelFormat;
        public uint Width, Height, TileWidth, TileHeight;
        public double Xdpi, Ydpi;
        public uint Flags;
    };

    #endregion

    public class ImageHelper
    {
        const int S_OK = 0;

        /// <summary>
        /// Resize an image. PNG images and files larger than 200000 bytes are
        /// drawn through the imaging factory; in all other cases
        /// we just use the regular GDI+ methods.
        /// </summary>
        public static Bitmap Resize(string fileName, int dw, int dh) {
            Bitmap ret = null;

            System.IO.FileInfo fi = new FileInfo(fileName);
            // EndsWith is case-sensitive, so a 150000-byte "photo.png" takes the COM path but a
            // 150000-byte "photo.PNG" takes GDI+; any file over 200000 bytes takes the COM path
            // whatever its type. FileInfo.Length throws if the file does not exist.
            if (fileName.EndsWith(".png") || fi.Length > 200000) {
                uint hr;
                Guid imagingFactoryGuid = new System.Guid("327ABDA8-072B-11D3-9D7B-0000F81EF32E");
                // Resolves the factory's COM class from this CLSID and instantiates it, then casts
                // the result to the factory interface.
                Type type = Type.GetTypeFromCLSID(imagingFactoryGuid);
                IImagingFactory _imgFactory = (IImagingFactory) Activator.CreateInstance(type);


                IImage imgLoadInfo;
                // A failing HRESULT and a null image both end with the factory released and null
                // returned, so callers must check the result for null.
                hr = _imgFactory.CreateImageFromFile(fileName, out imgLoadInfo);
                if (hr != S_OK) {
                    Marshal.ReleaseComObject(_imgFactory);
                    return null;
                }
                if (imgLoadInfo == null) {
                    Marshal.ReleaseComObject(_imgFactory);
                    return null;
                }
                // Draw scales the whole source into the rectangle, so the result is exactly dw by
                // dh and the aspect ratio is not kept.
                ret = new Bitmap(dw, dh);
                using (Graphics g = Graphics.FromImage(ret)) {
                    // Retrive the device context's handle
                    IntPtr hDC = g.GetHdc();

                    // Draw renders through the target bitmap's device context; that HDC must be
                    // released before g is disposed, which is why ReleaseHdc sits inside the using
                    // block.
                    Rectangle rc = new Rectangle(0, 0, ret.Width, ret.Height);
                    imgLoadInfo.Draw(hDC, ref rc, IntPtr.Zero);

                    // Release the device context's handle
                    g.ReleaseHdc(hDC);
                }

                // Release COM objects
                Marshal.ReleaseComObject(_imgFactory);
                // The image is released only after drawing, since Draw needs it alive.
                Marshal.ReleaseComObject(imgLoadInfo);
                return ret;
            }
            else {
                // Normal image loading...
                Bitmap img = new Bitmap(fileName);
                // Only a size mismatch triggers a redraw: a 640x480 file asked for 320x240 is
                // drawn scaled into a new bitmap, while a 320x240 file asked for 320x240 comes
                // back as the loaded Bitmap itself.
                if (img.Width != dw || img.Height != dh) {
                    ret = new Bitmap(dw, dh);
                    using (Graphics g = Graphics.FromImage(ret)) {
                        g.DrawImage(img, new Rectangle(0, 0, ret.Width, ret.Height), new Rectangle(0, 0, img.Width, img.Height), GraphicsUnit.Pixel);
                    }
                    // The source bitmap is disposed once copied, so exactly one Bitmap reaches the
                    // caller to dispose.
                    img.Dispose();
                    img = ret;
                }

                return img;
            }
        }
    }
}
