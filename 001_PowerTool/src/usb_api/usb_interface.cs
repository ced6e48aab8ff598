using System;
using System.Runtime.InteropServices;
using System.Threading; // NativeOverlapped
using System.Management; // Win32_PnPEntity
using Microsoft.Win32; // Registry
using PowerTool;

namespace usb_api
{
  /// <summary>
  /// Managed version of the MCHPUSB library. Devices are found through WMI and the registry, and
  /// the endpoints are opened as overlapped file handles.
  /// </summary>
  public class usb_interface
  {
    private static Guid GUID_DEVINTERFACE_MCHPUSB = new Guid(0x5354FA28, 0x6D14, 0x4E35, 0xA1, 0xF5, 0x75, 0xBB, 0x54, 0xE6, 0x03, 0x0F);

    private const UInt32 MPUSBAPI_VERSION = 0x00001000; // Version of the MCHPUSB API
    private const UInt32 MAX_NUM_MPUSB_DEV = 127;       // Max number of devices that can be connected

    public const UInt32 MPUSB_DEV_NO_INFO = 2;
    public const UInt32 MPUSB_DEV_INVALID_INST = 3;
    public const UInt32 MPUSB_DEV_VIDPID_NOT_FOUND = 4;
    public const UInt32 MPUSB_DEV_NOT_ATTACHED = 5;

    public const UInt32 MPUSB_FAIL = 0;                 // General failure
    public const UInt32 MPUSB_SUCCESS = 1;              // General success

    public const UInt32 MP_WRITE = 0;                   // The pipe transfer direction (OUT)
    public const UInt32 MP_READ = 1;                    // The pipe transfer direction (IN)

    // Synchronization and Win32 Event IOCTL codes
    public const UInt32 IOCTL_MCHPUSB_WAIT_INTERRUPT = 0x226018;

    protected bool prvPipesOpen;

    // VID/PID strings
    public string vid_pid_newboot = "VID_2AB9&PID_FFFF";
    public string vid_pid_oldboot = "vid_04d8&pid_000b";
    /// <summary>
    /// Left empty until the caller sets it. Bootloader_Interface.OpenPipes uses this string, so it
    /// must be assigned before the first command.
    /// </summary>
    public string vid_pid_boot = ""; // this will be filled once we identifiy which bootloader we connect to

    public string vid_pid_norm = "vid_04d8&pid_000c"; // Keep this lower case


    // Endpoint names
    protected string out_pipe = "\\MCHP_EP1";
    protected string in_pipe = "\\MCHP_EP1";
    protected string in_pipe_async = "\\MCHP_EP1_ASYNC";

    protected IntPtr myOutPipe = Win32.INVALID_HANDLE_VALUE;
    protected IntPtr myInPipe = Win32.INVALID_HANDLE_VALUE;
    protected IntPtr myAsyncInPipe = Win32.INVALID_HANDLE_VALUE;

    public usb_interface()
    {
      prvPipesOpen = false;
    }

    // Given a device devicePath and a VID_PID string confirm the device's VID and PID
    private static UInt32 MPUSBIsVidPidEqual(string devicePath, string vidPid)
    {
      UInt32 fIsVidPidEqual = 0;

      try
      {
        Guid myGuid = GUID_DEVINTERFACE_MCHPUSB;
        RegistryKey registryKey = Registry.LocalMachine;

        // Format the devicePath string to be able to find the device's VID_PID
        string deviceGUIDString = "##" + (devicePath[2]).ToString() + "#" + devicePath.Substring(4);

        string regPath = "System\\CurrentControlSet\\Control\\DeviceClasses\\{" + myGuid.ToString() + "}\\" + deviceGUIDString;
        RegistryKey registryKeyOpened;
        registryKeyOpened = registryKey.OpenSubKey(regPath);

        if (registryKeyOpened != null)
        {
          object valueofChild = registryKeyOpened.GetValue("DeviceInstance");
          if (valueofChild != null)
          {
            if (valueofChild.ToString().ToLower().Contains(vidPid.ToLower()))
              fIsVidPidEqual = MPUSB_SUCCESS;
          }
        }
      }
      catch
      { // Be carefull of windows registry acesss right.
      }

      return fIsVidPidEqual;
    }

    // Based on VID_PID string find device path
    private static UInt32 MPUSBGetDeviceLink(UInt32 instance, string pVID_PID, out string pPath, UInt32 dwLen, out UInt32 pLength)
    {
      string deviceVidPid;
      UInt32 iNummberofMchpusbDevicefound = 0;
      pLength = 0;

      pPath = "";
      string path = "";

      // Only devices bound to the MCHPUSB service are listed. The match is a case-insensitive
      // substring test on the VID/PID.
      System.Management.ManagementObjectSearcher processList = new System.Management.ManagementObjectSearcher(@"Select * from Win32_PnPEntity where Service=""MCHPUSB""");
      
      // Try to find all the USB devices registered
      foreach (ManagementObject wmi_HD in processList.Get())
      {
        deviceVidPid = wmi_HD["DeviceID"].ToString();
        if (deviceVidPid.ToLower().Contains(pVID_PID.ToLower()))
        {
          // instance is counted only among matching devices, so 0 means the first match.
          if (instance == iNummberofMchpusbDevicefound++)
          {
            path = deviceVidPid;
            break;
          }
        }
      }

      if (path != "")
      {
        // Builds the device interface path from the PnP device ID: the path is lowercased,
        // backslashes become '#', and the interface GUID is appended.
        path = @"\\?\" + path.ToLower().Replace(@"\", @"#") + @"#{" + GUID_DEVINTERFACE_MCHPUSB.ToString().ToLower() + "}";

        if (MPUSBIsVidPidEqual(path, pVID_PID) == MPUSB_SUCCESS)
        {
          pPath = path;
          pLength = (UInt32)pPath.Length;
        }
      }

      if (pLength <= 0)
        return MPUSB_FAIL;
      else
        return MPUSB_SUCCESS;
    }

    //--------------------------------------------------------------------
    // PUBLIC METHODS
    //--------------------------------------------------------------------
    

    // Returns the full API version
    public static UInt32 _MPUSBGetDLLVersion()
    {
      return MPUSBAPI_VERSION;
    }

    // Get the total number of MCHPUSB devices attached to the USB this may or may not match what MPUSBGetDevicePath return for dwInstanceMax because we may or may not have permission to read all of the attached device strings.
    public static UInt32 _MPUSBGetDeviceCount(string pVID_PID)
    {
      string path = "";
      string deviceVidPid;
      UInt32 iNummberofMchpusbDevicefound = 0;

      // Try to find all the USB devices registered
      System.Management.ManagementObjectSearcher processList = new System.Management.ManagementObjectSearcher(@"Select * from Win32_PnPEntity where Service=""MCHPUSB""");

      foreach (ManagementObject wmi_HD in processList.Get())
      {
        deviceVidPid = wmi_HD["DeviceID"].ToString();
        if (deviceVidPid.ToLower().Contains(pVID_PID.ToLower()))
        {
          path = @"\\?\" + deviceVidPid.ToLower().Replace(@"\", @"#") + @"#{" + GUID_DEVINTERFACE_MCHPUSB.ToString().ToLower() + "}";

          // In summary, we compare the VID and PID first before incrementing the device count.
          if (MPUSBIsVidPidEqual(path, pVID_PID) == MPUSB_SUCCESS)
          {
            iNummberofMchpusbDevicefound++;
          }
        }
      }

      return iNummberofMchpusbDevicefound;
    }

    // Open a communication pipe to a specified endpoint
    // The string pEP has to be defined as one of the EP variables
    public static IntPtr _MPUSBOpen(uint instance, string pVID_PID, string pEP, UInt32 dwDir, UInt32 dwReserved)
    {
      IntPtr handle = Win32.INVALID_HANDLE_VALUE;
      string devicePath;
      UInt32 pLength;

      // Any invalid argument or missing device returns INVALID_HANDLE_VALUE rather than throwing.
      if (pVID_PID != null) // Check for null pointer
      {
        // Check for dwDir values
        if ((dwDir == MP_WRITE) || (dwDir == MP_READ))
        {
          // Get device path
          if (MPUSBGetDeviceLink(instance, pVID_PID, out devicePath, 260, out pLength) == MPUSB_SUCCESS)
          {
            // Open handle
            handle = Win32.CreateFile(
                  devicePath + pEP,                                         // device path
                  (dwDir == MP_READ) ? Win32.GENERIC_READ : Win32.GENERIC_WRITE, // direction RD/WR
                  0,                                                        // shared mode : must be 0 - no sharing supported
                  IntPtr.Zero,                                              // no security descriptor
                  Win32.OPEN_EXISTING,                                      // open existing only
                  Win32.FILE_ATTRIBUTE_NORMAL | Win32.FILE_FLAG_OVERLAPPED, // normal attribute / overlapped
                  IntPtr.Zero);                                             // no template
          }
        }
      }

      return handle;
    }

    // Performs read from IN PIPE via overlapped I/O
    public static UInt32 _MPUSBRead(IntPtr handle, byte[] pData, UInt32 dwLen, out UInt32 pLength, UInt32 dwMilliseconds)
    {
      UInt32 fRetVal = MPUSB_FAIL;

      pLength = 0;

      // Create a native overlapped structure for a synchronous operation
      NativeOverlapped Overlapped;
      Overlapped.InternalLow = IntPtr.Zero;
      Overlapped.InternalHigh = IntPtr.Zero;
      Overlapped.OffsetLow = 0;
      Overlapped.OffsetHigh = 0;
      // A manual-reset event is needed so that a pending overlapped I/O can be waited on with a
      // timeout.
      Overlapped.EventHandle = Win32.CreateEvent(IntPtr.Zero, true, false, IntPtr.Zero); // <- Initialised this here

      // Get pinned handles for synchronous operation
      GCHandle pinnedDataHandle = GCHandle.Alloc(pData, GCHandleType.Pinned);
      // The boxed copy of Overlapped is what the native call receives, but the event handle is
      // read from the local, which holds the same value.
      GCHandle pinnedOverlappedHandle = GCHandle.Alloc(Overlapped, GCHandleType.Pinned);

      // Perform the read
      bool success = Win32.ReadFile(handle, pinnedDataHandle.AddrOfPinnedObject(), dwLen, out pLength, pinnedOverlappedHandle.AddrOfPinnedObject());
      // The error must be read right after the call, before any other Win32 call overwrites it.
      int err = Win32.GetLastError();

      // Check Read status and process result accordingly
      if (!success)
      {
        if (err == Win32.ERROR_IO_PENDING)
        {
          // Wait for the operation to success unless it times-out
          UInt32 wResult = Win32.WaitForSingleObject(Overlapped.EventHandle, dwMilliseconds);
          switch (wResult)
          {
            case Win32.WAIT_OBJECT_0: // Read succeeded

              // Get the number of bytes that were read
              if (Win32.GetOverlappedResult(handle, pinnedOverlappedHandle.AddrOfPinnedObject(), out pLength, false))
                fRetVal = MPUSB_SUCCESS;

              break;

            case Win32.WAIT_TIMEOUT:
            default:

              // On timeout or wait failure the I/O is cancelled before the buffers are unpinned,
              // so the driver does not write into freed memory.
              Win32.CancelIo(handle);
              Win32.GetOverlappedResult(handle, pinnedOverlappedHandle.AddrOfPinnedObject(), out pLength, true);
              break;
          }
        }
      }
      else 
      { // Read succeeded without overlapping
        fRetVal = MPUSB_SUCCESS;
      }


      // Release pinned memory resources
      pinnedDataHandle.Free();
      pinnedOverlappedHandle.Free();

      // Close the event handle
      Win32.CloseHandle(Overlapped.EventHandle);

      // Return read status
      return fRetVal;
    }

    // Performs write to OUT PIPE via overlapped I/O
    public static UInt32 _MPUSBWrite(IntPtr handle, byte[] pData, UInt32 dwLen, out UInt32 pLength, UInt32 dwMilliseconds)
    {
      UInt32 fRetVal = MPUSB_FAIL;

      pLength = 0;

      // Create a native overlapped structure for a synchronous operation
      NativeOverlapped Overlapped;

      Overlapped.InternalLow = IntPtr.Zero;
      Overlapped.InternalHigh = IntPtr.Zero;
      Overlapped.OffsetLow = 0;
      Overlapped.OffsetHigh = 0;
      Overlapped.EventHandle = Win32.CreateEvent(IntPtr.Zero, true, false, IntPtr.Zero); // <- Initialised this here

      // Get pinned handles for synchronous operation
      GCHandle pinnedDataHandle = GCHandle.Alloc(pData, GCHandleType.Pinned);
      GCHandle pinnedOverlappedHandle = GCHandle.Alloc(Overlapped, GCHandleType.Pinned);

      // Perform the write
      bool success = Win32.WriteFile(handle, pinnedDataHandle.AddrOfPinnedObject(), dwLen, out pLength, pinnedOverlappedHandle.AddrOfPinnedObject());
      int err = Win32.GetLastError();

      // Check Write status and process result accordingly
      if (!success)
      {
        if (err == Win32.ERROR_IO_PENDING)
        {
          // Wait for the operation to success unless it times-out
          UInt32 wResult = Win32.WaitForSingleObject(Overlapped.EventHandle, dwMilliseconds);
          switch (wResult)
          {
            case Win32.WAIT_OBJECT_0: // Write succeeded

              // Get the number of bytes that were written
              if (Win32.GetOverlappedResult(handle, pinnedOverlappedHandle.AddrOfPinnedObject(), out pLength, false))
                fRetVal = MPUSB_SUCCESS;

              break;

            case Win32.WAIT_TIMEOUT:
            default:

              Win32.CancelIo(handle);
              Win32.GetOverlappedResult(handle, pinnedOverlappedHandle.AddrOfPinnedObject(), out pLength, true);
              break;
          }
        }
      }
      else
        fRetVal =  MPUSB_SUCCESS;      // Write succeeded without overlapping

      // Release pinned memory resources
      pinnedDataHandle.Free();
      pinnedOverlappedHandle.Free();

      // Close the event handle
      Win32.CloseHandle(Overlapped.EventHandle);

      // Return write status
      return fRetVal;
    }

    // Perform overlapped read from IN PIPE via interrupt transfer
    public static UInt32 _MPUSBReadInt(IntPtr handle, byte[] pData, UInt32 dwLen, out UInt32 pLength, UInt32 dwMilliseconds)
    {
      UInt32 fRetVal = MPUSB_FAIL;
      pLength = 0;

      // Create a native overlapped structure for a synchronous operation
      NativeOverlapped Overlapped;

      Overlapped.InternalLow = IntPtr.Zero;
      Overlapped.InternalHigh = IntPtr.Zero;
      Overlapped.OffsetLow = 0;
      Overlapped.OffsetHigh = 0;
      Overlapped.EventHandle = Win32.CreateEvent(IntPtr.Zero, true, false, IntPtr.Zero); // <- Initialised this here

      // Get pinned handles for synchronous operation.
      GCHandle pinnedDataHandle = GCHandle.Alloc(pData, GCHandleType.Pinned);
      GCHandle pinnedOverlappedHandle = GCHandle.Alloc(Overlapped, GCHandleType.Pinned);

      // Do the overlap read ioctl
      bool success = Win32.DeviceIoControl(handle, IOCTL_MCHPUSB_WAIT_INTERRUPT, IntPtr.Zero, 0, pinnedDataHandle.AddrOfPinnedObject(), dwLen, ref pLength, pinnedOverlappedHandle.AddrOfPinnedObject());
      int err = Win32.GetLastError();

      if (!success)
      {
        if (err == Win32.ERROR_IO_PENDING)
        {
          // Wait for the operation to success unless it times-out.
          UInt32 wResult = Win32.WaitForSingleObject(Overlapped.EventHandle, dwMilliseconds);

          switch (wResult)
          {
            case Win32.WAIT_OBJECT_0:
              // Get the number of bytes that were read.
              if (Win32.GetOverlappedResult(handle, pinnedOverlappedHandle.AddrOfPinnedObject(), out pLength, false))
                fRetVal = MPUSB_SUCCESS;

              break;

            case Win32.WAIT_TIMEOUT:
            default:
              Win32.CancelIo(handle);
              Win32.GetOverlappedResult(handle, pinnedOverlappedHandle.AddrOfPinnedObject(), out pLength, true);
              break;
          }
        }
      }
      else // read succeed without overlapping
        fRetVal = MPUSB_SUCCESS;

      // Release pinned memory resources
      pinnedDataHandle.Free();
      pinnedOverlappedHandle.Free();

      // Close the event handle
      Win32.CloseHandle(Overlapped.EventHandle);

      // return read status
      return fRetVal;
    }

    // Close communication pipe
    public static bool _MPUSBClose(IntPtr handle)
    {
      bool retval = true;

      // Close handle if it hasn't been closed already
      if ((handle != Win32.INVALID_HANDLE_VALUE) && (handle != IntPtr.Zero))
      {
        retval = Win32.CloseHandle(handle);
      }

      return retval;
    }

    public bool PipesOpen
    {
      get { return prvPipesOpen; }
    }

    // Attempt to open the device bulk endpoints
    protected virtual void OpenPipes()
    {
      uint deviceinst = 0;
      // Open first device with good VID/PID and found to have an "MCHPUSB" driver.  Normal application operation vs. MCHPUSB bootloader mode.

      myOutPipe = _MPUSBOpen(deviceinst, vid_pid_norm, out_pipe, MP_WRITE, 0);
      myInPipe = _MPUSBOpen(deviceinst, vid_pid_norm, in_pipe, MP_READ, 0);

      // Pipes count as open only if both handles were obtained. A half-open pair is closed again.
      prvPipesOpen = (myOutPipe != Win32.INVALID_HANDLE_VALUE) && (myInPipe != Win32.INVALID_HANDLE_VALUE);

      if (!prvPipesOpen)
      {
        if (myOutPipe != Win32.INVALID_HANDLE_VALUE)
        {
          _MPUSBClose(myOutPipe);
          myOutPipe = Win32.INVALID_HANDLE_VALUE;
        }

        if (myInPipe != Win32.INVALID_HANDLE_VALUE)
        {
          _MPUSBClose(myInPipe);
          myInPipe = Win32.INVALID_HANDLE_VALUE;
        }
      }
    }

    public void ClosePipes()
    {
      _MPUSBClose(myOutPipe);
      // The async pipe is never opened here, and the invalid-handle check in _MPUSBClose skips it.
      _MPUSBClose(myAsyncInPipe);
      _MPUSBClose(myInPipe);

      prvPipesOpen = false;
    }

    // Send a packet and wait for the echo packet
    protected UInt32 SendReceivePacket(byte[] SendData, UInt32 SendLength, byte[] ReceiveData, ref UInt32 ReceiveLength)
    {
      // Pipes are opened lazily on the first packet. The result is not re-checked, so a failed
      // open shows up as a write failure (code 0).
      if (!prvPipesOpen)
        OpenPipes();

      UInt32 dwWait = 1000; // Timing for routines
      UInt32 dwReadWriteTimeOut = 1000;

      UInt32 iRetVal = MPUSB_FAIL;
      UInt32 dwDataLen;
      UInt32 rDataLen = ReceiveLength;

      if (_MPUSBWrite(myOutPipe, SendData, SendLength, out dwDataLen, dwWait) == MPUSB_SUCCESS)
      {
        if (_MPUSBRead(myInPipe, ReceiveData, rDataLen, out ReceiveLength, dwReadWriteTimeOut) == MPUSB_SUCCESS)
        {
          // Codes: 1 means a full reply, 2 a short reply, and 3 no reply. A write failure or an
          // over-long reply leaves 0.
          if (ReceiveLength == rDataLen)
          {
            iRetVal = MPUSB_SUCCESS; // Echo packet received successfully
          }
          else if (ReceiveLength < rDataLen) //short transfer has occured
          {
            iRetVal = 2; // Partial packet received
          }
        }
        else // Echo packet was not received
        {
          iRetVal = 3;
        }
      }

      return iRetVal;
    }

    // Query DLL version
    public uint GetDLLVersion()
    {
      return _MPUSBGetDLLVersion();
    }

    // Get device count
    public uint GetDeviceCount(string Vid_Pid)
    {
      return _MPUSBGetDeviceCount(Vid_Pid);
    }

    // Send a command to the device
    public UInt32 BootCommand(byte Command, int rxLength, byte[] data, out byte[] dataOut)
    {
      // Each command is a single 64-byte packet. A payload longer than 63 bytes would overflow
      // writeData.
      byte[] writeData = new byte[64];
      byte[] readData = new byte[64];

      UInt32 rLength = (UInt32)rxLength;


      writeData[0] = Command;

      // Copy data into buffer
      if (data != null)
      {
        for (int i = 0; i < data.Length; i++)
          writeData[i + 1] = data[i];
      }
      else
        data = new byte[0];

      // Only the command byte plus the payload is sent, not the whole 64-byte buffer.
      UInt32 retValue = SendReceivePacket(writeData, (UInt32)(1 + data.Length), readData, ref rLength);

      if (retValue != MPUSB_SUCCESS)
      {
        dataOut = null;
        return retValue;
      }

      // Copy data out
      dataOut = new byte[rxLength];
      for (int i = 0; i < dataOut.Length; i++)
        dataOut[i] = readData[i];

      return MPUSB_SUCCESS;
    }
  }
}
