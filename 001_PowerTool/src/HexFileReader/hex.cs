using System;
using System.IO;
using System.Windows.Forms;

namespace HexFileReader
{
	public class PIC
		{
		public enum ChipType
		{
			PIC18F4550
		};

		public byte [] Flash;
		public byte [] EEPROM;
		public byte [] ID;
		public byte [] Config;
		public byte [] DeviceID;
		public ChipType Chip;
		/// <summary>
		/// Sizes in bytes for the only chip type; both constructors set the same values.
		/// </summary>
		public int FlashSize = 32768;
		public int EEPROMSize = 256;
		public int ConfigSize = 14;
		public int IDSize = 8;


		public PIC(ChipType chip)
		{
			FlashSize = 32768;
			EEPROMSize = 256;
			ConfigSize = 14;
			IDSize = 8;
		}
		/// <summary>
		/// Each non-null memory is copied into a fresh array of the fixed size, padded with 0xFF or
		/// truncated if longer. Null memories stay null. A 100-byte progMem gives a 32768-byte
		/// Flash with bytes 100 onward at 0xFF.
		/// </summary>
		public PIC(ChipType chip, byte [] progMem, byte [] eeProm, byte [] id, byte [] config) : this(chip)
		{
			if (progMem != null)
			{
				Flash = new byte[FlashSize];
				Utils.Fill(Flash, (byte)255);
				System.Array.Copy(progMem, Flash, Math.Min(Flash.Length, progMem.Length));
			}
			else Flash = null;
			// Copy other memories in too. Default to emptyted memory space and
			// write over new hex info:
			// Filling memories with 255 and blank spaces are intentional, since
			// all unused memory spaces will read 0xFF
			if (eeProm != null)
			{
				EEPROM = new byte[EEPROMSize];
				Utils.Fill(EEPROM, (byte)255);
				System.Array.Copy(eeProm, EEPROM, Math.Min(EEPROM.Length, eeProm.Length));
			}
			else EEPROM = null;
			if (id != null)
			{
				ID = new byte[IDSize];
				Utils.Fill(ID, (byte)255);
				System.Array.Copy(id, ID, Math.Min(ID.Length, id.Length));
			}
			else ID = null;
			if (config != null)
			{
				Config = new byte[ConfigSize];
				Utils.Fill(Config, (byte)255);
				System.Array.Copy(config, Config, Math.Min(Config.Length, config.Length));
			}
			else Config = null;
		}

		public PIC Clone()
		{
			// Builds new arrays, so the clone shares no memory with this instance.
			return new PIC(Chip, Flash, EEPROM, ID, Config);
		}

		// Displays the text output when the Microcontroller Dump button is pressed:
		private string DisplayArray(ref byte [] array)
		{
			bool empty = true;
			string output = "";
			if (array != null)
			{
				// Rows are 16 bytes. A row that is all 0xFF is left out, and a short last row is
				// padded with 0xFF only for display.
				byte [] outLine = new byte[16];
				for (int i = 0; i < array.Length; i += outLine.Length)
				{
					empty = true;
					for (int j = 0; j < outLine.Length; j++)
					{
						if (i + j < array.Length)
						{
							outLine[j] = array[i + j];
							if (array[i + j] != 255) empty = false;
						}
						else
							outLine[j] = 255;
					}
					if (empty == false)
					{
						// The row label is the byte offset as two bytes, so it wraps above 65535.
						output += "[" + HexEncoding.ToString(new byte[2]{Utils.HiByte((ushort)(i)), Utils.LoByte((ushort)i)}) + "]";
						output += HexEncoding.ToString(outLine, true) + "\r\n";
					}
				}
			}
			return output;
		}

		public override string ToString()
		{
			string output = "";
			output += "Flash (Program Memory):\r\n\r\n";
			output += "      00 01 02 03 04 05 06 07 08 09 0A 0B 0C 0D 0E 0F\r\n";
			output += DisplayArray(ref Flash);
			output += "\r\nEEPROM:\r\n\r\n";
			if (EEPROM != null) output += DisplayArray(ref EEPROM);
			output += "\r\nID Locations:\r\n\r\n";
			if (ID != null) output += HexEncoding.ToString(ID, true);
			output += "\r\n\r\nConfig Bytes:\r\n\r\n";
			if (Config != null) output += HexEncoding.ToString(Config, true);
			return output;
		}
	}
}

namespace HexFileReader
{
	#region HexInterpreter Class
	public class HexInterpreter
	{
		public enum RecordType{Data = 0, EndOfFile = 1, ExtendedSegmentAddress = 2, StartSegmentAddress = 3, ExtendedLinearAddress = 4, StartLinearAddress = 5};

		private int addressMSB = 0;	// store upper 2 bytes of hex line ':xxxx' address
		private int intAddress;		// cat old and new bits into current integer address
		private string fileName;	// filename
		private StreamReader hexRead; // self explanatory streams
		private StreamWriter hexWrite;
		public bool isValid = true;

		/// <summary>
		/// Constructor: Need file to process
		/// </summary>
		/// <param name="fileName">The p file.</param>
		public HexInterpreter(string fileName)
		{
			this.fileName = fileName;
		}

		/// <summary>
		/// Reads the hex.
		/// </summary>
		/// <param name="pic">The p PIC.</param>
		/// <param name="offset">The bootloader offset.</param>
		/// <returns></returns>
		public uint ReadHex(PIC pic, int offset)
		{
			// Returns 0 when the file is missing or cannot be opened, otherwise 1. Checksum errors
			// only clear isValid.
			if (fileName == null || File.Exists(fileName) == false)
			{
				return(0);
			}
			try
			{
				hexRead = new StreamReader(fileName);
			}
			catch
			{
				return(0);
			}

			// Regions absent from the file stay null, so WriteHex later skips them.
			pic.Flash = null;
			pic.EEPROM = null;
			pic.ID = null;
			pic.Config = null;

			isValid = true;

			HexLine newLine = new HexLine(hexRead.ReadLine());
			if (!newLine.IsValid()) isValid = false;
			while (newLine.Type != RecordType.EndOfFile && hexRead.EndOfStream == false)
			{
				switch (newLine.Type)
				{
					case RecordType.Data:
					intAddress = ((int)newLine.Address[0] << 8) | ((int)newLine.Address[1]);
					// addressMSB from the last extended linear address record picks the region,
					// and data under any other value is ignored. EEPROM, ID and config use only
					// the low address byte. A record running past the end of its array makes
					// Array.Copy throw.
					switch (addressMSB)
					{
						case 0x0000:	// Program Flash
							if (pic.Flash == null)
							{
								pic.Flash = new byte[pic.FlashSize];
								Utils.Fill(pic.Flash, (byte)0xFF);
							}
							Array.Copy(newLine.Data, 0, pic.Flash, intAddress, (int)newLine.Length);
							break;
						case 0x00F0:	// EEPROM
							if (pic.EEPROM == null)
							{
								pic.EEPROM = new byte[pic.EEPROMSize];
								Utils.Fill(pic.EEPROM, (byte)0xFF);
							}
							Array.Copy(newLine.Data, 0, pic.EEPROM, (int)newLine.Address[1], (int)newLine.Length);
							break;
						case 0x0020:	// ID
							if (pic.ID == null)
							{
								// Unlike Flash and EEPROM, ID and config start zero-filled rather
								// than 0xFF.
								pic.ID = new byte[pic.IDSize];
							}
							Array.Copy(newLine.Data, 0, pic.ID, (int)newLine.Address[1], (int)newLine.Length);
							break;
						case 0x0030:	// Config Bytes
							if (pic.Config == null)
							{
								pic.Config = new byte[pic.ConfigSize];
							}
							Array.Copy(newLine.Data, 0, pic.Config, (int)newLine.Address[1], (int)newLine.Length);
							break;
					}
						break;
					// Only the low byte of the upper address word is kept. addressMSB is an
					// instance field and is not reset by ReadHex, so it carries over from an
					// earlier read until the file sets it.
					case RecordType.ExtendedLinearAddress:
						//bootloader offset memory is removed for reading hex files
						addressMSB = newLine.Data[1];
						break;
				}
				newLine = new HexLine(hexRead.ReadLine());
				if (!newLine.IsValid()) isValid = false;
			}
			// Code to truncate "trailing" flash space (empty spaces in the hex file,
			// such as all 0xFFs)
			if (pic.Flash != null)
			{
				// Trailing 0xFF bytes are trimmed; an all-0xFF image keeps its full size.
				int end = -1;
				// Scan from the end of the flash backwards until code is detected:
				end = pic.Flash.Length - 1;
				for (; end >= 0; end--) 
				{
					if (pic.Flash[end] != 0xFF)
						break;
				}
				// Truncate the flash buffer to only the used space (saving upload time
				// to the device).  Also, must keep the array size to a multiple of 8, because
				// of how the data write command works (64 bytes must be sent).  So, the code
				// always sends flash data in 64 byte chunks (usually not all used).
				if (end >= 0) 
				{
					// Round the flash used up to the nearest 16 byte address boundary, since data
					// is always sent to the device in blocks of 64 bytes (32 16-bit words)
					int newSize = (end - end % 16) + 16;
					// newSize is end rounded down to a 16-byte boundary plus 16, so it is always a
					// multiple of 16 that covers end. End 291 gives 288 + 16 = 304, and end 32767
					// gives exactly 32768.
					byte [] newFlash = new byte[newSize];
					for (int x = 0; x < newSize; x++)
						newFlash[x] = pic.Flash[x];
					pic.Flash = newFlash;
				}
			}
			hexRead.Close();
			return(1);
		}
		public void WriteHex(PIC pic)
		{
			try
			{
				// If the file cannot be created, nothing is written and an error message is shown.
				hexWrite = new StreamWriter(fileName);
			}
			catch (Exception ex)
			{
				MessageBox.Show("Could not write hex file: " + ex.Message);
				return;
			}

			if (pic.Flash != null)
			{
				// Each region is preceded by an extended linear address record whose upper address
				// matches its region case in ReadHex, so the file reads back into the same arrays.
				hexWrite.WriteLine(@":020000040000FA");
				WriteArray(ref pic.Flash, ref hexWrite);
			}
			if (pic.EEPROM != null)
			{
				hexWrite.WriteLine(@":0200000400F00A");
				WriteArray(ref pic.EEPROM, ref hexWrite);
			}
			if (pic.ID != null)
			{
				hexWrite.WriteLine(@":020000040020DA");
				WriteArray(ref pic.ID, ref hexWrite);
			}
			if (pic.Config != null)
			{
				hexWrite.WriteLine(@":020000040030CA");
				WriteArray(ref pic. Config, ref hexWrite);
			}
			hexWrite.WriteLine(@":00000001FF");		// end of file record
			hexWrite.Close();
		}

		private void WriteArray(ref byte [] array, ref StreamWriter outfile)
		{
			// Lines hold 16 bytes, the last one possibly fewer. Lines that are all 0xFF are not
			// written.
			int lineSize = 0x10;
			HexLine line;
			for (int i = 0; i < array.Length; i += lineSize)
			{
				if (array.Length - i < lineSize)
					lineSize = array.Length - i;
				line = new HexLine(ref array, i, lineSize);
				if (line.IsEmpty() == false)
					outfile.WriteLine(line.ToString());
			}
		}
	}
	#endregion
}
