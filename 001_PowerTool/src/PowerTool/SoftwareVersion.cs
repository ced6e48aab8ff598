/*
 * Holds a four-part version number marked visible to COM, plus a set of exceptions that each
 * derive from ApplicationException and carry one fixed message and no other state.
 */
using System;
using System.Runtime.InteropServices;

namespace PowerTool
{
  [ComVisible(true)]
  public struct SoftwareVersion
  {
    public UInt32 Major;
    public UInt32 Minor;
    public UInt32 Build;
    public UInt32 Revision;

    /// <summary>
    /// Joins the parts with dots in Major.Minor.Build.Revision order, so 1, 2, 0, 5 prints as
    /// 1.2.0.5.
    /// </summary>
    public override string ToString()
    {
      return Major.ToString() + "." + Minor.ToString() + "." + Build.ToString() + "." + Revision.ToString();
    }
  }

  /// <summary>
  /// The exceptions below differ only in type and message, so callers must catch by type to tell
  /// the cases apart.
  /// </summary>
  public class AutomationNotEnabledException : System.ApplicationException
  {
    public AutomationNotEnabledException()
      : base("The interface cannot execute")
    {
    }
  }

  public class DeviceNotConnectedException : System.ApplicationException
  {
    public DeviceNotConnectedException()
      : base("No device is connected")
    {
    }
  }

  public class SampleIsRunningException : System.ApplicationException
  {
    public SampleIsRunningException()
      : base("Operation could not be performed while a sample is running")
    {
    }
  }

  public class SampleIsNotRunningException : System.ApplicationException
  {
    public SampleIsNotRunningException()
      : base("Operation could not be performed while a sample is not running")
    {
    }
  }

  public class InvalidValueException : System.ApplicationException
  {
    public InvalidValueException()
      : base("The data is invalid")
    {
    }
  }

  public class NoFormAvailableException : System.ApplicationException
  {
    public NoFormAvailableException()
      : base("The application form is not available")
    {
    }
  }
}
