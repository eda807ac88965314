/*
 * Declares P/Invoke entry points into the native SLABHIDDevice_C.dll, one static extern method per
 * exported function with the same name. One group takes a device index plus VID and PID and works
 * on devices that are not open; the other takes the uint device value that HidDevice_Open fills
 * in. Most calls return a byte status that the shown callers test against 0 for success, with 0x04
 * handled as a timeout on interrupt transfers. HidApplication and its subclasses reach these calls
 * through the Hid base class.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace SLAB_HID_DEVICE
{
  /// <summary>
  /// No CharSet is given, so StringBuilder arguments marshal as ANSI strings by default.
  /// </summary>
  public class SLABHIDDevice_C_DLL
  {
    // EnumHidDevice
    [DllImportAttribute("SLABHIDDevice_C.dll", EntryPoint = "HidDevice_GetNumHidDevices")]
    public static extern uint HidDevice_GetNumHidDevices(ushort vid, ushort pid);

    /// <summary>
    /// The caller allocates the StringBuilder and passes its capacity as deviceStringLength so the
    /// native side knows how much it may write.
    /// </summary>
    [DllImportAttribute("SLABHIDDevice_C.dll", EntryPoint = "HidDevice_GetHidString")]
    public static extern byte HidDevice_GetHidString(uint deviceIndex, ushort vid, ushort pid, byte hidStringType,       
                                                     StringBuilder deviceString, uint deviceStringLength);

    /// <summary>
    /// Like HidDevice_GetHidString, but the string is chosen by a descriptor index instead of a
    /// type code.
    /// </summary>
    [DllImportAttribute("SLABHIDDevice_C.dll", EntryPoint = "HidDevice_GetHidIndexedString")]
    public static extern byte HidDevice_GetHidIndexedString(uint deviceIndex, ushort vid, ushort pid, uint stringIndex, 
                                                            StringBuilder deviceString, uint deviceStringLength);

    /// <summary>
    /// Reads the VID, PID and release number of the indexed device into the ref arguments without
    /// opening it.
    /// </summary>
    [DllImportAttribute("SLABHIDDevice_C.dll", EntryPoint = "HidDevice_GetHidAttributes")]
    public static extern byte HidDevice_GetHidAttributes(uint deviceIndex, ushort vid, ushort pid, 
                                                         ref ushort deviceVid, ref ushort devicePid, ref ushort deviceReleaseNumber);

    /// <summary>
    /// Fills the ref Guid in place; returns no status.
    /// </summary>
    [DllImportAttribute("SLABHIDDevice_C.dll", EntryPoint = "HidDevice_GetHidGuid")]
    public static extern void HidDevice_GetHidGuid(ref Guid hidGuid);

    /// <summary>
    /// All four results come back through ref arguments; the byte return is the status.
    /// </summary>
    [DllImportAttribute("SLABHIDDevice_C.dll", EntryPoint = "HidDevice_GetHidLibraryVersion")]
    public static extern byte HidDevice_GetHidLibraryVersion(ref byte major, ref byte minor, ref int release, ref int win2k);

    // OpenHidDevice
    [DllImportAttribute("SLABHIDDevice_C.dll", EntryPoint = "HidDevice_Open")]
    public static extern byte HidDevice_Open(ref uint device, uint deviceIndex, ushort vid, ushort pid, uint numInputBuffers);

    /// <summary>
    /// Returns Int32 rather than the byte status; HidApplication treats 1 as open.
    /// </summary>
    [DllImportAttribute("SLABHIDDevice_C.dll", EntryPoint = "HidDevice_IsOpened")]
    public static extern Int32 HidDevice_IsOpened(uint device);

    /// <summary>
    /// Works on an opened device value, like every declaration below it.
    /// </summary>
    [DllImportAttribute("SLABHIDDevice_C.dll", EntryPoint = "HidDevice_GetHandle")]
    public static extern uint HidDevice_GetHandle(uint device);

    [DllImportAttribute("SLABHIDDevice_C.dll", EntryPoint = "HidDevice_GetString")]
    public static extern byte HidDevice_GetString(uint device, byte hidStringType,
                                                  StringBuilder deviceString, uint deviceStringLength);

    [DllImportAttribute("SLABHIDDevice_C.dll", EntryPoint = "HidDevice_GetIndexedString")]
    public static extern byte HidDevice_GetIndexedString(uint device, uint stringIndex,
                                                         StringBuilder deviceString, uint deviceStringLength);

    [DllImportAttribute("SLABHIDDevice_C.dll", EntryPoint = "HidDevice_GetAttributes")]
    public static extern byte HidDevice_GetAttributes(uint device, ref ushort deviceVid, ref ushort devicePid, ref ushort deviceReleaseNumber);

    /// <summary>
    /// Byte 0 of buffer carries the report ID; bufferSize is passed as the full array length by the
    /// callers.
    /// </summary>
    [DllImportAttribute("SLABHIDDevice_C.dll", EntryPoint = "HidDevice_SetFeatureReport_Control")]
    public static extern byte HidDevice_SetFeatureReport_Control(uint device, byte[] buffer, uint bufferSize);

    /// <summary>
    /// A byte[] is blittable, so it is pinned during the call and the report the native code writes
    /// lands in the caller's array.
    /// </summary>
    [DllImportAttribute("SLABHIDDevice_C.dll", EntryPoint = "HidDevice_GetFeatureReport_Control")]
    public static extern byte HidDevice_GetFeatureReport_Control(uint device, byte[] buffer, uint bufferSize);

    /// <summary>
    /// Sends one output report; HidUartApp maps 0x00, 0x04 and other results to success, timeout
    /// and failure.
    /// </summary>
    [DllImportAttribute("SLABHIDDevice_C.dll", EntryPoint = "HidDevice_SetOutputReport_Interrupt")]
    public static extern byte HidDevice_SetOutputReport_Interrupt(uint device, byte[] buffer, uint bufferSize);

    /// <summary>
    /// Reads up to numReports input reports into buffer back to back and sets bytesReturned to the
    /// bytes actually filled.
    /// </summary>
    [DllImportAttribute("SLABHIDDevice_C.dll", EntryPoint = "HidDevice_GetInputReport_Interrupt")]
    public static extern byte HidDevice_GetInputReport_Interrupt(uint device, byte[] buffer, uint bufferSize,
                                                                 uint numReports, ref uint bytesReturned);

    /// <summary>
    /// Size of one input report; HidUartApp steps through the read buffer in multiples of it.
    /// </summary>
    [DllImportAttribute("SLABHIDDevice_C.dll", EntryPoint = "HidDevice_GetInputReportBufferLength")]
    public static extern ushort HidDevice_GetInputReportBufferLength(uint device);

    [DllImportAttribute("SLABHIDDevice_C.dll", EntryPoint = "HidDevice_GetOutputReportBufferLength")]
    public static extern ushort HidDevice_GetOutputReportBufferLength(uint device);

    /// <summary>
    /// Used everywhere to size feature report buffers before the report ID is set.
    /// </summary>
    [DllImportAttribute("SLABHIDDevice_C.dll", EntryPoint = "HidDevice_GetFeatureReportBufferLength")]
    public static extern ushort HidDevice_GetFeatureReportBufferLength(uint device);

    /// <summary>
    /// Upper bound on reports per GetInputReport_Interrupt call; HidUartApp multiplies it by the
    /// input report length to size its buffer.
    /// </summary>
    [DllImportAttribute("SLABHIDDevice_C.dll", EntryPoint="HidDevice_GetMaxReportRequest")]
    public static extern uint HidDevice_GetMaxReportRequest(uint device);

    /// <summary>
    /// Returns Int32 rather than the byte status used by the transfer calls.
    /// </summary>
    [DllImportAttribute("SLABHIDDevice_C.dll", EntryPoint = "HidDevice_FlushBuffers")]
    public static extern Int32 HidDevice_FlushBuffers(uint device);

    [DllImportAttribute("SLABHIDDevice_C.dll", EntryPoint = "HidDevice_CancelIo")]
    public static extern Int32 HidDevice_CancelIo(uint device);

    /// <summary>
    /// Both timeouts come back through ref arguments; HidUartApp saves them here before changing
    /// the get timeout.
    /// </summary>
    [DllImportAttribute("SLABHIDDevice_C.dll", EntryPoint = "HidDevice_GetTimeouts")]
    public static extern void HidDevice_GetTimeouts(uint device, ref uint getReportTimeout, ref uint setReportTimeout);

    /// <summary>
    /// Sets both timeouts at once, so changing one requires passing the current value of the other.
    /// </summary>
    [DllImportAttribute("SLABHIDDevice_C.dll", EntryPoint = "HidDevice_SetTimeouts")]
    public static extern void HidDevice_SetTimeouts(uint device, uint getReportTimeout, uint setReportTimeout);

    /// <summary>
    /// Ends use of the device value obtained from HidDevice_Open.
    /// </summary>
    [DllImportAttribute("SLABHIDDevice_C.dll", EntryPoint = "HidDevice_Close")]
    public static extern byte HidDevice_Close(uint device);
  }
}
