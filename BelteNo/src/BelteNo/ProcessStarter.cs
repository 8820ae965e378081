/*
 * Starts native processes through the Windows CE core library, and also provides a helper that
 * opens embedded resources. CreateProcess starts an executable with arguments, can wait for it to
 * end, and closes the returned handles. Execute hands a file to ShellExecuteEx so the shell opens
 * it, passing arguments only to .exe files. Both marshal their inputs by hand: a byte block for
 * the startup information, a ProcessInfo that the call fills in, and unmanaged UTF-16 strings
 * referenced from a SHELLEXECUTEEX record.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace BelteNo
{
  public class ResourceExtractor
  {
    /// <summary>
    /// Returns the stream of the first manifest resource whose full name contains resourceName
    /// anywhere, so "logo.png" matches "App.Images.logo.png"; if nothing matches, an exception is
    /// thrown.
    /// </summary>
    public static System.IO.Stream ExtractResource(string resourceName, System.Reflection.Assembly asm)
    {
      foreach (string rn in asm.GetManifestResourceNames())
      {
        if (rn.LastIndexOf(resourceName) != -1)
        {
          return asm.GetManifestResourceStream(rn);
        }
      }
      throw new Exception("Resource not found : " + resourceName);
    }
  }
  public class ProcessStarter
  {
    public const int SEE_MASK_NOCLOSEPROCESS = 0x00000040;
    [DllImport("coredll", EntryPoint = "ShellExecuteEx")]
    static extern bool ShellExecuteEx(SHELLEXECUTEEX ex);
    [DllImport("CoreDll.DLL", EntryPoint = "CreateProcess", SetLastError = true)]
    extern static int CreateProcess(string imageName, string cmdLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes,
     int boolInheritHandles, int dwCreationFlags, IntPtr lpEnvironment, IntPtr lpszCurrentDir,
         byte[] si, ProcessInfo pi);
    [DllImport("coredll", EntryPoint = "CloseHandle")]
    extern static bool CloseHandle(IntPtr hObject);
    [DllImport("coredll", EntryPoint = "WaitForSingleObject")]
    extern static uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);
    [DllImport("coredll.dll", SetLastError = true)]
    private static extern int GetExitCodeProcess(IntPtr hProcess, ref int lpExitCode);
    [StructLayout(LayoutKind.Sequential)]
    public class ProcessInfo
    {
      /// <summary>
      /// Filled in by the native CreateProcess; the field order must match its process information
      /// layout.
      /// </summary>
      public IntPtr hProcess, hThread, ProcessID, ThreadID;
    }
    [DllImport("CoreDll.dll")]
    private static extern int GetLastError();
    [DllImport("CoreDll.dll")]
    private static extern int WaitForSingleObject(IntPtr Handle, int Wait);
    public int GetPInvokeError()
    {
      return GetLastError();
    }
    /// <summary>
    /// A null pi is replaced by a local one, so only a pi the caller supplies shows the handles
    /// afterwards, and they are already closed on return. With wait set, the call blocks until the
    /// process ends, since uint.MaxValue means an infinite wait. The method returns true on every
    /// path.
    /// </summary>
    public static bool CreateProcess(string strPath, string strpParams, ProcessInfo pi, bool wait)
    {
      if (pi == null)
      {
        pi = new ProcessInfo();
      }
      byte[] aSi = new byte[128];
      CreateProcess(strPath, strpParams, IntPtr.Zero, IntPtr.Zero, 0, 0, IntPtr.Zero,IntPtr.Zero, aSi, pi);
      if (wait)
      {
        WaitForSingleObject(pi.hProcess, uint.MaxValue);
        int iResult = 0;
        GetExitCodeProcess(pi.hProcess, ref iResult);
      }
      CloseHandle(pi.hProcess);
      CloseHandle(pi.hThread); 
      return true;
    }
    #region Public Member
    public static void Execute(string filename, string param)
    {
      if (param == null)
        param = "";
      // UTF-16 needs two bytes per character plus two for the terminator, so "a.exe" takes 12
      // bytes.
      IntPtr lpFile = Marshal.AllocHGlobal(filename.Length * 2 + 2);
      IntPtr lpParameters = Marshal.AllocHGlobal(param.Length * 2 + 2);
      Marshal.Copy(Encoding.Unicode.GetBytes(filename + '\0'), 0, lpFile, filename.Length * 2 + 2);
      Marshal.Copy(Encoding.Unicode.GetBytes(param + '\0'), 0, lpParameters, param.Length * 2 + 2);
      SHELLEXECUTEEX shex = new SHELLEXECUTEEX();
      if (param != null && param != "")
      {
        param = param.Replace("\"", "\"\"\"");
      }
      // Arguments go only to targets whose name contains .exe; other files are opened without
      // them.
      bool isExe = (filename.IndexOf(".exe") != -1);
      // The 60 bytes are the record's 15 four-byte fields on a 32-bit device.
      shex.cbSize = 60;
      shex.fMask = 0;
      shex.hwnd = IntPtr.Zero;
      shex.nShow = 0;
      shex.hInstApp = IntPtr.Zero;
      shex.lpIDList = IntPtr.Zero;
      shex.hkeyClass = IntPtr.Zero;
      shex.dwHotKey = 0;
      shex.hIcon = IntPtr.Zero;
      shex.hProcess = IntPtr.Zero;
      if (param != "")
      {
        if (isExe)
        {
          shex.lpParameters = lpParameters;
        }
      }
      shex.lpFile = lpFile;
      ShellExecuteEx(shex);
      // Freed only after ShellExecuteEx returns, because the record points into these buffers.
      Marshal.FreeHGlobal(lpFile);
      Marshal.FreeHGlobal(lpParameters);
    }
    #endregion

  }
  /// <summary>
  /// Sequential layout makes the marshaller pass the fields in the native SHELLEXECUTEINFO order,
  /// so the fields must not be reordered.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  internal class SHELLEXECUTEEX
  {
    public uint cbSize = 60;
    public uint fMask;
    public IntPtr hwnd = IntPtr.Zero;
    public IntPtr lpVerb = IntPtr.Zero;
    public IntPtr lpFile = IntPtr.Zero;
    public IntPtr lpParameters = IntPtr.Zero;
    public IntPtr lpDirectory = IntPtr.Zero;
    public int nShow = 0;
    public IntPtr hInstApp = IntPtr.Zero;
    public IntPtr lpIDList = IntPtr.Zero;
    public IntPtr lpClass = IntPtr.Zero;
    public IntPtr hkeyClass = IntPtr.Zero;
    public uint dwHotKey = 0;
    public IntPtr hIcon = IntPtr.Zero;
    public IntPtr hProcess = IntPtr.Zero;
  }
}
