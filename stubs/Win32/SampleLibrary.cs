// Stand-in for the native sample library that the program loads with LoadLibraryEx and calls
// through GetProcAddress: pointStartSampling reads 64-byte bulk packets from the monitor into a
// 640000-byte ring, publishes the byte index of the next write and signals the caller's event
// until stopSampling is called; getSamplePointer and getSampleIndexPointer give the ring and the
// index. A reader asks for the index pointer as it starts and reads from the ring's start, so the
// index goes back to 0 there; it stays put when sampling stops, so a reader still running after
// stopSampling finds nothing new rather than a wrap back over old packets. stopSampling returns
// once the sampling loop has ended, and that leaves the caller's event reset: no data is pending.
using System;
using System.Runtime.InteropServices;
using System.Threading;

internal static class SampleLibrary
{
    public static readonly IntPtr Module = new IntPtr(0x10000);
    const int RecordSize = 64;
    const int RingSize = RecordSize * 10000;

    static readonly IntPtr ring = Marshal.AllocHGlobal(RingSize);
    static readonly IntPtr index = Marshal.AllocHGlobal(sizeof(int));
    static int loads;
    static volatile bool stopRequested;
    static readonly object gate = new object();
    static int running;

    // The exports stay referenced so that their function pointers stay valid.
    static readonly Win32.Stop stopSampling = StopSampling;
    static readonly Win32.pointStartSampling pointStartSampling = PointStartSampling;
    static readonly Win32.getSamplePtr getSamplePointer = () => ring;
    static readonly Win32.getQueueIndex getSampleIndexPointer = SampleIndexPointer;

    static SampleLibrary()
    {
        Marshal.WriteInt32(index, 0);
    }

    public static IntPtr Load()
    {
        Interlocked.Increment(ref loads);
        return Module;
    }

    public static bool Free()
    {
        if (Interlocked.Decrement(ref loads) >= 0)
            return true;
        Interlocked.Increment(ref loads);
        return Win32.Fail(Win32.Error.ERROR_INVALID_HANDLE);
    }

    public static IntPtr GetExport(string name)
    {
        switch (name)
        {
            case "stopSampling": return Marshal.GetFunctionPointerForDelegate(stopSampling);
            case "pointStartSampling": return Marshal.GetFunctionPointerForDelegate(pointStartSampling);
            case "getSamplePointer": return Marshal.GetFunctionPointerForDelegate(getSamplePointer);
            case "getSampleIndexPointer": return Marshal.GetFunctionPointerForDelegate(getSampleIndexPointer);
            default: return IntPtr.Zero;
        }
    }

    static IntPtr SampleIndexPointer()
    {
        Marshal.WriteInt32(index, 0);
        return index;
    }

    static int StopSampling()
    {
        stopRequested = true;
        lock (gate)
        {
            while (running > 0)
                Monitor.Wait(gate);
        }
        return 1;
    }

    /// <summary>
    /// Blocks until stopSampling or a failed read. Returns the number of packets read. Writing goes
    /// on from the published index, whichever reader set it last.
    /// </summary>
    static int PointStartSampling(IntPtr handle, byte pipeId, IntPtr dataEvent)
    {
        lock (gate)
        {
            stopRequested = false;
            running++;
        }
        int packets = 0;
        IntPtr overlapped = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Win32.OVERLAPPED)));
        IntPtr done = Win32.CreateEvent(IntPtr.Zero, true, false, IntPtr.Zero);
        try
        {
            while (!stopRequested)
            {
                int at = Marshal.ReadInt32(index);
                Win32.ResetEvent(done);
                Marshal.StructureToPtr(new Win32.OVERLAPPED { hEvent = done }, overlapped, false);
                uint read;
                if (!Win32.WinUsb_ReadPipe(handle, pipeId, IntPtr.Add(ring, at), RecordSize, out read, overlapped))
                {
                    if (Win32.GetLastError() != Win32.ERROR_IO_PENDING)
                        break;
                    while (!stopRequested && Win32.WaitForSingleObject(done, 100) == Win32.WAIT_TIMEOUT)
                    {
                    }
                    if (stopRequested)
                        Win32.CancelIo(handle);
                    if (!Win32.GetOverlappedResult(handle, overlapped, out read, true))
                        break;
                }
                if (read == 0)
                    continue;
                Marshal.WriteInt32(index, (at + RecordSize) % RingSize);
                packets++;
                Win32.SetEvent(dataEvent);
            }
        }
        finally
        {
            Win32.CloseHandle(done);
            Marshal.FreeHGlobal(overlapped);
            Win32.ResetEvent(dataEvent);
            lock (gate)
            {
                running--;
                Monitor.PulseAll(gate);
            }
        }
        return packets;
    }
}
