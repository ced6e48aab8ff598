/*
 * Drives the device's bootloader over the packet exchange inherited from usb_interface, turning
 * region-level operations on a PIC image into 64-byte command packets. The typed BootCommand packs
 * a command, a count and a 24-bit address sent low byte first, then hands it to the base
 * BootCommand, which sends it and waits for the reply. Write erases first, then writes and reads
 * back each region in 16-byte chunks; Verify does only the read-back; Read fills a PIC from the
 * device in chunks of at most 59 bytes. Write, Verify, Read and Erase report percentage progress
 * and a status string through the BackgroundWorker passed in.
 */
using System;
using System.ComponentModel;
using HexFileReader;

namespace usb_api
{
  public class Bootloader_Interface : usb_interface
  {
    // Bootloader commands
    public enum Commands : byte
    {
      ReadVersion,
      ReadFlash,
      WriteFlash,
      EraseFlash,
      ReadEEPROM,
      WriteEEPROM,
      ReadConfig,
      WriteConfig,
      /// <summary>
      /// The earlier members take 0 to 7 in order, so ReadFlash is 1 and WriteConfig is 7.
      /// </summary>
      Reset = 0xFF
    }
    
    // Bootloader memory regions
    public enum MemoryRegion : byte
    {
      /// <summary>
      /// A region value goes in the top address byte, address[0]; Write and Verify use IDlocs and
      /// Config that way, and Read uses the same 0x20 and 0x30 as literals.
      /// </summary>
      Flash   = 0x00,
      IDlocs  = 0x20,
      Config  = 0x30,
      EEPROM  = 0xF0,
    }

    // Attempt to open the device bulk endpoints
    protected override void OpenPipes()
    {
      uint deviceinst = 0;
      // Open first device with good VID/PID and found to have an "MCHPUSB" driver.  Normal application operation vs. MCHPUSB bootloader mode.
      myOutPipe = _MPUSBOpen(deviceinst, vid_pid_boot, out_pipe, 0, 0);
      myInPipe = _MPUSBOpen(deviceinst, vid_pid_boot, in_pipe, 1, 0);
      
      // Set whether or not the handles came back valid, so SendReceivePacket does not call
      // OpenPipes again until ClosePipes clears the flag.
      prvPipesOpen = true;
    }

    // Initiator all bootloader commands
    public uint BootCommand(Commands cmd, byte length, byte[] address, byte[] data, out byte[] dataout)
    {
      byte[] buffer;
      uint ret = 1;
      
      // Results follow the base convention: 1 is success and any other status from the exchange is
      // passed back unchanged.
      switch (cmd)
      {
        // All write requests
        case Commands.WriteFlash:
        case Commands.WriteEEPROM:
        case Commands.WriteConfig:
          // The length argument is not used here; the count is data.Length, and since the base
          // packet holds 64 bytes, the command byte plus this 4-byte header leaves room for at
          // most 59 data bytes.
          buffer = new byte[4 + data.Length];

          buffer[0] = ((byte)data.Length);
          // The address array is held high byte first ([0] upper, [2] low) but goes out low byte
          // first: {0x00, 0x08, 0x10} is sent as 0x10, 0x08, 0x00.
          buffer[1] = ((byte)address[2]);
          buffer[2] = ((byte)address[1]);
          buffer[3] = ((byte)address[0]);

          Array.Copy(data, 0, buffer, 4, data.Length);
          
          // Writes ask for a one-byte reply; only the status code is checked.
          ret = BootCommand((byte)cmd, 1, buffer, out dataout);
          if (ret != 1) return ret;

          break;

        // All read requests
        case Commands.ReadFlash:
        case Commands.ReadEEPROM:
        case Commands.ReadConfig:

          buffer = new byte[] { length, address[2], address[1], address[0] };
          byte[] rxdata;
          // The first 5 reply bytes are skipped, matching the command byte and 4-byte header that
          // were sent, so 5 + length bytes are requested. Example: ReadFlash of 16 bytes sends 1,
          // 16, low, high, upper and waits for 21 bytes.
          ret = BootCommand((byte)cmd, 5 + length, buffer, out rxdata);
          dataout = new byte[length];
          Array.Copy(rxdata, 5, dataout, 0, length);

          return ret;

        // Erase requests
        case Commands.EraseFlash:
          // The count byte is fixed at 1, so one erase unit is requested per call; Erase steps its
          // addresses by 64.
          buffer = new byte[] { 1, address[2], address[1], address[0] };
          ret = BootCommand((byte)cmd, 1, buffer, out dataout);
          // A failure is shown to the user in a message box as well as returned.
          if (ret != 1) System.Windows.Forms.MessageBox.Show("Error Code: " + ret.ToString());
          return ret;

        // Reset Request
        case Commands.Reset:
          buffer = new byte[0];
          // Reset sends only the command byte and asks for no reply bytes; address and data are
          // not read, so they may be null.
          ret = BootCommand((byte)cmd, 0, buffer, out dataout);
          return ret;

        default:
          // ReadVersion has no case and lands here.
          dataout = null;
          return 0;
      }

      return 1;
    }

    // Write a packet of data to flash
    private uint WriteFlashPacket(byte[] address, byte[] data)
    {
      // Returns 1 on success, the BootCommand status if either exchange fails, or 5 if the bytes
      // read back differ from those written.
      byte[] buff;
      uint error;

      // Write
      error = BootCommand(Commands.WriteFlash, (byte)data.Length, address, data, out buff);
      if (error != 1)
        return error;

      // Verify
      error = BootCommand(Commands.ReadFlash, (byte)data.Length, address, null, out buff);
      if (error != 1)
        return error;
      if (!Utils.Compare<byte>(buff, data))
        return 5; // Verify error

      return 1;
    }

    // Verify the contents of a packet to flash
    private uint ReadFlashPacket(byte[] address, byte[] data)
    {
      byte[] buff;
      uint error;

      // Same checks as WriteFlashPacket without the write, so a mismatch also gives 5.
      error = BootCommand(Commands.ReadFlash, (byte)data.Length, address, null, out buff);
      if (error != 1)
        return error;
      if (!Utils.Compare<byte>(buff, data))
        return 5; // Verify error

      return 1;
    }

    /// <summary>
    /// Unlike Execute, the result of the reset command is discarded.
    /// </summary>
    public void exitBootloader()
    {
      // Send a reset command so the device leaves the bootloader
      byte[] dummydata = null;
      byte dummylength = 0;
      byte[] dummyAddr = null;

      byte[] buffer;
      BootCommand(Commands.Reset, dummylength, dummyAddr, dummydata, out buffer);
    }

    

    // Write the contents of a PIC into the experiment
    public uint Write(BackgroundWorker bw, ref PIC vpic)
    {
      // Calculate progress range
      int len = ((vpic.Flash   != null) ? vpic.Flash.Length - 2048 : 0) +
                ((vpic.EEPROM  != null) ? vpic.EEPROM.Length : 0) +
                ((vpic.ID      != null) ? vpic.ID.Length : 0) +
                ((vpic.Config  != null) ? vpic.Config.Length : 0);
      // len counts the bytes of every present region, leaving out the first 2048 flash bytes since
      // flashing starts at 2048; progress is pos/len*100. Example: a 4096-byte flash alone gives
      // len 2048, so each 16-byte chunk adds about 0.8%.
      int pos = 0;

      // Address buffer setup
      byte[] addr = new byte[3];
      
      // Address + 16 byte buffer
      byte[] buffer = new byte[16];
      // Return codes name the failing region: 2 flash, 3 EEPROM, 4 ID, 5 config, 1 for success.
      // The erase just below runs first and its result is not checked.
      uint error;

      // Erase all regions
      Erase(bw, vpic);

      byte[] data;  
      string status = "Writing...";
      bw.ReportProgress(0, status);

      // FLASH
      if (vpic.Flash != null)
      {
        status = "Writing Flash...";
        bw.ReportProgress((int)(((float)pos / (float)len) * 100.0f), status);

        // 24-bit addresses
        for (ushort i = 2048; i < vpic.Flash.Length - 15; i += 16)
        {
          // addr[0] stays 0 and i is a ushort, so flash offsets are 16-bit. The loop stops before
          // any chunk shorter than 16 bytes: a 4100-byte image writes offsets 2048 to 4080 and
          // leaves the last 4 bytes unwritten.
          addr[0] = 0x00;
          addr[1] = Utils.HiByte(i);
          addr[2] = Utils.LoByte(i);
          Array.Copy(vpic.Flash, i, buffer, 0, 16);
          // Any flash chunk failure, including a verify mismatch, is reported as 2.
          if ((error = WriteFlashPacket(addr, buffer)) != 1)
            return 2;

          bw.ReportProgress((int)(((float)(pos += 16) / (float)len) * 100.0f), status);
          if (i > vpic.Flash.Length - 30)
          {
            Console.WriteLine(buffer);
          }
        }
      }

      // EEPROM
      if (vpic.EEPROM != null)
      {
        status = "Writing EEPROM...";
        bw.ReportProgress((int)(((float)pos / (float)len) * 100.0f), status);

        for (ushort i = 0; i < vpic.EEPROM.Length - 15; i += 16)
        {
          addr[0] = 0x00;
          addr[1] = Utils.HiByte(i);
          addr[2] = Utils.LoByte(i);
          Array.Copy(vpic.EEPROM, i, buffer, 0, 16);

          // Length 0 is passed because writes take their count from the buffer; the chunk is then
          // read back and compared, and a failure at any step returns 3.
          if (BootCommand(Commands.WriteEEPROM, 0, addr, buffer, out data) != 1)
            return 3;

          // Verify
          if (BootCommand(Commands.ReadEEPROM, (byte)buffer.Length, addr, null, out data) != 1)
            return 3;

          if (!Utils.Compare<byte>(data, buffer))
            return 3;

          bw.ReportProgress((int)(((float)(pos += 16) / (float)len) * 100.0f), status);
        }
      }

      // ID
      if (vpic.ID != null)
      {
        status = "Writing ID...";
        bw.ReportProgress((int)(((float)pos / (float)len) * 100.0f), status);

        // The ID goes to the IDlocs region at offset 0 as one 16-byte block, padded with 0xFF past
        // the image's ID bytes and cut at 16 if longer.
        addr[0] = (byte)MemoryRegion.IDlocs;
        addr[1] = 0x00;
        addr[2] = 0x00;

        byte[] newid = new byte[16];
        Utils.Fill<byte>(newid, 0xFF);

        Array.Copy(vpic.ID, newid, Math.Min(vpic.ID.Length, newid.Length));

        // The erase and write results are not checked; only the read-back comparison decides
        // whether 4 is returned.
        BootCommand(Commands.EraseFlash, 0x00, addr, null, out data);
        BootCommand(Commands.WriteFlash, 0x00, addr, newid, out data);

        // Verify
        BootCommand(Commands.ReadFlash, 16, addr, null, out data);
        if (!Utils.Compare<byte>(data, newid))
          return 4;

        bw.ReportProgress((int)(((float)(pos += 16) / (float)len) * 100.0f), status);
      }

      // CONFIG
      if (vpic.Config != null)
      {
        status = "Writing Config...";
        bw.ReportProgress((int)(((float)pos / (float)len) * 100.0f), status);

        addr[0] = (byte)MemoryRegion.Config;
        addr[1] = 0x00;
        addr[2] = 0x00;

        // The whole config array goes in one packet, so it must fit the 59 data bytes the base
        // packet leaves; the read-back is compared with CompareConfigBytes rather than Compare.
        if (BootCommand(Commands.WriteConfig, 0x00, addr, vpic.Config, out data) != 1)
          return 5;

        // Verify
        if (BootCommand(Commands.ReadConfig, (byte)vpic.Config.Length, addr, null, out data) != 1)
          return 5;

        if (!Utils.CompareConfigBytes<byte>(data, vpic.Config))
          return 5;

        bw.ReportProgress((int)(((float)(pos += vpic.Config.Length) / (float)len) * 100.0f), status);
      }

      return 1;
    }

    // Verify data sitting in the experiment with a PIC file
    public uint Verify(BackgroundWorker bw, ref PIC vpic)
    {
      // Calculate progress range
      int len = ((vpic.Flash  != null) ? vpic.Flash.Length - 2048 : 0) +
                ((vpic.EEPROM != null) ? vpic.EEPROM.Length : 0) +
                ((vpic.ID     != null) ? vpic.ID.Length : 0) +
                ((vpic.Config != null) ? vpic.Config.Length : 0);
      // Uses the same progress range, chunking, addresses and return codes as Write, but nothing
      // is erased or written.
      int pos = 0;

      // Address buffer
      byte[] addr = new byte[3];

      // Address + 16 byte buffer
      byte[] buffer = new byte[16];
      
      byte[] results;

      
      string status = "Verifying...";
      bw.ReportProgress(0, status);
      
      // FLASH
      if (vpic.Flash != null)
      {
        status = "Verifying Flash...";
        bw.ReportProgress((int)(((float)pos / (float)len) * 100.0f), status);

        // 24-bit addresses
        for (ushort i = 2048; i < vpic.Flash.Length-15; i += 16)
        {
          addr[0] = 0x00;
          addr[1] = Utils.HiByte(i);
          addr[2] = Utils.LoByte(i);
          Array.Copy(vpic.Flash, i, buffer, 0, 16);
          // ReadFlashPacket yields 5 on a mismatch, but any failure is reported here as 2.
          if (ReadFlashPacket(addr, buffer) != 1)
            return 2;

          bw.ReportProgress((int)(((float)(pos += 16) / (float)len) * 100.0f), status);
        }
      }

      // EEPROM
      if (vpic.EEPROM != null)
      {
        status = "Verifying EEPROM...";
        bw.ReportProgress((int)(((float)pos / (float)len) * 100.0f), status);

        for (ushort i = 0; i < vpic.EEPROM.Length-15; i += 16)
        {
          addr[0] = 0x00;
          addr[1] = Utils.HiByte(i);
          addr[2] = Utils.LoByte(i);
          Array.Copy(vpic.EEPROM, i, buffer, 0, 16);

          // Verify
          if (BootCommand(Commands.ReadEEPROM, (byte)buffer.Length, addr, null, out results) != 1)
            return 3;

          if (!Utils.Compare<byte>(results, buffer))
            return 3;

          bw.ReportProgress((int)(((float)(pos += 16) / (float)len) * 100.0f), status);
        }
      }

      // ID
      if (vpic.ID != null)
      {
        status = "Verifying ID...";
        bw.ReportProgress((int)(((float)pos / (float)len) * 100.0f), status);

        addr[0] = (byte)MemoryRegion.IDlocs;
        addr[1] = 0x00;
        addr[2] = 0x00;

        // The 0xFF-padded 16-byte block is rebuilt exactly as Write sends it, then read back from
        // IDlocs; the read status is not checked before comparing.
        byte[] newid = new byte[16];
        Utils.Fill<byte>(newid, 0xFF);

        Array.Copy(vpic.ID, newid, Math.Min(vpic.ID.Length, newid.Length));

        // Verify
        BootCommand(Commands.ReadFlash, 16, addr, null, out results);
        if (!Utils.Compare<byte>(results, newid))
          return 4;

        bw.ReportProgress((int)(((float)(pos += 16) / (float)len) * 100.0f), status);
      }

      // CONFIG
      if (vpic.Config != null)
      {
        status = "Verifying Config...";
        bw.ReportProgress((int)(((float)pos / (float)len) * 100.0f), status);

        addr[0] = (byte)MemoryRegion.Config;
        addr[1] = 0x00;
        addr[2] = 0x00;

        // Verify
        if ((BootCommand(Commands.ReadConfig, (byte)vpic.Config.Length, addr, null, out results) != 1))
          return 5;

        if (!Utils.CompareConfigBytes<byte>(results, vpic.Config))
          return 5;

        bw.ReportProgress((int)(((float)(pos += vpic.Config.Length) / (float)len) * 100.0f), status);
      }

      return 1;
    }

    // Read the contents of the device into a PIC
    public uint Read(BackgroundWorker bw, ref PIC pic)
    {
      uint ret = 1;

      // Progress and the new arrays come from the PIC's size properties, not from any existing
      // contents. Errors return the raw BootCommand status rather than a region code.
      int total = pic.FlashSize + pic.EEPROMSize + pic.IDSize + pic.ConfigSize;
      int pos = 0;

      string status = "Reading Flash...";
      bw.ReportProgress((int)(((float)pos / (float)total) * 100.0f), status);

      //
      // Flash
      pic.Flash = new byte[pic.FlashSize];
      // 59 is the largest read that fits: 5 skipped bytes plus 59 data bytes fill the 64-byte
      // reply buffer. Example with FlashSize 128: reads of 59 at 0 and at 59, then at 118 the
      // chunk is cut to 10 and i reaches 128.
      int ReadLength = 59;
      byte[] data = new byte[ReadLength];
      for (int i = 0; i < pic.Flash.Length - 1; )
      {
        // Break data into 59 byte chunks
        if (i + ReadLength > pic.FlashSize - 1)
          ReadLength = pic.FlashSize - i;

        // Flash offsets go out as 16 bits from LoWord(i), with the top address byte 0.
        ret = BootCommand(Commands.ReadFlash, (byte)ReadLength, new byte[] {0x00, Utils.HiByte(Utils.LoWord(i)), Utils.LoByte(Utils.LoWord(i))}, null, out data);
        if (ret != 1)
          return ret;

        Array.Copy(data, 0, pic.Flash, i, ReadLength);
        bw.ReportProgress((int)(((float)(pos += ReadLength) / (float)total) * 100.0f), status);
        i += ReadLength;
      }


      // EEPROM
      status = "Reading EEPROM...";
      bw.ReportProgress((int)(((float)pos / (float)total) * 100.0f), status);

      pic.EEPROM = new byte[pic.EEPROMSize];
      ReadLength = 59;
      for (int i = 0; i < pic.EEPROM.Length - 1; )
      {
        if (i + ReadLength > pic.EEPROM.Length)
          ReadLength = pic.EEPROM.Length - i;

        // Only the low byte of i is sent, so EEPROM offsets are 8-bit; the clamp above uses the
        // full length, so the last chunk ends exactly at the array's end.
        ret = BootCommand(Commands.ReadEEPROM, (byte)ReadLength, new byte[] {0x00, 0x00, (byte)i},null, out data);
        if (ret != 1)
          return ret;

        Array.Copy(data, 0, pic.EEPROM, i, ReadLength);
        bw.ReportProgress((int)(((float)(pos += ReadLength) / (float)total) * 100.0f), status);

        i += ReadLength;
      }

      // ID
      status = "Reading ID...";
      bw.ReportProgress((int)(((float)pos / (float)total) * 100.0f), status);

      pic.ID = new byte[pic.IDSize];
      // ID and config are each read in one ReadConfig packet from regions 0x20 and 0x30, so each
      // size must be at most 59.
      ret = BootCommand(Commands.ReadConfig, (byte)pic.IDSize, new byte[] { 0x20, 0x00, 0x00 }, null, out data);
      if (ret != 1)
        return ret;

      Array.Copy(data, pic.ID, pic.IDSize);

      bw.ReportProgress((int)(((float)(pos += pic.IDSize) / (float)total) * 100.0f), status);

      // CONFIG
      status = "Reading Config...";
      bw.ReportProgress((int)(((float)pos / (float)total) * 100.0f), status);

      pic.Config = new byte[pic.ConfigSize];
      ret = BootCommand(Commands.ReadConfig, (byte)pic.ConfigSize, new byte[] { 0x30, 0x00, 0x00 }, null, out data);
      if (ret != 1)
        return ret;

      Array.Copy(data, pic.Config, pic.ConfigSize);

      bw.ReportProgress((int)(((float)(pos += pic.ConfigSize) / (float)total) * 100.0f), status);

      return 1;
    }

    /// <summary>
    /// Returns the reset command's status; the length 1 and the empty arrays are ignored by the
    /// Reset case.
    /// </summary>
    public uint Execute()
    {
      byte[] empty = new byte[0];
      byte[] buffer;
      return BootCommand(Commands.Reset, 1, empty, empty, out buffer);
    }

    // Erase a device
    public uint Erase(BackgroundWorker bw, int flashSize, int eepromSize)
    {
      // The +1 stands for the single ID erase step at the end. Example: flashSize 4096 and
      // eepromSize 256 give 2048 + 256 + 1 = 2305.
      int len = Math.Max(0, flashSize-2048) + eepromSize + 1;
      int pos = 0;

      // len can only be negative when eepromSize is below -1.
      if (len < 0)
        return 1;

      string status = "Erasing Flash...";
      bw.ReportProgress(0, status);

      // Erase Flash (64-bytes at a time)
      uint error;
      byte[] addr = new byte[3];
      byte[] buff;
      // Flash below 2048 is left alone; each EraseFlash covers one 64-byte step, with addr[0]
      // still 0 from allocation. Example: flashSize 4096 gives 32 erases at 0x0800, 0x0840 up to
      // 0x0FC0.
      for (int i = 2048; i < flashSize; i += 64)
      {
        addr[1] = (byte)((i & 0xFF00) >> 8);
        addr[2] = (byte)((i & 0xFF));
        error = BootCommand(Commands.EraseFlash, 1, addr, null, out buff);
        
        if (error != 1)
          return error;

        bw.ReportProgress((int)(((float)(pos += 64) / (float)len) * 100.0f), status);
      }

      // Erase EEPROM (by writing 16 byte chunks of 0xFF)
      status = "Erasing EEPROM...";
      bw.ReportProgress((int)(((float)pos / (float)len) * 100.0f), status);

      byte[] blankBuffer = new byte[16];
      Utils.Fill<byte>(blankBuffer, 0xFF);
      // Each pass writes a full 16 bytes of 0xFF, so a size that is not a multiple of 16 is
      // covered up to the next multiple. A flash or EEPROM failure returns its BootCommand status.
      for (ushort i = 0; i < eepromSize; i += 16)
      {
        addr[0] = 0x00;
        addr[1] = Utils.HiByte(i);
        addr[2] = Utils.LoByte(i);
        error = BootCommand(Commands.WriteEEPROM, (byte)blankBuffer.Length, addr, blankBuffer, out buff);

        if (error != 1)
          return error;

        bw.ReportProgress((int)(((float)(pos += 16) / (float)len) * 100.0f), status);
      }

      // ID
      status = "Erasing ID...";
      bw.ReportProgress((int)(((float)pos / (float)len) * 100.0f), status);

      // The ID erase result is ignored, so Erase returns 1 once flash and EEPROM succeed.
      BootCommand(Commands.EraseFlash, 0x01, new byte[3] { 0x20, 0x00, 0x00 }, null, out buff);
      bw.ReportProgress((int)(((float)(pos+=1) / (float)len) * 100.0f), status);

      return 1;
    }
    
    public uint Erase(BackgroundWorker bw, PIC vpic)
    {
      // A region absent from the image gets size 0: no flash erase, since the loop starts at 2048,
      // and no EEPROM writes, leaving only the ID step.
      return Erase(bw, (vpic.Flash == null) ? 0 : vpic.FlashSize, (vpic.EEPROM == null) ? 0 : vpic.EEPROMSize);
    }
  }
}
