/*
 * Parses six arguments, reading the numbers as hex. It lets PrepareConnect bring the dongle's
 * firmware in line, then connects, prints the type and versions and starts the UART. Each input
 * line is then handled in turn: /quit or end of input stops, /identify and /reset call the device,
 * and anything else is sent as UTF-8. After every line, any data received is printed. The exit
 * code is 1 for bad usage or a failed preparation or connection, and 0 after Stop and Close.
 */
using System;
using System.Text;
using EZRadioPro_Dongle;

namespace Uart_Demo
{
  /// <summary>
  /// Checks the dongle's firmware, updating it where needed, then bridges standard input and output
  /// to the dongle's UART: each line typed is sent, and what arrives is printed.
  /// </summary>
  public class Program
  {
    [STAThread]
    public static int Main(string[] args)
    {
      if (args.Length != 6)
      {
        Console.WriteLine("usage: Uart_Demo VID PID SERIAL FIRMWARE.hex BOOTLOADER_VERSION APPLICATION_VERSION");
        return 1;
      }

      // Base 16, so "10C4" gives 0x10C4 and "100" gives 0x0100; text that isn't hex, or is too
      // large, throws and isn't caught.
      UInt16 vid = Convert.ToUInt16(args[0], 16);
      UInt16 pid = Convert.ToUInt16(args[1], 16);
      String serial = args[2];
      String hexFileName = args[3];
      UInt16 bootloaderVersion = Convert.ToUInt16(args[4], 16);
      UInt16 applicationVersion = Convert.ToUInt16(args[5], 16);

      // Only the versions come from the arguments; the application type is always the UART demo.
      HidBootloader bootloader = new HidBootloader(bootloaderVersion, HidApplication.APP_UART_DEMO, applicationVersion);
      if (!bootloader.PrepareConnect(vid, pid, serial, hexFileName))
      {
        return 1;
      }

      HidUartApp app = new HidUartApp();
      UInt16 applicationType = 0;
      if (!app.Connect(vid, pid, serial, 500, 500))
      {
        return 1;
      }
      // The results are ignored. A failed read leaves applicationType at 0 and the version
      // variables at their argument values.
      app.GetApplicationType(ref applicationType);
      app.GetBootloaderVersion(ref bootloaderVersion);
      app.GetApplicationVersion(ref applicationVersion);
      Console.WriteLine("Application type 0x{0:X4}, bootloader version 0x{1:X4}, application version 0x{2:X4}",
                        applicationType, bootloaderVersion, applicationVersion);
      app.Start();

      String line;
      // /quit is tested before the commands, and a null line (end of input) ends the loop as well.
      while ((line = Console.ReadLine()) != null && line != "/quit")
      {
        if (line == "/identify")
        {
          app.Identify();
        }
        else if (line == "/reset")
        {
          app.ResetRF();
        }
        else
        {
          HidUartApp.Status status = app.SetUartData(Encoding.UTF8.GetBytes(line));
          if (status != HidUartApp.Status.success)
          {
            Console.WriteLine(status);
          }
        }

        // Polls once after every line, commands included; a false or empty read prints nothing.
        Byte[] uartData = new Byte[0];
        if (app.GetUartData(ref uartData) && uartData.Length > 0)
        {
          Console.WriteLine(Encoding.UTF8.GetString(uartData));
        }
      }

      app.Stop();
      app.Close();
      return 0;
    }
  }
}
