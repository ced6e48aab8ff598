using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace PowerTool
{
    /// <summary>
    /// Owns a device handle from pmapi; releasing it closes the device. Only -1 is invalid, 0 is a
    /// handle like any other.
    /// </summary>
    public class SomeSafeHandle : SafeHandle
    {
        public SomeSafeHandle(IntPtr handle)
            : base(Win32.INVALID_HANDLE_VALUE, true)
        {
            SetHandle(handle);
        }

        public override bool IsInvalid
        {
            get { return handle == Win32.INVALID_HANDLE_VALUE; }
        }

        public IntPtr gethandle()
        {
            return handle;
        }

        protected override bool ReleaseHandle()
        {
            return pmapi.Close(handle);
        }
    }

    /// <summary>
    /// Holds the module handle of the sample library. Device.CloseDevice frees the library itself,
    /// so releasing the handle only marks it closed.
    /// </summary>
    public class MonsoonSafeHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public MonsoonSafeHandle(IntPtr handle)
            : base(true)
        {
            SetHandle(handle);
        }

        public IntPtr gethandle()
        {
            return handle;
        }

        protected override bool ReleaseHandle()
        {
            return true;
        }
    }
}
