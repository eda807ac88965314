using System;
using System.IO;
using Xunit;

// The stand-in dongle is one state per process, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
  /// <summary>
  /// Sets up the dongle that the stand-in for SLABHIDDevice_C.dll offers. Each test plugs in its own
  /// serial, so that it starts from a fresh dongle.
  /// </summary>
  static class Dongle
  {
    public const UInt16 VID = 0x10C4;
    public const UInt16 PID = 0x8468;
    public const UInt16 BOOTLOADER_VERSION = 0x0100;
    public const UInt16 APPLICATION_VERSION = 0x0102;

    // A dongle in application mode that runs the UART demo at APPLICATION_VERSION
    public static void Plug(String serial)
    {
      Environment.SetEnvironmentVariable("SLABHID_DEVICES", String.Format("{0:X}:{1:X}:{2}:2:{3:X}:{4:X}",
                                         VID, PID, serial, APPLICATION_VERSION, BOOTLOADER_VERSION));
    }

    // An Intel hex data record of those bytes at that address
    public static String HexRecord(UInt16 address, Byte[] data)
    {
      String record = String.Format(":{0:X2}{1:X4}00", data.Length, address);
      Byte sum = (Byte)(data.Length + (address >> 8) + address);
      foreach (Byte b in data)
      {
        record += b.ToString("X2");
        sum += b;
      }
      return record + ((Byte)(0x100 - sum)).ToString("X2");
    }

    // An Intel hex file of those records and the end-of-file record
    public static String HexFile(params String[] records)
    {
      String fileName = Path.GetTempFileName();
      File.WriteAllText(fileName, String.Join("\n", records) + "\n:00000001FF\n");
      return fileName;
    }
  }
}
