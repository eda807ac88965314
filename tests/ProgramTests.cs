/*
 * Runs Main with the console redirected. The input sends one line and then /quit, so "not sent" is
 * never read. The output must be the version line followed by the line that came back.
 */
using System;
using System.IO;
using Uart_Demo;
using Xunit;

namespace Tests
{
  public class ProgramTests
  {
    [Fact]
    public void MainBridgesStandardInputToTheUart()
    {
      TextReader input = Console.In;
      TextWriter output = Console.Out;
      StringWriter written = new StringWriter();
      Dongle.Plug("PROGRAM");

      Console.SetIn(new StringReader("hello dongle\n/quit\nnot sent\n"));
      Console.SetOut(written);
      try
      {
        // "100" and "102" read as hex match the Dongle versions, so the missing hex file isn't
        // needed.
        Assert.Equal(0, Program.Main(new String[] { "10C4", "8468", "PROGRAM", "/nonexistent.hex", "100", "102" }));
      }
      finally
      {
        Console.SetIn(input);
        Console.SetOut(output);
      }

      // CRLF is folded to LF so the comparison holds on Windows as well.
      Assert.Equal("Application type 0x0002, bootloader version 0x0100, application version 0x0102\n" +
                   "hello dongle\n", written.ToString().Replace("\r\n", "\n"));
    }
  }
}
