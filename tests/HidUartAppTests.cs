/*
 * Tests HidUartApp against a freshly plugged dongle: opening only the plugged serial, reading type
 * and versions, Identify and bootload mode, a UART round trip, and no data after ResetRF or Stop.
 * It also checks that empty data and a closed device give failures, not exceptions.
 */
using System;
using System.Linq;
using Uart_Demo;
using Xunit;

namespace Tests
{
  public class HidUartAppTests
  {
    private HidUartApp Connected(String serial)
    {
      Dongle.Plug(serial);
      HidUartApp app = new HidUartApp();
      Assert.True(app.Connect(Dongle.VID, Dongle.PID, serial, 500, 500));
      return app;
    }

    [Fact]
    public void ConnectOpensOnlyThePresentSerial()
    {
      Dongle.Plug("CONNECT1");
      HidUartApp app = new HidUartApp();

      Assert.False(app.Connect(Dongle.VID, Dongle.PID, "ABSENT", 500, 500));
      // A failed Connect leaves the device closed.
      Assert.Equal(0, app.IsOpened());
      Assert.True(app.Connect(Dongle.VID, Dongle.PID, "CONNECT1", 500, 500));
      Assert.Equal(1, app.IsOpened());
      app.Close();
      Assert.Equal(0, app.IsOpened());
    }

    [Fact]
    public void ReadsApplicationTypeAndVersions()
    {
      HidUartApp app = Connected("VERSIONS");
      UInt16 applicationType = 0, bootloaderVersion = 0, applicationVersion = 0;

      Assert.True(app.GetApplicationType(ref applicationType));
      Assert.True(app.GetBootloaderVersion(ref bootloaderVersion));
      Assert.True(app.GetApplicationVersion(ref applicationVersion));
      // Plug gives the dongle type 2, which is expected to equal APP_UART_DEMO.
      Assert.Equal(HidUartApp.APP_UART_DEMO, applicationType);
      Assert.Equal(Dongle.BOOTLOADER_VERSION, bootloaderVersion);
      Assert.Equal(Dongle.APPLICATION_VERSION, applicationVersion);
    }

    [Fact]
    public void Identifies()
    {
      Assert.True(Connected("IDENTIFY").Identify());
    }

    [Fact]
    public void GetsAndSetsBootloadMode()
    {
      HidUartApp app = Connected("BLMODE");
      Boolean mode = true;

      Assert.True(app.GetBootloadMode(ref mode));
      // A freshly plugged dongle starts in application mode.
      Assert.False(mode);
      Assert.True(app.SetBootloadMode(true));
      Assert.True(app.GetBootloadMode(ref mode));
      Assert.True(mode);
    }

    [Fact]
    public void UartDataComesBackInThreePackets()
    {
      HidUartApp app = Connected("UART");
      // Bytes 0 to 149 in order, so a lost, repeated or reordered byte shows as a mismatch.
      Byte[] sent = Enumerable.Range(0, 150).Select(i => (Byte)i).ToArray();
      Byte[] received = null;

      Assert.True(app.Start());
      Assert.Equal(HidUartApp.Status.success, app.SetUartData(sent));
      Assert.True(app.GetUartData(ref received));
      Assert.Equal(sent, received);
    }

    [Fact]
    public void NothingComesBackAfterStopOrResetRF()
    {
      HidUartApp app = Connected("UARTSTOP");
      Byte[] received = null;

      Assert.True(app.Start());
      app.SetUartData(new Byte[] { 1, 2, 3 });
      Assert.True(app.ResetRF());
      // The bytes sent before ResetRF never come back.
      Assert.False(app.GetUartData(ref received));

      Assert.True(app.Stop());
      // Sending after Stop still succeeds, but nothing is received, and a failed read leaves
      // received null.
      Assert.Equal(HidUartApp.Status.success, app.SetUartData(new Byte[] { 4, 5, 6 }));
      Assert.False(app.GetUartData(ref received));
      Assert.Null(received);
    }

    [Fact]
    public void EmptyDataAndClosedDeviceFail()
    {
      HidUartApp app = Connected("UARTFAIL");
      Byte[] received = null;

      Assert.True(app.Start());
      // An empty array fails even while the UART is started.
      Assert.Equal(HidUartApp.Status.fail, app.SetUartData(new Byte[0]));

      app.Close();
      // After Close, every call returns a failure rather than throwing.
      Assert.Equal(HidUartApp.Status.fail, app.SetUartData(new Byte[] { 1 }));
      Assert.False(app.GetUartData(ref received));
      Assert.False(app.Start());
      Assert.False(app.Identify());
    }
  }
}
