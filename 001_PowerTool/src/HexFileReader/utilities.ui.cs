using System;
using System.Windows.Forms;
using System.Data;
using System.Windows.Forms.DataVisualization.Charting;

#pragma warning disable 162
#pragma warning disable 414 //'x' is assigned but its value is never used
namespace HexFileReader
{
	#region HexLine Class
	internal class HexLine
	{
		// Constructors; Needs a byte array of machine code to process,
		// or a string to process
		public HexLine(ref byte [] MemArray, int StartIndex, int DataLen)
		{
			// contains length of data for this hex line
			Length = (byte)DataLen;
			// all machine code is type "Data"
			Type = HexInterpreter.RecordType.Data;
			// allocate space for the machine code
			Data = new byte [DataLen];
			// grab the most significant and least significant address bytes
			Address[0] = Utils.HiByte((ushort)StartIndex);
			// Address is StartIndex as a ushort, so indexes above 65535 wrap. Length assumes
			// DataLen fits in a byte.
			Address[1] = Utils.LoByte((ushort)StartIndex);
			// the checksum is the sum of all bytes in the hex line
			Checksum = (byte)(DataLen + Address[0] + Address[1]);
			// Load machine code into Data[] and add those numbers into checksum
			for (int i = 0; i < DataLen; i++)
				Checksum += (Data[i] = MemArray[i + StartIndex]);
			// Checksum is two's complement of the sum
			Checksum = unchecked((byte)(~Checksum + 1));
		}

		// Starting with a line of ASCII hex
		public HexLine(string line)
		{
			// Get bytes from line, but delete ':' at beginning
			ByteLine = HexEncoding.GetBytes(line.Substring(1, (line.Length - 1)), out Discarded);
			
			// Parse the line. First byte is length, assign
			//  remaining bytes accordingly
			Length = ByteLine[0];
			// Layout after the colon: length, address high, address low, type, data, checksum. The
			// checksum is always the last byte, whatever Length says.
			Address[0] = ByteLine[1];
			Address[1] = ByteLine[2];
			Type = (HexInterpreter.RecordType)ByteLine[3];
			// Load machine code
			Data = new byte[Length];
			// Throws if the line holds fewer data bytes than Length claims.
			Array.Copy(ByteLine, 4, Data, 0, Length);
			// Grab Checksum. It is not included in Data[]
			Checksum = ByteLine[ByteLine.Length - 1];
		}

		// Used for writing a line of hex
		public override string ToString()
		{
			// Needs to return machine code in ASCII hex
			return(":" + // all lines start with a colon
					HexEncoding.ToString(new byte[1]{(byte)((byte)Data.Length)}) + // convert length of machine code to ASCII hex
					HexEncoding.ToString(Address) + // ASCII addresses
					"00" + // data type, in this case it is always data
					HexEncoding.ToString(Data) + // ASCII machine code
					HexEncoding.ToString(new byte[1]{Checksum}) ); // ASCII checksum
		}

		public bool IsValid()
		{
			// The record type is part of the sum here. The writing constructor leaves it out
			// because data records have type 0. Length 2, address 0x0010, type 0 and data 01 02
			// sum to 0x15, so the checksum is 0xEB.
			int sum = Length + Address[0] + Address[1] + (byte)Type;
			for (int i = 0; i < Length; i++)
				sum += Data[i];
			sum = unchecked ( ~(sum) + 1);
			// A mismatch also shows a message box, once for each bad line.
			if ((byte)sum != Checksum)
				MessageBox.Show("Line: " + HexEncoding.ToString(Address) + " Checksum read: " 
					+ HexEncoding.ToString(new byte[1]{Checksum}) + " Checksum calculated: " + HexEncoding.ToString(new byte[1]{(byte)sum}) );
			if ((byte)sum == Checksum)
				return(true);
			else
				return(false);
		}

		public bool IsEmpty()
		{
			for (int i = 0; i < Data.Length; i++)
				if (Data[i] != 0xFF) return(false);
			return(true);
		}

		int Discarded; // used in GetBytes

		public byte Length; // Length of data (also length of line). Range 0-255
		public byte [] Address = new byte[2]; // Address of data. Range 0-65535
		public byte Checksum;
		public HexInterpreter.RecordType Type; // What kind of line this is
		public byte [] Data; // Machine code
		byte [] ByteLine = new byte[0];
	}
	#endregion
}
