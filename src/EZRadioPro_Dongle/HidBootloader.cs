/*
 * Updates device firmware over HID. PrepareConnect asks the running application whether its type
 * and version match the expected values. If they don't, and the user agrees, it switches the
 * device to bootload mode, waits for it to enumerate, shows a bootload dialog, then waits for the
 * application to enumerate again. Bootload does the transfer: it parses a hex file into a 64 KB
 * image and notes which 512-byte pages it touches, unlocks flash and erases the validation page,
 * erases and writes each noted page in CRC-checked chunks of at most 50 bytes, then writes the
 * validation signature and relocks flash. Each device exchange is one output report answered by
 * one input report over the shared m_hidApp connection.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.ComponentModel;

namespace EZRadioPro_Dongle
{
    public class HidBootloader
    {
        /// <summary>
        /// Success, Fail, InvalidAddress and FlashProtected have the same numeric values as the
        /// COMMAND_ status bytes (0x00, 0x01, 0x80, 0x81), so the command methods cast the device's
        /// status byte straight to this enum.
        /// </summary>
        public enum BootloadStatus
        {
          Success = 0,
          Fail = 1,
          InvalidAddress = 128,
          FlashProtected = 129,
          InvalidDevice = 130,
          InvalidFile = 131,
          InvalidRecord = 132,
          InvalidChecksum = 133,
          InvalidCrc = 134,
          NotInBootloadMode = 135,
          Cancelled = 136
        };

        // timeout assocated with HID Read operations
        protected const uint HID_READ_TIMEOUT = 2000;

        // timeout assocated with HID Write operations
        protected const uint HID_WRITE_TIMEOUT = 2000;

        // timeout assocated with waiting for HID devices to enumerate
        protected const uint HID_ENUMERATE_TIMEOUT = 20000;

        // definitions for bootloader reports sent to device
        protected const byte ID_BL = 0x80;

        // definitions for reports received from device
        protected const byte ID_BLR = 0x80;

        // bootloader command codes
        protected const byte BL_MCUErasePage          = 0xF1;
        protected const byte BL_WriteBytes            = 0xF2;
        protected const byte BL_CRCPage               = 0xF3;
        protected const byte BL_WriteValidation       = 0xF4;
        protected const byte BL_SetFlashKeyCodes      = 0xF5;

        // bootloader response codes
        protected const byte BLR_MCUErasePage         = 0x71;
        protected const byte BLR_WriteBytes           = 0x72;
        protected const byte BLR_CRCPage              = 0x73;
        protected const byte BLR_WriteValidation      = 0x74;
        protected const byte BLR_SetFlashKeyCodes     = 0x75;

        // command success/failure codes
        protected const byte COMMAND_SUCCESS = 0x00;
        protected const byte COMMAND_FAIL = 0x01;
        protected const byte COMMAND_INVALID_ADDRESS = 0x80;
        protected const byte COMMAND_FLASH_PROTECTED = 0x81;

        // write validation bytes
        protected const byte VALIDATION_SIGNATURE_LSB = 0xC2;
        protected const byte VALIDATION_SIGNATURE_MSB = 0x3D;
        /// <summary>
        /// Address inside the page that holds the signature. 0xF7FC / 512 is 123, so Bootload's
        /// first erase clears page 123 (0xF600 to 0xF7FF) before any data page is written.
        /// </summary>
        protected const ushort VALIDATION_SIGNATURE_ADDR = 0xF7FC;

        // bootloader version
        protected ushort m_bootloaderVersion;

        // application type and version currently being bootloaded
        protected ushort m_applicationType;
        protected ushort m_applicationVersion;

        // interface to HID application running on the device
        protected HidApplication m_hidApp = new HidApplication();

        // internal flash memory image (of application code space)
        protected byte[] m_flashMemory = new byte[0x10000];
        /// <summary>
        /// One dirty flag per 512-byte page. 128 × 512 = 0x10000, so the flags cover exactly the
        /// image above. LoadHexFile sets the flag of every byte it stores, and Bootload sends only
        /// flagged pages.
        /// </summary>
        protected bool[] m_flashPageModified = new bool[128];


        // constructor for HID bootloader object
        public HidBootloader(ushort bootloaderVersion, ushort applicationType, ushort applicationVersion)
        {
            // These are the expected values: IsBootloadRequired compares the running application's
            // type and version with them, IsBootloadable requires an exact bootloader version
            // match, and all three are passed on to the bootload dialog.
            m_bootloaderVersion = bootloaderVersion;
            m_applicationType = applicationType;
            m_applicationVersion = applicationVersion;
        }

        // destructor for bootloader application object
        ~HidBootloader()
        {
        }

        // check application type and version, set the device into bootload mode if required
        public bool PrepareConnect(ushort vid, ushort pid, string serial, string hexFileName)
        {
            bool status = false;

            // An empty serial skips everything, including the connection, and the method returns
            // false without any message.
            if(serial.Length > 0)
            {
                // attempt to connect to device
                if(m_hidApp.Connect(vid, pid, serial, HID_READ_TIMEOUT, HID_WRITE_TIMEOUT))
                {
                    // firmware update required?
                    if(IsBootloadRequired())
                    {
                        // The device is only switched when the user answers Yes; answering No
                        // leaves status false, so the caller sees a failed connect.
                        DialogResult result = MessageBox.Show("The device firmware must be updated.\nDo you wish to continue?", "Update Device Firmware?", MessageBoxButtons.YesNo);

                        if(result == DialogResult.Yes)
                        {
                            // check bootloader version
                            if(IsBootloadable())
                            {
                                // put device into bootloader mode
                                if(EnterBootloadMode())
                                {
                                    // The connection is released here, before the enumeration
                                    // wait, and Close is called again at the end of the method on
                                    // every path once a serial was given.
                                    m_hidApp.Close();
                                    DialogResult waitResult;

                                    // wait for device to enumerate as bootloader device
                                    FormWait formBLWait = new FormWait(vid, pid, serial, true, HID_ENUMERATE_TIMEOUT, 100);
                                    formBLWait.Text = "Enumerating Bootloader...";
                                    waitResult = formBLWait.ShowDialog();
                                    formBLWait.Dispose();

                                    // A Cancel result from the wait form shows no error box, while
                                    // any other non-OK result reports a failure; in both cases
                                    // status stays false.
                                    if(waitResult == DialogResult.OK)
                                    {
                                        // launch the bootload application to update firmware
                                        if(LaunchBootloadDlg(vid, pid, serial, hexFileName))
                                        {
                                            // wait for device to enumerate with new firmware
                                            FormWait formAppWait = new FormWait(vid, pid, serial, false, HID_ENUMERATE_TIMEOUT, 100);
                                            formAppWait.Text = "Enumerating Application...";
                                            waitResult = formAppWait.ShowDialog();
                                            formAppWait.Dispose();

                                            // Only this path and the no-update-needed path set
                                            // status true.
                                            if(waitResult == DialogResult.OK)
                                            {
                                                // setup ok
                                                status = true;
                                            }
                                            else if(waitResult != DialogResult.Cancel)
                                            {
                                                MessageBox.Show("Failed waiting for application to enumerate", "Firmware Update Failed");
                                            }
                                        }
                                    }
                                    else if(waitResult != DialogResult.Cancel)
                                    {
                                        MessageBox.Show("Failed waiting for bootloader to enumerate", "Firmware Update Failed");
                                    }
                                }
                                else
                                {
                                    MessageBox.Show("Failed to enter bootload mode", "Firmware Update Failed");
                                }
                            }
                            else
                            {
                                MessageBox.Show("Incompatible bootloader.", "Firmware Update Failed");
                            }
                        }
                    }
                    else
                    {
                        // firmware upate not required
                        status = true;
                    }
                }
                else
                {
                    MessageBox.Show("Could not connect to " + serial, "Connection Failed");
                }

                // Reached with a non-empty serial whether or not Connect succeeded.
                m_hidApp.Close();
            }

            return status;
        }

        // run the bootload application
        public BootloadStatus Bootload(ushort vid, ushort pid, string serial, string hexFileName, BackgroundWorker bwThread)
        {
            // Each step runs only if the one before returned Success: load the image, unlock
            // flash, erase the validation page, erase and write the dirty pages, write validation,
            // relock, return to application mode. The first status that isn't Success is returned,
            // and Fail is returned if Connect fails.
            BootloadStatus status = BootloadStatus.Fail;
            int dirtyPageCount = 0;
            int bootloadPageCount = 0;
            bool bBootloadMode = false;

            // attempt to connect to device
            if(m_hidApp.Connect(vid, pid, serial, HID_READ_TIMEOUT, HID_WRITE_TIMEOUT))
            {
                // ensure the device is in bootload mode
                if(m_hidApp.GetBootloadMode(ref bBootloadMode) && bBootloadMode)
                {
                    // load the hex file into the flash memory image
                    status = LoadHexFile(hexFileName);

                    if(status == BootloadStatus.Success)
                    {
                        // setup mcu flash key codes
                        status = SetFlashKeyCodes(true);

                        if(status == BootloadStatus.Success)
                        {
                            // erase validation page
                            status = ErasePage(VALIDATION_SIGNATURE_ADDR);

                            if(status == BootloadStatus.Success)
                            {
                                // count total number of pages modified
                                foreach(bool dirty in m_flashPageModified)
                                {
                                    if(dirty)
                                    {
                                        dirtyPageCount++;
                                    }
                                }

                                // download modified pages
                                for(int i=0; i<m_flashPageModified.Length; i++)
                                {
                                    // Cancellation is checked before every page index, dirty or
                                    // not, so a cancel takes effect between pages and never in the
                                    // middle of a page's chunks.
                                    if(bwThread != null && bwThread.CancellationPending)
                                    {
                                        status = BootloadStatus.Cancelled;
                                        break;
                                    }

                                    if(m_flashPageModified[i])
                                    {
                                        // Page i starts at i × 512; the last, page 127, starts at
                                        // 0xFE00, which still fits a ushort.
                                        ushort flashAddress = (ushort)(i * 512);
                                        ushort pageBytesWritten = 0;

                                        // erase page
                                        status = ErasePage(flashAddress);

                                        if(status != BootloadStatus.Success)
                                        {
                                            break;
                                        }

                                        // write page in chunks
                                        while(pageBytesWritten < 512)
                                        {
                                            // A 512-byte page goes out as ten 50-byte chunks and a
                                            // final chunk: after ten chunks pageBytesWritten is
                                            // 500, leaving 12. The 50 is the upper limit
                                            // WriteBytes accepts.
                                            ushort transferSize = (ushort)(512 - pageBytesWritten);

                                            // max transfer size is 50
                                            transferSize = Math.Min(transferSize, (ushort)50);

                                            // copy data to packet
                                            byte[] data = new byte[transferSize];
                                            Array.Copy(m_flashMemory, flashAddress, data, 0, transferSize);

                                            // write packet
                                            status = WriteBytes(data, flashAddress);
                                            if(status != BootloadStatus.Success)
                                            {
                                                // This break leaves only the chunk loop; the status
                                                // check after the progress update then leaves the
                                                // page loop.
                                                break;
                                            }

                                            flashAddress += transferSize;
                                            pageBytesWritten += transferSize;
                                        }

                                        // A page whose chunk failed is still counted before the
                                        // loop stops.
                                        bootloadPageCount++;

                                        // update progress bar
                                        if(bwThread != null && dirtyPageCount > 0)
                                        {
                                            // For example, the 3rd of 8 dirty pages reports 3 ×
                                            // 100 / 8 = 37 percent with integer division; the last
                                            // dirty page reports exactly 100.
                                            bwThread.ReportProgress((bootloadPageCount*100)/dirtyPageCount);
                                        }

                                        // if any errors were encountered, stop writing
                                        if(status != BootloadStatus.Success)
                                        {
                                            break;
                                        }
                                    }
                                }

                                if(status == BootloadStatus.Success)
                                {
                                    // write validation data
                                    status = WriteValidation();

                                    if(status == BootloadStatus.Success)
                                    {
                                        // remove flash key codes
                                        status = SetFlashKeyCodes(false);

                                        if(status == BootloadStatus.Success)
                                        {
                                            // put device back into application mode
                                            m_hidApp.SetBootloadMode(false);
                                        }
                                    }
                                }
                                else if(status == BootloadStatus.Cancelled)
                                {
                                    // The result of this relock is ignored, so Cancelled is still
                                    // returned and the device is left in bootload mode.
                                    SetFlashKeyCodes(false);
                                }
                            }
                        }
                    }
                }
                else
                {
                    status = BootloadStatus.NotInBootloadMode;
                }
            }

            // Runs whether or not Connect succeeded.
            m_hidApp.Close();

            return status;
        }

        // check application type and version against hardcoded values
        protected bool IsBootloadRequired()
        {
            // Starts as true and becomes false only when all three queries succeed and the device
            // is in application mode with type and version both equal to the expected values. A
            // failed query, bootload mode, or any version difference, higher or lower, means an
            // update is required.
            bool status = true;
            bool bBootloadMode = false;
            ushort appType = 0;
            ushort appVersion = 0;

            if(m_hidApp.GetBootloadMode(ref bBootloadMode) && bBootloadMode == false &&
                m_hidApp.GetApplicationType(ref appType) && appType == m_applicationType &&
                m_hidApp.GetApplicationVersion(ref appVersion) && appVersion == m_applicationVersion)
            {
                // device should be already running the correct application
                status = false;
            }

            return status;
        }

        // verify boot loader is compatible with this software
        protected bool IsBootloadable()
        {
            bool status = false;
            ushort bootloaderVersion = 0;

            // Exact match only; a newer or older bootloader, or a failed query, makes the device
            // not bootloadable.
            if(m_hidApp.GetBootloaderVersion(ref bootloaderVersion) && bootloaderVersion == m_bootloaderVersion)
            {
                status = true;
            }

            return status;
        }

        // put device into bootload mode
        protected bool EnterBootloadMode()
        {
            bool status = false;
            bool bBootloadMode = false;

            // If the mode query fails the method still tries to set bootload mode and returns
            // whatever that call reports.
            if(m_hidApp.GetBootloadMode(ref bBootloadMode) && bBootloadMode == true)
            {
                // already in this state
                status = true;
            }
            else if(m_hidApp.SetBootloadMode(true)) 
            {
                status = true;
            }

            return status;
        }

        // display bootload dialog to update device firmware
        protected bool LaunchBootloadDlg(ushort vid, ushort pid, string serial, string hexFileName)
        {
            bool status = false;
            // The dialog's Result carries the outcome of the bootload. Each failure kind gets its
            // own message and Cancelled gets none; only Success makes this method return true.
            FormBootload formBootload = new FormBootload(m_bootloaderVersion, m_applicationType, m_applicationVersion, vid, pid, serial, hexFileName);

            formBootload.ShowDialog();

            if(formBootload.Result == BootloadStatus.Success)
            {
                // bootload completed successfully
                status = true;
            }
            else if(formBootload.Result == BootloadStatus.InvalidDevice)
            {
                MessageBox.Show("Could not connect to " + serial, "Firmware Update Failed");
            }
            else if(formBootload.Result == BootloadStatus.InvalidFile)
            {
                MessageBox.Show("Could not open\n" + hexFileName, "Firmware Update Failed");
            }
            else if(formBootload.Result != BootloadStatus.Cancelled)
            {
                // Checksum and record errors both come from parsing the hex file, so they share
                // one message.
                if(formBootload.Result == BootloadStatus.InvalidChecksum || formBootload.Result == BootloadStatus.InvalidRecord)
                {
                    MessageBox.Show("Invalid hex file\n" + hexFileName, "Firmware Update Failed");
                }
                else if(formBootload.Result == BootloadStatus.NotInBootloadMode)
                {
                    MessageBox.Show(serial + " is not in bootload mode", "Firmware Update Failed");
                }
                else if(formBootload.Result != BootloadStatus.Success)
                {
                    MessageBox.Show("Firmware update failed", "Firmware Update Failed");
                }
            }

            formBootload.Dispose();

            return status;
        }


        // reset internal memory image
        protected void Reset()
        {
            // Every byte becomes 0xFF, so gaps inside a page that the hex file doesn't cover are
            // sent as 0xFF when that page is written.
            for(int i=0; i<m_flashMemory.Length; i++)
            {
                m_flashMemory[i] = 0xFF;
            }

            // Clearing the flags stops pages marked by an earlier load from being written again.
            Array.Clear(m_flashPageModified, 0, m_flashPageModified.Length);
        }

        // convert hex data string to raw bytes
        protected byte[] GetBytes(string hexString)
        {
            // Rounds up for odd lengths, and a last lone digit becomes a byte on its own: "ABC"
            // gives len 2 and bytes 0xAB, 0x0C. A non-hex character makes Convert.ToByte throw
            // FormatException, which LoadHexFile turns into InvalidRecord.
            int len = (hexString.Length+1) / 2;
            byte[] bytes = new byte[len];

            for(int i=0; i<len; i++)
            {
                if((i*2+1) >= hexString.Length)
                {
                    bytes[i] = Convert.ToByte(hexString.Substring(i*2, 1), 16);
                }
                else
                {
                    bytes[i] = Convert.ToByte(hexString.Substring(i*2, 2), 16);
                }
            }

            return bytes;
        }

        // calculate CRC16 value on given byte array
        protected ushort Crc(byte[] data)
        {
            // Bitwise CRC-16, least significant bit first: 0x8408 is 0x1021 with its 16 bits
            // reversed. The register starts at zero and gets no final xor. For the single byte
            // 0x01 the eight steps give 0x1189; an empty array gives 0. WriteBytes compares this
            // value with the one the device returns.
            ushort crc = 0x00;                    // Initial Value
            const ushort polynomial = 0x8408;     // generator polynomial

            // iterate over all bytes in data array
            foreach(byte b in data)
            {
                // xor w/LSB
                crc = (ushort)(crc ^ b);

                for(int i=0; i<8; i++)
                {
                    if((crc & 0x01) == 1)
                    {
                        // shift right, then xor with polynomial
                        crc = (ushort)(crc >> 1);
                        crc = (ushort)(crc ^ polynomial);
                    }
                    else
                    {
                        // shift right
                        crc = (ushort)(crc >> 1);
                    }
                }
            }

            return crc;
        }

        // impport hex file into flash memory image
        protected BootloadStatus LoadHexFile(string hexFileName)
        {
            // Returns InvalidChecksum or InvalidRecord for the first bad line, or InvalidFile when
            // the file can't be opened or read. The image is reset first, so a failed load leaves
            // only the records before the bad line.
            BootloadStatus status = BootloadStatus.Success;
            
            // clear flash memory and page modified flags
            Reset();

            try
            {
                // open the hex file and read contents
                TextReader tr = new StreamReader(hexFileName);
                string line;

                while((line = tr.ReadLine()) != null)
                {
                    // Empty lines are skipped; any other line must start with ':' or the load
                    // stops with InvalidRecord.
                    if(line.Length > 0)
                    {
                        try
                        {
                            // check token
                            if(line[0] == ':')
                            {
                                // extract fields
                                byte byteCount = Convert.ToByte(line.Substring(1, 2), 16);
                                ushort address = Convert.ToUInt16(line.Substring(3, 4), 16);
                                byte recordType = Convert.ToByte(line.Substring(7, 2), 16);
                                byte[] data = GetBytes(line.Substring(9, byteCount*2));
                                byte crc = Convert.ToByte(line.Substring(9+(byteCount*2), 2), 16);

                                // calculate checksum
                                byte[] lineData = GetBytes(line.Substring(1));
                                byte sum = 0;
                                foreach (byte b in lineData)
                                {
                                    sum += b;
                                }

                                // compare checksums
                                if(sum != 0)
                                {
                                    status = BootloadStatus.InvalidChecksum;
                                    break;
                                }

                                // copy data records to memory image; end of file, address and
                                // start records hold no image bytes
                                for(ushort i=0; recordType == 0x00 && i<byteCount; i++)
                                {
                                    // Only the 16-bit address field is used. An address plus
                                    // offset past 0xFFFF indexes outside the 64 KB image, throws,
                                    // and ends the load as InvalidRecord. Each byte marks its own
                                    // page, so a record at 0x01FE with four bytes marks pages 0
                                    // and 1.
                                    m_flashMemory[address+i] = data[i];
                                    m_flashPageModified[(address+i)/512] = true;
                                }
                            }
                            else
                            {
                                status = BootloadStatus.InvalidRecord;
                                break;
                            }
                        }
                        catch(Exception)
                        {
                            // invalid hex record
                            status = BootloadStatus.InvalidRecord;
                            // Breaking out of the read loop still reaches the Close call below.
                            break;
                        }
                    }
                }

                // close the file
                tr.Close();
            }
            catch(Exception)
            {
                // failed to open hex file
                status = BootloadStatus.InvalidFile;
            }

            return status;
        }

        // configure bootloader for flash memory writes
        protected BootloadStatus SetFlashKeyCodes(bool enable)
        {
            // The request is report ID, length 3 (command plus two argument bytes), command, then
            // two arguments. A valid reply has the same ID, length 2, the matching response code
            // and a status byte at index 3, cast straight to BootloadStatus. A failed send or
            // receive, or any mismatch in the reply header, returns Fail.
            BootloadStatus status = BootloadStatus.Fail;
            byte[] outputReport = new byte[m_hidApp.GetOutputReportBufferLength()];
            byte[] inputReport = new byte[m_hidApp.GetInputReportBufferLength()];
            uint bytesRead = 0;

            outputReport[0] = ID_BL;
            outputReport[1] = 3;
            outputReport[2] = BL_SetFlashKeyCodes;
            // Bootload enables the keys before its first erase and disables them after the
            // validation write, or on cancel.
            if(enable)
            {
                // enable flash writes
                outputReport[3] = 0xA5;
                outputReport[4] = 0xF1;
            }
            else
            {
                // disable flash writes
                outputReport[3] = 0x00;
                outputReport[4] = 0x00;
            }

            // A nonzero return from either report call counts as failure.
            if(m_hidApp.SetOutputReport_Interrupt(outputReport, (uint)outputReport.Length) == 0 && 
                m_hidApp.GetInputReport_Interrupt(inputReport, (uint)inputReport.Length, 1, ref bytesRead) == 0 &&
                inputReport[0] == ID_BLR && inputReport[1] == 2 && inputReport[2] == BLR_SetFlashKeyCodes)
            {
                status = (BootloadStatus)inputReport[3];
            }

            return status;
        }

        // request device to erase a given page
        protected BootloadStatus ErasePage(ushort address)
        {
            BootloadStatus status = BootloadStatus.Fail;
            byte[] outputReport = new byte[m_hidApp.GetOutputReportBufferLength()];
            byte[] inputReport = new byte[m_hidApp.GetInputReportBufferLength()];
            uint bytesRead = 0;

            // setup request packet
            outputReport[0] = ID_BL;
            outputReport[1] = 3;
            outputReport[2] = BL_MCUErasePage;
            // The address goes out low byte first: 0xF7FC is sent as 0xFC, 0xF7.
            outputReport[3] = (byte)(address & 0xFF);
            outputReport[4] = (byte)(address >> 8);

            if(m_hidApp.SetOutputReport_Interrupt(outputReport, (uint)outputReport.Length) == 0 &&
                m_hidApp.GetInputReport_Interrupt(inputReport, (uint)inputReport.Length, 1, ref bytesRead) == 0 &&
                inputReport[0] == ID_BLR && inputReport[1] == 2 && inputReport[2] == BLR_MCUErasePage)
            {
                // get status from response packet
                status = (BootloadStatus)inputReport[3];
            }

            return status;
        }

        // request device to write a block of data to a given address
        protected BootloadStatus WriteBytes(byte[] data, ushort address)
        {
            BootloadStatus status = BootloadStatus.Fail;
            byte[] outputReport = new byte[m_hidApp.GetOutputReportBufferLength()];
            byte[] inputReport = new byte[m_hidApp.GetInputReportBufferLength()];
            uint bytesRead = 0;

            // Lengths outside 1 to 50 return Fail without touching the device. The output report
            // buffer must hold 5 + data.Length bytes, 55 for a full chunk, or the copy loop
            // throws.
            if(data.Length <= 50 && data.Length > 0)
            {
                // send request packet
                outputReport[0] = ID_BL;
                // Counts the command, both address bytes and the data: 53 for a 50-byte chunk.
                outputReport[1] = (byte)(3 + data.Length);
                outputReport[2] = BL_WriteBytes;
                outputReport[3] = (byte)(address & 0xFF);
                outputReport[4] = (byte)(address >> 8);
                for(int i=0; i<data.Length; i++)
                {
                    outputReport[5+i] = data[i];
                }

                if(m_hidApp.SetOutputReport_Interrupt(outputReport, (uint)outputReport.Length) == 0 &&
                    m_hidApp.GetInputReport_Interrupt(inputReport, (uint)inputReport.Length, 1, ref bytesRead) == 0 &&
                    inputReport[0] == ID_BLR && inputReport[1] == 4 && inputReport[2] == BLR_WriteBytes)
                {
                    // This reply is longer than the others (length 4): after the status comes the
                    // device's CRC of the bytes it received, low byte first at index 4. A CRC
                    // mismatch turns a success into InvalidCrc, while a failure status from the
                    // device is returned as it is, without the CRC check.
                    byte bootloadStatus = inputReport[3];
                    status = (BootloadStatus)bootloadStatus;

                    // if the packet wrote successfully, check the crc
                    if(bootloadStatus == COMMAND_SUCCESS)
                    {
                        // verify crc against bytes written
                        ushort crc = (ushort)(inputReport[4] + (inputReport[5]<<8));
                        if(Crc(data) != crc)
                        {
                            status = BootloadStatus.InvalidCrc;
                        }
                    }
                }
            }

            return status;
        }

        // write validation bytes to flash
        protected BootloadStatus WriteValidation()
        {
            // Success requires a length-4 reply that echoes both signature bytes at indexes 4 and
            // 5; only then is the device's status at index 3 returned, and any mismatch returns
            // Fail.
            BootloadStatus status = BootloadStatus.Fail;
            byte[] outputReport = new byte[m_hidApp.GetOutputReportBufferLength()];
            byte[] inputReport = new byte[m_hidApp.GetInputReportBufferLength()];
            uint bytesRead = 0;

            outputReport[0] = ID_BL;
            outputReport[1] = 3;
            outputReport[2] = BL_WriteValidation;
            outputReport[3] = VALIDATION_SIGNATURE_LSB;
            outputReport[4] = VALIDATION_SIGNATURE_MSB;

            if(m_hidApp.SetOutputReport_Interrupt(outputReport, (uint)outputReport.Length) == 0 &&
                m_hidApp.GetInputReport_Interrupt(inputReport, (uint)inputReport.Length, 1, ref bytesRead) == 0 &&
                inputReport[0] == ID_BLR && inputReport[1] == 4 && inputReport[2] == BLR_WriteValidation &&
                inputReport[4] == VALIDATION_SIGNATURE_LSB && inputReport[5] == VALIDATION_SIGNATURE_MSB)
            {
                // setup status
                status = (BootloadStatus)inputReport[3];
            }

            return status;
        }
    }
}
