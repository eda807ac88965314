/*
 * Adds the UART demo firmware's reports to the common dongle application reports. Feature reports
 * switch the UART on or off and trigger a reset, each by writing one value byte after the report
 * ID. Received serial data is drained in one non-blocking interrupt read of several input reports,
 * each laid out as ID, byte count, data. Outgoing data is split into chunks, each sent as one
 * output report with the same ID, count, data layout.
 */
using System;
using System.Collections.Generic;
using EZRadioPro_Dongle;

namespace Uart_Demo
{
  public class HidUartApp : HidApplication
  {
    /// <summary>
    /// Returned only by SetUartData, matching transfer results 0x00, 0x04 and any other value.
    /// </summary>
    public enum Status
    {
      success = 0,
      fail,
      timeout
    };

    // UART Demo HID Application Feature Report IDs
    protected const Byte ID_GET_SET_UART_EN = 0x20;
    /// <summary>
    /// Feature report IDs go in byte 0, value bytes in byte 1.
    /// </summary>
    protected const Byte ID_SET_UART_RST    = 0x21;

    // UART Demo HID Application Output Report IDs
    protected const Byte ID_UART_RX = 0x01;
    /// <summary>
    /// Input reports whose byte 0 is ID_UART_RX carry received data; output reports start with
    /// ID_UART_TX.
    /// </summary>
    protected const Byte ID_UART_TX = 0x02;

    /// <summary>
    /// Writes 1 to the UART enable report.
    /// </summary>
    public Boolean Start()
    {
      Boolean status = false;
      Byte[]  buffer;

      if (IsOpened() == 1)
      {
        buffer = new Byte[GetFeatureReportBufferLength()];
        buffer[0] = ID_GET_SET_UART_EN;
        buffer[1] = 0x01;
        if (SetFeatureReport_Control(buffer, (UInt32)buffer.Length) == 0)
        {
          status = true;
        }
      }

      return status;
    }

    /// <summary>
    /// Writes 0 to the same report Start uses.
    /// </summary>
    public Boolean Stop()
    {
      Boolean status = false;
      Byte[]  buffer;

      if (IsOpened() == 1)
      {
        buffer = new Byte[GetFeatureReportBufferLength()];
        buffer[0] = ID_GET_SET_UART_EN;
        buffer[1] = 0x00;
        if (SetFeatureReport_Control(buffer, (UInt32)buffer.Length) == 0)
        {
          status = true;
        }
      }

      return status;
    }

    /// <summary>
    /// Writes 1 to the reset report; success means only that the set report was accepted.
    /// </summary>
    public Boolean ResetRF()
    {
      Boolean status = false;
      Byte[]  buffer;

      if (IsOpened() == 1)
      {
        buffer = new Byte[GetFeatureReportBufferLength()];
        buffer[0] = ID_SET_UART_RST;
        buffer[1] = 0x01;
        if (SetFeatureReport_Control(buffer, (UInt32)buffer.Length) == 0)
        {
          status = true;
        }
      }

      return status;
    }

    /// <summary>
    /// Returns true with a new array, possibly empty if none of the reports carry RX data, only
    /// when the read succeeds and returns at least one byte.
    /// </summary>
    public Boolean GetUartData(ref Byte[] uartData)
    {
      Boolean       status = false;
      uint          numReports;
      uint          inputReportBufferLength;
      uint          bufferLength;
      uint          bytesReturned;
      uint          getReportTimeout;
      uint          setReportTimeout;
      Byte          result;
      Byte[]        inputReportBuffer;
      List<Byte>    data;

      if (IsOpened() == 1)
      {
        numReports = GetMaxReportRequest();
        inputReportBufferLength = GetInputReportBufferLength();
        // With 8 reports of 64 bytes the buffer holds 512 bytes.
        bufferLength = numReports * inputReportBufferLength;
        bytesReturned = 0;
        inputReportBuffer = new byte[bufferLength];
        getReportTimeout = 0;
        setReportTimeout = 0;
        data = new List<byte>((Int32)bufferLength);

        // The get timeout is set to zero just for this read, then restored, so the call does not
        // wait for reports that have not arrived yet.
        GetTimeouts(ref getReportTimeout, ref setReportTimeout);
        SetTimeouts(0, setReportTimeout);
        result = GetInputReport_Interrupt(inputReportBuffer, (UInt32)inputReportBuffer.Length, numReports, ref bytesReturned);
        SetTimeouts(getReportTimeout, setReportTimeout);

        // 0x04 is accepted as well as 0x00; bytesReturned alone decides how much is parsed.
        if (result == 0x00 || result == 0x04)
        {
          // No bytes means false with uartData untouched, so false also covers "nothing received".
          if (bytesReturned > 0)
          {
            // Steps one report at a time: 128 bytes returned with 64-byte reports visits offsets 0
            // and 64.
            for (UInt32 index = 0; index < bytesReturned; index += inputReportBufferLength)
            {
              if (inputReportBuffer[index] == ID_UART_RX)
              {
                // Byte 1 gives the payload length, which starts at byte 2 of the report.
                Byte count = inputReportBuffer[index + 1];
                for (UInt32 i = 0; i < count; i++)
                  data.Add(inputReportBuffer[index + 2 + i]);
              }
            }

            uartData = new byte[data.Count];
            data.CopyTo(uartData);
            status = true;
          }
        }
      }

      return status;
    }

    /// <summary>
    /// Sends uartData in order, stopping at the first report that fails or times out.
    /// </summary>
    public Status SetUartData(Byte[] uartData)
    {
      UInt32        bufferLength;
      Byte[]        outputBuffer;
      Byte          result;
      Status        status = Status.fail;

      if (IsOpened() == 1)
      {
        bufferLength = GetOutputReportBufferLength();
        outputBuffer = new Byte[bufferLength];
        UInt32 sent = 0;
        // An empty array never enters the loop, so the result stays Status.fail.
        while (sent != uartData.Length)
        {
          // 150 bytes go out as chunks of 62, 62 and 26.
          UInt32 packetSize = Math.Min((UInt32)uartData.Length - sent, 62);
          outputBuffer[0] = ID_UART_TX;
          outputBuffer[1] = (Byte)packetSize;

          for (UInt32 index = 0; index < packetSize; index++)
            outputBuffer[index + 2] = uartData[sent + index];
          // The buffer is reused, so bytes past the current chunk keep earlier data; the count
          // byte marks where the payload ends.
          result = SetOutputReport_Interrupt(outputBuffer, (UInt32)outputBuffer.Length);

          if (result == 0x00)
          {
            sent += packetSize;
            status = Status.success;
          }
          else if (result == 0x04)
          {
            // A timeout or failure after earlier chunks went out does not report how many bytes
            // were sent.
            status = Status.timeout;
            break;
          }
          else
          {
            status = Status.fail;
            break;
          }
        }
      }

      return status;
    }
  }
}
