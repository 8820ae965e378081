/*
 * Listens for power notifications through a Windows CE message queue and raises PowerOn on a
 * background thread when a transition message carries the on-state flag. The constructor creates a
 * readable queue, starts the waiting thread, then registers the queue for transition and resume
 * notifications. The thread blocks on the queue handle and reads each message into a buffer that
 * POWER_BROADCAST reads as integers at offsets 0, 4 and 8, followed by state bytes. Dispose stops
 * notifications, aborts the thread, then closes the queue, ignoring any exception.
 */
using System;
using System.Runtime.InteropServices;

public class PowerNotifications
{

  [DllImport("coredll", EntryPoint="CreateMsgQueue")] 
  extern static IntPtr CreateMsgQueue(string Name, MSGQUEUEOPTIONS Options);

  [DllImport("coredll", EntryPoint="ReadMsgQueue")] 
  extern static bool ReadMsgQueue(IntPtr hMsgQ, byte[] lpBuffer, int cbBufferSize, out int lpNumberOfBytesRead, int dwTimeout, out int pdwFlags);

  [DllImport("coredll", EntryPoint="CloseHandle")] 
  extern static bool CloseHandle(IntPtr h);

  [DllImport("coredll", EntryPoint="RequestPowerNotifications")] 
  extern static IntPtr RequestPowerNotifications(IntPtr hMsgQ, PowerEventType Flags);

  [DllImport("coredll", EntryPoint="StopPowerNotifications")] 
  extern static bool StopPowerNotifications(IntPtr h);

  [DllImport("coredll", EntryPoint="WaitForSingleObject")] 
  extern static int WaitForSingleObject(IntPtr hHandle, int dwMilliseconds);

  /// <summary>
  /// WaitForSingleObject returns this when the queue handle is signaled, meaning a message is
  /// waiting.
  /// </summary>
  const int WAIT_OBJECT_0 = 0;
  const int EVENT_SET = 3;

  System.Threading.Thread m_th;

  IntPtr hQueue;  // Message Queue
  IntPtr hNotifications;

  public event EventHandler PowerOn;

  public PowerNotifications() 
  {
    // A background thread does not keep the process alive if Dispose is never called.
    m_th = new System.Threading.Thread(new System.Threading.ThreadStart(WaitThreadProc)) ;
    m_th.IsBackground = true ;

    MSGQUEUEOPTIONS queueOp = new MSGQUEUEOPTIONS();
    // A nonzero bReadAccess opens the queue for reading; the size limits of 20 messages of up to
    // 100 bytes come from the MSGQUEUEOPTIONS constructor.
    queueOp.bReadAccess = 1;
    hQueue = CreateMsgQueue("PowerEventWaitQueue", queueOp);

    m_th.Start() ;

    hNotifications = RequestPowerNotifications(hQueue, PowerEventType.PBT_TRANSITION |PowerEventType.PBT_RESUME );
  }

  public void Dispose()
  {

    try 
    {
      if (hNotifications != IntPtr.Zero) 
      {
        StopPowerNotifications(hNotifications);
        hNotifications = IntPtr.Zero;
      }

      // The abort reaches WaitThreadProc as a ThreadAbortException, which it catches so the loop
      // ends quietly before the queue handle is closed below.
      if (m_th != null) 
      {
        m_th.Abort();
        m_th = null;
      }
	  
      if (hQueue != IntPtr.Zero) 
      {
        CloseHandle(hQueue);
        hQueue = IntPtr.Zero;
      }
    }
    catch
    {
    }
  }

  void WaitThreadProc()
  {
    try 
    {
      while (true)
      {
        // A timeout of -1 waits indefinitely, so the loop only wakes when a message arrives.
        if (WaitForSingleObject(hQueue, -1 /* INFINITE */) == WAIT_OBJECT_0) 
        {          
          // A new zeroed buffer for each message keeps bytes from an earlier, longer message out
          // of this one.
          POWER_BROADCAST pb = new POWER_BROADCAST(1024);

          int readBytes;
          int flags;

          // Reads messages from the message queue.
          ReadMsgQueue(hQueue, pb.Data, pb.Data.Length, out readBytes, 0, out flags);

          if ((pb.Message & PowerEventType.PBT_TRANSITION) == PowerEventType.PBT_TRANSITION) 
          {
            if ((pb.Flags & PowerState.POWER_STATE_ON) == PowerState.POWER_STATE_ON )
            {
              if (PowerOn != null) 
              {
                // Handlers run on the waiting thread, not on the thread that created this object.
                PowerOn(this, EventArgs.Empty);
              }
            }
          }
        }
      }
    }
    catch (System.Threading.ThreadAbortException)
    {
    }    
  }

}

[StructLayout(LayoutKind.Sequential)]
internal class MSGQUEUEOPTIONS
{
  public int dwSize;
  public int dwFlags;
  public int dwMaxMessages;
  public int cbMaxMessage;
  public int bReadAccess;

  public MSGQUEUEOPTIONS() 
  {
    // The size comes from the marshaled layout of five ints, which is 20 bytes.
    dwSize = Marshal.SizeOf(typeof(MSGQUEUEOPTIONS));
    dwFlags = 0;
    dwMaxMessages = 20;
    cbMaxMessage = 100;
    bReadAccess = 0;
  }
}

internal class POWER_BROADCAST 
{
  byte[] m_data;

  public POWER_BROADCAST(int size)
  {
    m_data = new byte[size];
  }

  public byte[] Data 
  {
    get { return m_data; }
  }

  public PowerEventType Message 
  {
    get 
    { 
      // Converts the first four bytes using the machine's byte order.
      return (PowerEventType)BitConverter.ToInt32(m_data, 0); 
    }
  }

  public PowerState Flags 
  {
    get 
    { 
      return (PowerState)BitConverter.ToInt32(m_data, 4); 
    }
  }

  public int Length 
  {
    get 
    { 
      return BitConverter.ToInt32(m_data, 8); 
    }
  }

  public byte[] SystemPowerState 
  {
    get 
    {
      // Copies Length bytes starting after the three header ints; for example, a Length of 8
      // copies bytes 12 through 19.
      byte[] data = new byte[Length];
      Buffer.BlockCopy(m_data, 12, data, 0, Length);
      return data;
    }
  }
}
