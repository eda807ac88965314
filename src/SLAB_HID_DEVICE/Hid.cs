/*
 * Connect is the only way to get a usable device: it finds the index whose serial string matches,
 * opens that index into m_device and only then applies the report timeouts. Every other instance
 * member makes one pass-through call with no checks of its own. Calling them before Connect
 * therefore hands the DLL the initial 0 value. GetDeviceIndex is static and opens nothing; it only
 * reads serial strings.
 */
using System;
using System.Text;

namespace SLAB_HID_DEVICE
{
  /// <summary>
  /// One HID device opened through SLABHIDDevice_C_DLL. It keeps the device value that
  /// HidDevice_Open fills in and passes it to every call. Byte results are the DLL's: 0 success,
  /// 0x04 timeout.
  /// </summary>
  public class Hid
  {
    // HidDevice_GetHidString string type of the serial number
    protected const Byte HID_SERIAL_STRING = 0x04;

    // Room for the strings read back from HidDevice_GetHidString
    protected const UInt32 MAX_STRING_LENGTH = 260;

    // Number of input reports buffered by HidDevice_Open
    protected const UInt32 NUM_INPUT_BUFFERS = 64;

    /// <summary>
    /// Only HidDevice_Open writes this; Close leaves the old value in place.
    /// </summary>
    protected UInt32 m_device = 0;

    // Finds the device of that VID and PID whose serial string equals serial
    public static Boolean GetDeviceIndex(UInt16 vid, UInt16 pid, String serial, ref UInt32 index)
    {
      Boolean status = false;
      // With no matching devices the loop never runs, so the method returns false and leaves index
      // as the caller passed it.
      UInt32  numDevices = SLABHIDDevice_C_DLL.HidDevice_GetNumHidDevices(vid, pid);

      for (UInt32 i = 0; i < numDevices; i++)
      {
        // The capacity equals the length passed to the DLL, so the DLL has that much room to
        // write.
        StringBuilder deviceString = new StringBuilder((Int32)MAX_STRING_LENGTH);
        // A device whose string can't be read is skipped and the search continues. The comparison
        // is exact and case-sensitive, so an empty serial matches only a device that reports an
        // empty string.
        if (SLABHIDDevice_C_DLL.HidDevice_GetHidString(i, vid, pid, HID_SERIAL_STRING, deviceString, MAX_STRING_LENGTH) == 0 &&
            deviceString.ToString() == serial)
        {
          index = i;
          status = true;
          // Stops at the first match, so if two devices share a serial, the lower index wins.
          break;
        }
      }

      return status;
    }

    public Boolean Connect(UInt16 vid, UInt16 pid, String serial, UInt32 getReportTimeout, UInt32 setReportTimeout)
    {
      Boolean status = false;
      UInt32  index = 0;

      // Open runs only after a successful lookup, with the index that lookup found; for example, a
      // match on the second device opens index 1.
      if (GetDeviceIndex(vid, pid, serial, ref index) &&
          SLABHIDDevice_C_DLL.HidDevice_Open(ref m_device, index, vid, pid, NUM_INPUT_BUFFERS) == 0)
      {
        // The timeouts apply to the opened m_device, so they can only be set after Open succeeds.
        SetTimeouts(getReportTimeout, setReportTimeout);
        status = true;
      }

      return status;
    }

    public void Close()
    {
      SLABHIDDevice_C_DLL.HidDevice_Close(m_device);
    }

    public Int32 IsOpened()
    {
      return SLABHIDDevice_C_DLL.HidDevice_IsOpened(m_device);
    }

    public UInt16 GetFeatureReportBufferLength()
    {
      return SLABHIDDevice_C_DLL.HidDevice_GetFeatureReportBufferLength(m_device);
    }

    public UInt16 GetInputReportBufferLength()
    {
      return SLABHIDDevice_C_DLL.HidDevice_GetInputReportBufferLength(m_device);
    }

    public UInt16 GetOutputReportBufferLength()
    {
      return SLABHIDDevice_C_DLL.HidDevice_GetOutputReportBufferLength(m_device);
    }

    public UInt32 GetMaxReportRequest()
    {
      return SLABHIDDevice_C_DLL.HidDevice_GetMaxReportRequest(m_device);
    }

    public Byte GetFeatureReport_Control(Byte[] buffer, UInt32 bufferSize)
    {
      return SLABHIDDevice_C_DLL.HidDevice_GetFeatureReport_Control(m_device, buffer, bufferSize);
    }

    public Byte SetFeatureReport_Control(Byte[] buffer, UInt32 bufferSize)
    {
      return SLABHIDDevice_C_DLL.HidDevice_SetFeatureReport_Control(m_device, buffer, bufferSize);
    }

    public Byte SetOutputReport_Interrupt(Byte[] buffer, UInt32 bufferSize)
    {
      return SLABHIDDevice_C_DLL.HidDevice_SetOutputReport_Interrupt(m_device, buffer, bufferSize);
    }

    public Byte GetInputReport_Interrupt(Byte[] buffer, UInt32 bufferSize, UInt32 numReports, ref UInt32 bytesReturned)
    {
      return SLABHIDDevice_C_DLL.HidDevice_GetInputReport_Interrupt(m_device, buffer, bufferSize, numReports, ref bytesReturned);
    }

    public void GetTimeouts(ref UInt32 getReportTimeout, ref UInt32 setReportTimeout)
    {
      SLABHIDDevice_C_DLL.HidDevice_GetTimeouts(m_device, ref getReportTimeout, ref setReportTimeout);
    }

    /// <summary>
    /// Connect calls this as well, so a later call replaces the timeouts given there.
    /// </summary>
    public void SetTimeouts(UInt32 getReportTimeout, UInt32 setReportTimeout)
    {
      SLABHIDDevice_C_DLL.HidDevice_SetTimeouts(m_device, getReportTimeout, setReportTimeout);
    }
  }
}
