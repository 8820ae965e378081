using System.Runtime.InteropServices;

namespace FECommandProvider
{
    /// <summary>
    /// The imaging factory's COM interface, up to the one method called: the order of the members is
    /// the COM layout.
    /// </summary>
    [ComImport]
    [Guid("327ABDA7-072B-11D3-9D7B-0000F81EF32E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    public interface IImagingFactory
    {
        uint CreateImageFromStream();
        uint CreateImageFromFile([MarshalAs(UnmanagedType.LPWStr)] string filename, out IImage image);
    }
}
