using System;

namespace EZRadioPro_Dongle
{
  /// <summary>
  /// Each method returns false both when the device is closed and when the transfer fails, leaving
  /// any ref argument unchanged.
  /// </summary>
  public class HidApplication : SLAB_HID_DEVICE.Hid
  {
    // Application Identification
    public const UInt16 APP_BOOTLOADER            = 0x0000;
    /// <summary>
    /// Values that GetApplicationType can report for the running firmware.
    /// </summary>
    public const UInt16 APP_NETWORK_DEMO          = 0x0001;
    public const UInt16 APP_UART_DEMO             = 0x0002;
    public const UInt16 APP_EZ_RADIO_PRO_SNIFFER  = 0x0003;
    public const UInt16 APP_WMBUS_SNIFFER         = 0x0004;
    public const UInt16 APP_WDS                   = 0x0005;
    public const UInt16 APP_RESERVED_1            = 0x0006;
    public const UInt16 APP_RESERVED_2            = 0x0007;

    // Common HID Application Feature Report IDs
    protected const Byte ID_GET_APP_TYPE          = 0x10;
    /// <summary>
    /// Written to byte 0 of the feature report buffer to select the report.
    /// </summary>
    protected const Byte ID_GET_BL_VER            = 0x11;
    protected const Byte ID_GET_APP_VER           = 0x12;
    protected const Byte ID_GET_SET_IDENTIFY      = 0x13;
    protected const Byte ID_GET_SET_BL_MODE       = 0x14;

    /// <summary>
    /// Builds a full-length feature report with only the ID set, reads it back in place, and takes
    /// the value from bytes 1 and 2.
    /// </summary>
    public Boolean GetApplicationType(ref UInt16 application)
    {
      Boolean   status = false;
      Byte[]    buffer;

      // HidDevice_IsOpened returns an Int32, so the open state is tested against 1.
      if (IsOpened() == 1)
      {
        buffer = new Byte[GetFeatureReportBufferLength()];
        buffer[0] = ID_GET_APP_TYPE;
        if (GetFeatureReport_Control(buffer, (UInt32)buffer.Length) == 0)
        {
          // Little-endian: buffer[1] 0x05 and buffer[2] 0x00 give 0x0005, which equals APP_WDS.
          application = (UInt16)((buffer[2] << 8) | buffer[1]);
          status = true;
        }
      }

      return status;
    }

    /// <summary>
    /// Same exchange as GetApplicationType, with the bootloader version report ID.
    /// </summary>
    public Boolean GetBootloaderVersion(ref UInt16 version)
    {
      Boolean   status = false;
      Byte[]    buffer;

      if (IsOpened() == 1)
      {
        buffer = new Byte[GetFeatureReportBufferLength()];
        buffer[0] = ID_GET_BL_VER;
        if (GetFeatureReport_Control(buffer, (UInt32)buffer.Length) == 0)
        {
          version = (UInt16)((buffer[2] << 8) | buffer[1]);
          status = true;
        }
      }

      return status;
    }

    /// <summary>
    /// Same exchange again, with the application version report ID.
    /// </summary>
    public Boolean GetApplicationVersion(ref UInt16 version)
    {
      Boolean   status = false;
      Byte[]    buffer;

      if (IsOpened() == 1)
      {
        buffer = new Byte[GetFeatureReportBufferLength()];
        buffer[0] = ID_GET_APP_VER;
        if (GetFeatureReport_Control(buffer, (UInt32)buffer.Length) == 0)
        {
          version = (UInt16)((buffer[2] << 8) | buffer[1]);
          status = true;
        }
      }

      return status;
    }

    /// <summary>
    /// A set report only, so success means the device accepted it; nothing is read back.
    /// </summary>
    public Boolean Identify()
    {
      Boolean   status = false;
      Byte[]    buffer;

      if (IsOpened() == 1)
      {
        buffer = new Byte[GetFeatureReportBufferLength()];
        buffer[0] = ID_GET_SET_IDENTIFY;
        buffer[1] = 0x10;
        if (SetFeatureReport_Control(buffer, (UInt32)buffer.Length) == 0)
        {
          status = true;
        }
      }

      return status;
    }

    /// <summary>
    /// FormWait calls this after Connect to compare the mode with the one it waits for.
    /// </summary>
    public Boolean GetBootloadMode(ref Boolean mode)
    {
      Boolean   status = false;
      Byte[]    buffer;

      if (IsOpened() == 1)
      {
        buffer = new Byte[GetFeatureReportBufferLength()];
        buffer[0] = ID_GET_SET_BL_MODE;
        if (GetFeatureReport_Control(buffer, (UInt32)buffer.Length) == 0)
        {
          // Any nonzero value in byte 1 counts as bootload mode.
          if (buffer[1] == 0x00)
            mode = false;
          else
            mode = true;

          status = true;
        }
      }

      return status;
    }

    /// <summary>
    /// Writes 1 or 0 in byte 1 of the same report ID that GetBootloadMode reads.
    /// </summary>
    public Boolean SetBootloadMode(Boolean mode)
    {
      Boolean status = false;
      Byte[]  buffer;

      if (IsOpened() == 1)
      {
        buffer = new Byte[GetFeatureReportBufferLength()];
        buffer[0] = ID_GET_SET_BL_MODE;
        if (mode == true)
          buffer[1] = 0x01;
        else
          buffer[1] = 0x00;
        if (SetFeatureReport_Control(buffer, (UInt32)buffer.Length) == 0)
        {
          status = true;
        }
      }

      return status;
    }
  }
}
