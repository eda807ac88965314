/*
 * Runs HidBootloader and both forms against the dongle that Dongle.Plug sets up. The tests cover a
 * full bootload checked in the flash file named by SLABHID_FLASH, error statuses, FormWait's
 * outcomes, FormBootload's Result and PrepareConnect. Each test uses its own serial.
 */
using System;
using System.IO;
using System.Windows.Forms;
using EZRadioPro_Dongle;
using Xunit;

namespace Tests
{
  public class HidBootloaderTests
  {
    /// <summary>
    /// Written at 0x0002, so flash bytes 0 and 1 stay 0xFF, as does byte 0x0007 just past these
    /// five.
    /// </summary>
    private static readonly Byte[] PAGE_0_DATA = { 0x02, 0x01, 0x00, 0x75, 0x81 };
    private static readonly Byte[] PAGE_123_DATA = { 0xAA, 0x55, 0x12 };

    // A hex file that starts with an extended linear address record, as toolchains emit it, then has
    // records on page 0 and on page 123, which holds the validation signature
    private static String GoodHexFile()
    {
      // 0xF600 is 123 × 0x200, so the pages here are 512 bytes; the leading record sets the upper
      // address to 0.
      return Dongle.HexFile(":020000040000FA", Dongle.HexRecord(0x0002, PAGE_0_DATA), Dongle.HexRecord(0xF600, PAGE_123_DATA));
    }

    // A fresh dongle set into bootload mode, as PrepareConnect leaves it
    private static void PlugInBootloadMode(String serial)
    {
      Dongle.Plug(serial);
      HidApplication app = new HidApplication();
      Assert.True(app.Connect(Dongle.VID, Dongle.PID, serial, 500, 500));
      Assert.True(app.SetBootloadMode(true));
      // Closed so that Bootload opens the dongle itself.
      app.Close();
    }

    private static HidBootloader Bootloader()
    {
      return new HidBootloader(Dongle.BOOTLOADER_VERSION, HidApplication.APP_UART_DEMO, Dongle.APPLICATION_VERSION);
    }

    [Fact]
    public void BootloadWritesTheHexFileAndReturnsToTheApplication()
    {
      String flashFileName = Path.GetTempFileName();
      // Set before plugging, so the dongle writes its flash image to this file.
      Environment.SetEnvironmentVariable("SLABHID_FLASH", flashFileName);
      PlugInBootloadMode("BOOTLOAD");

      // Passes null for the worker, so Bootload runs without a BackgroundWorker.
      Assert.Equal(HidBootloader.BootloadStatus.Success, Bootloader().Bootload(Dongle.VID, Dongle.PID, "BOOTLOAD", GoodHexFile(), null));

      HidApplication app = new HidApplication();
      Boolean mode = true;
      // A fresh connection shows that the dongle has left bootload mode.
      Assert.True(app.Connect(Dongle.VID, Dongle.PID, "BOOTLOAD", 500, 500));
      Assert.True(app.GetBootloadMode(ref mode));
      Assert.False(mode);

      Byte[] flash = File.ReadAllBytes(flashFileName);
      // 0x10000 bytes is the whole 16-bit address space.
      Assert.Equal(0x10000, flash.Length);
      Assert.Equal(new Byte[] { 0xFF, 0xFF }, new ArraySegment<Byte>(flash, 0x0000, 2));
      Assert.Equal(PAGE_0_DATA, new ArraySegment<Byte>(flash, 0x0002, PAGE_0_DATA.Length));
      Assert.Equal(0xFF, flash[0x0002 + PAGE_0_DATA.Length]);
      Assert.Equal(PAGE_123_DATA, new ArraySegment<Byte>(flash, 0xF600, PAGE_123_DATA.Length));
      Assert.Equal(new Byte[] { 0xC2, 0x3D }, new ArraySegment<Byte>(flash, 0xF7FC, 2));
    }

    [Fact]
    public void BootloadErrors()
    {
      // the last data byte changed from 0x81 to 0x80, the checksum left as it was
      String badChecksum = Dongle.HexFile(Dongle.HexRecord(0x0000, PAGE_0_DATA).Replace("7581", "7580"));

      PlugInBootloadMode("BLERRORS");
      // A path that doesn't exist gives InvalidFile.
      Assert.Equal(HidBootloader.BootloadStatus.InvalidFile, Bootloader().Bootload(Dongle.VID, Dongle.PID, "BLERRORS", "/nonexistent.hex", null));
      Assert.Equal(HidBootloader.BootloadStatus.InvalidChecksum, Bootloader().Bootload(Dongle.VID, Dongle.PID, "BLERRORS", badChecksum, null));

      // A new serial plugs a dongle in application mode, so even the good file is refused.
      Dongle.Plug("APPMODE");
      Assert.Equal(HidBootloader.BootloadStatus.NotInBootloadMode, Bootloader().Bootload(Dongle.VID, Dongle.PID, "APPMODE", GoodHexFile(), null));
    }

    [Fact]
    public void FormWaitWaitsForTheDongleInTheAskedMode()
    {
      Dongle.Plug("WAIT");

      Assert.Equal(DialogResult.OK, new FormWait(Dongle.VID, Dongle.PID, "WAIT", false, 2000, 0).ShowDialog());
      // A serial that isn't plugged ends in Abort instead of OK.
      Assert.Equal(DialogResult.Abort, new FormWait(Dongle.VID, Dongle.PID, "ABSENT", false, 100, 0).ShowDialog());
    }

    [Fact]
    public void FormBootloadEndsWithTheBootloadResult()
    {
      PlugInBootloadMode("FORMBL");
      FormBootload form = new FormBootload(Dongle.BOOTLOADER_VERSION, HidApplication.APP_UART_DEMO, Dongle.APPLICATION_VERSION,
                                           Dongle.VID, Dongle.PID, "FORMBL", GoodHexFile());

      // ShowDialog returns only after WorkComplete has closed the form, so Result is final here.
      form.ShowDialog();
      Assert.Equal(HidBootloader.BootloadStatus.Success, form.Result);
    }

    [Fact]
    public void PrepareConnect()
    {
      Dongle.Plug("PREPARE");

      // The plugged versions match Bootloader(), so PrepareConnect succeeds even though the hex
      // file doesn't exist.
      Assert.True(Bootloader().PrepareConnect(Dongle.VID, Dongle.PID, "PREPARE", "/nonexistent.hex"));
      // An empty serial matches no plugged device.
      Assert.False(Bootloader().PrepareConnect(Dongle.VID, Dongle.PID, "", "/nonexistent.hex"));
    }
  }
}
