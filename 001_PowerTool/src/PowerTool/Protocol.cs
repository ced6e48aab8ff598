using System;
using System.Threading;

namespace PowerTool
{
	/// <summary>
	/// This class implements a protocol for communicating with a Power Monitor over USB or serial port.
	/// 
	/// Its primary mission is to handle the constantly ludicrously complex call-response dance which is ones and 
	/// zeros on the wire in a manner palatable to clients of the Protocol class.
	/// 
	/// 
	/// Summary of Protocol:
	/// 
	/// Command packets are sent to the PM, which can then either respond with an ACK packet (0xAA) or transmit one
	/// or more response packets.
	/// 
	/// Packets are generally structured as follows:
	/// 
	///	byte 0          - length byte (not counting itself or checksum)
	///	byte 1	        - packet type
	///	byte 2	        - sequence number of the packet
	///	bytes 3...length- command-specific payload
	///	last byte       - checksum of all but last byte
	/// </summary>
	internal sealed class Protocol
	{
		/// <summary>
		/// The kinds GetPacketType returns, by the names the device code uses.
		/// </summary>
		public static class PacketType
		{
			public const global::PowerTool.PacketType MainStatus = global::PowerTool.PacketType.Status, Status = MainStatus,
				Current = global::PowerTool.PacketType.Current, CalibZero = global::PowerTool.PacketType.CalibZero,
				CalibRef = global::PowerTool.PacketType.CalibRef, Unrecognized = global::PowerTool.PacketType.Unrecognized;
		}

		/// <summary>
		/// Bits of a sample packet's info byte above the two sample type bits.
		/// </summary>
		public enum InfoFieldMask : byte
		{
			MainVoltage = 0x04,
			MeasurementSet = 0x08
		}

		/// <summary>
		/// Calculate a checksum off of a packet
		/// </summary>
		public static byte CalcChecksum(byte[] buf, int size)
		{
			// The sum is kept in a byte, so it wraps modulo 256 (for example 0xF0 + 0x20 gives
			// 0x10). A null buffer yields 0.
			byte chksum = 0;

			// The size must not exceed buf.Length, or indexing throws.
			if (buf != null)
				for (int i = 0; i < size; i++)
					chksum += buf[i];

			return chksum;
		}

		/// <summary>
		/// Check whether or not the packet length is correct for its packet type
		/// </summary>
		public static bool ValidPacketLength(byte[] packet)
		{
			// This rejects null, anything shorter than the smallest (stop) packet, and anything
			// over 128 bytes before the length byte is read.
			if (packet == null || packet.Length < pmapi.stopPacketSize || packet.Length > 128)
				return false;

			// The length byte must equal the array length minus one. A 10-byte array therefore
			// needs packet[0] == 9.
			if (packet.Length != packet[0] + 1)
				return false;

			// Sample types carry a buffer number in the low nibble. Masking to the high nibble
			// folds every such variant onto the single sample case below.
			pmapi.PacketType type = (pmapi.PacketType)packet[1];
			if ((type & (pmapi.PacketType)0xF0) == pmapi.PacketType.sample || (type & (pmapi.PacketType)0xF0) == pmapi.PacketType.sampleDoneWithBuffer)
				type = pmapi.PacketType.sample;

			switch (type)
			{
				case pmapi.PacketType.@set:
					return (packet.Length >= pmapi.setPacketSize);
				case pmapi.PacketType.start:
					return (packet.Length >= pmapi.startPacketSize);
				case pmapi.PacketType.stop:
					return (packet.Length >= pmapi.stopPacketSize);
				case pmapi.PacketType.Handshake:
					return (packet.Length >= pmapi.handshakePacketSize);
				case pmapi.PacketType.firmwareInfo:
					return (packet.Length >= pmapi.firmwareInformationPacketSize);
				case pmapi.PacketType.nonVolatileSettings:
					return (packet.Length >= pmapi.nonVolatileSettingsPacketSize);
				case pmapi.PacketType.values:
					return (packet.Length >= pmapi.valuesPacketSize);
				case pmapi.PacketType.measurementStatus:
					return (packet.Length >= pmapi.measurementStatusPacketSize);
				case pmapi.PacketType.sample:
					// A sample packet has a 6-byte frame plus whole 8-byte records. For example,
					// packet[0] = 22 gives (22 - 6) / 8 = 2 records, while 23 is rejected.
					return (packet.Length >= 6) && ((packet[0] - 6) % 8 == 0);
				case pmapi.PacketType.secondaryStart:
					return (packet.Length >= pmapi.startPacketSize);
				case pmapi.PacketType.secondaryStop:
					return (packet.Length >= pmapi.stopPacketSize);
				case pmapi.PacketType.oldStatus:
					return (packet.Length >= pmapi.LVstatusPacketSize);
			}

			// Any type not listed, including unknown ones, fails validation.
			return false;
		}

		public static bool VerifyChecksum(byte[] packet)
		{
			if ((packet == null) || (packet.Length == 0))
				return false;

			// The checksum covers every byte except the last, which holds the transmitted
			// checksum.
			byte ourChksum = CalcChecksum(packet, packet.Length - 1);
			byte packetChksum = packet[packet.Length - 1];

			return (ourChksum == packetChksum);
		}

		/// <summary>
		/// Given a packet, get the packet type
		/// </summary>
		public static global::PowerTool.PacketType GetPacketType(byte[] packet)
		{
			try
			{
				// Packets shorter than 3 bytes cannot hold the sequence byte that tells the
				// calibration kinds apart.
				if ((packet != null) && (packet.Length >= 3))
				{
					// look at the packet type to figure out which this is
					if ((0x11 == packet[1]) || (0x10 == packet[1]))
						return PacketType.Status;
					else if ((0x30 == (packet[1] & 0xF0)) || (0x20 == (packet[1] & 0xF0)))
					{
						// Zero calibration current, reference voltage, or current measurement, depending on low order bits and sn						
						if (0x01 == (packet[2] & 0x03))
							return PacketType.CalibZero;
						else if (0x02 == (packet[2] & 0x03))
							return PacketType.CalibRef;
						else if (0x00 == (packet[2] & 0x03))
							return PacketType.Current;
					}
				}
				else
					return PacketType.Unrecognized;
			}
			catch
			{
				// fall through to return unrecognized
			}

			// This is reached for a type 0x20/0x30 packet whose sequence low bits are 3, and for
			// any other type byte.
			return PacketType.Unrecognized;
		}

		/// <summary>
		/// Pick off the Primary voltage setting from the packet.
		/// </summary>
		public static byte PickupMainVoltage(byte[] packet)
		{
			// Status-packet offsets assume the packet was already length-checked; a short array
			// throws IndexOutOfRangeException here and in the other Pickup methods.
			return packet[20];
		}

		/// <summary>
		/// Helper method to determine correct offsets depending on whether or not
		/// we're on a big- or little-endian platform.
		/// </summary>
		public static void GetEndianOffsets(ref int loByte, ref int hiByte)
		{
			// The offsets say which of the two wire bytes is used as the low byte when a 16-bit
			// value is rebuilt. On big-endian hosts the roles swap.
			if (System.BitConverter.IsLittleEndian)
			{
				loByte = 0;
				hiByte = 1;
			}
			else
			{
				hiByte = 0;
				loByte = 1;
			}
		}
		
		/// <summary>
		/// Pick off the measurements from the packet.
		/// </summary>
		/// <returns>
		/// A 2-entry array of Measurements. The first entry corresponds to the fine measurement, 
		/// the second to the coarse.
		/// </returns>
		public static Measurement[] PickupMeasurement(byte[] packet)
		{
			// The layout starts at byte 4: two blocks of 8 bytes each, ending at byte 19. Each
			// block holds main, USB and aux current followed by voltage.
			Measurement[] ret = new Measurement[2];

			// HACKHACK: have to factor in the endianness of our platform.
			// create the array of byte to Int converters based on little- or big-endianness
			int loByte = 0, hiByte = 1;
			GetEndianOffsets(ref loByte, ref hiByte);

			int index = 4;

			// get each of the measurements from the buffer
			for (int i = 0; i < 2; i++)
			{
				// Block 0 is the fine range and block 1 the coarse range. This flag is the only
				// thing that tells the two apart.
				ret[i].MainCoarse = (i == 0) ? false : true;
				// The currents are signed 16-bit values. For example, hi 0xFF and lo 0x38 give
				// (short)0xFF38 = -200.
				ret[i].MainValue = (short)(((packet[index + hiByte]) << 8) + packet[index + loByte]);
				index += 2;

				ret[i].UsbCoarse = (i == 0) ? false : true;
				ret[i].UsbValue = (short)(((packet[index + hiByte]) << 8) + packet[index + loByte]);
				index += 2;

				ret[i].AuxCoarse = (i == 0) ? false : true;
				ret[i].AuxValue = (short)(((packet[index + hiByte]) << 8) + packet[index + loByte]);
				index += 2;

				// Voltage is unsigned, so 0xFF38 here stays 65336.
				ret[i].Voltage = (ushort)(((packet[index + hiByte]) << 8) + packet[index + loByte]);
				index += 2;
			}

			// return our array of measurements
			return ret;
		}
		
		/// <summary>
		/// Pick off the serial number from a Status Packet and return it as a string
		/// </summary>
		public static string PickupSerialNumber(byte[] packet)
		{
			// The serial number is the 16-bit value in bytes 26 and 27, returned as decimal text.
			const int snStart = 26;

			// HACKHACK: have to factor in the endianness of our platform.
			// Create the array of byte to Int converters based on little- or big-endianness
			int loByte = 0, hiByte = 1;
			GetEndianOffsets(ref loByte, ref hiByte);

			// Construct and return the serial number
			return System.Convert.ToUInt16(packet[snStart + hiByte] << 8 | packet[snStart + loByte]).ToString();
		} // PickupSerialNumber

		/// <summary>
		/// Get the PM status from a Status Packet
		/// </summary>
		public static byte PickupPMStatus(byte[] packet)
		{
			return packet[22];
		}

		/// <summary>
		/// Get the sample rate from a Status Packet
		/// </summary>
		public static int PickupSampleRate(byte[] packet)
		{
			// The byte counts thousands of samples per second. A value of 5 gives 5000, and the
			// maximum of 255 gives 255000.
			return packet[28] * 1000;
		}

		/// <summary>
		/// Pick off the Main fine resistor offset
		/// </summary>
		public static sbyte PickupMainFineResistorOffset(byte[] packet)
		{
			// The offsets are signed bytes. A raw 0xFE becomes -2.
			return (sbyte)(packet[25]);
		}
		
		/// <summary>
		/// Pick off the Main coarse resistor offset
		/// </summary>
		public static sbyte PickupMainCoarseResistorOffset(byte[] packet)
		{
			return (sbyte)(packet[47]);
		}

		/// <summary>
		/// Pick off the USB fine resistor offset
		/// </summary>
		public static sbyte PickupUsbFineResistorOffset(byte[] packet)
		{
			return (sbyte)(packet[38]);
		}
		
		/// <summary>
		/// Pick off the USB coarse resistor offset
		/// </summary>
		public static sbyte PickupUsbCoarseResistorOffset(byte[] packet)
		{
			return (sbyte)(packet[48]);
		}

		/// <summary>
		/// Pick off the Aux fine resistor offset
		/// </summary>
		public static sbyte PickupAuxFineResistorOffset(byte[] packet)
		{
			return (sbyte)(packet[39]);
		}
		
		/// <summary>
		/// Pick off the Aux coarse resistor offset
		/// </summary>
		public static sbyte PickupAuxCoarseResistorOffset(byte[] packet)
		{
			return (sbyte)(packet[49]);
		}

		/// <summary>
		/// Pick off the USB voltage
		/// </summary>
		public static ushort PickupUsbVoltage(byte[] packet)
		{
			// BitConverter uses the host byte order, unlike the GetEndianOffsets path used
			// elsewhere.
			return BitConverter.ToUInt16(packet, 40);
		}

		/// <summary>
		/// Pick off the Aux voltage
		/// </summary>
		public static ushort PickupAuxVoltage(byte[] packet)
		{
			return BitConverter.ToUInt16(packet, 42);
		}

		/// <summary>
		/// Pick off the protocol version
		/// </summary>
		public static byte PickupProtocolVersion(byte[] packet)
		{
			return packet[3];
		}

		/// <summary>
		/// Pick off the firmware version
		/// </summary>
		public static byte PickupFirmwareVersion(byte[] packet)
		{
			return packet[2];
		}

		/// <summary>
		/// Pick off the hardware revision
		/// </summary>
		public static byte PickupHardwareRevision(byte[] packet)
		{
			byte revision = packet[44];
			// A revision byte of 0 is reported as revision 4. Every other value is returned as is.
			if (revision == 0)
				return 4;
			else
				return revision;
		}
		/// <summary>
		/// Pick off the hardware model
		/// </summary>
		public static byte PickupHardwareModel(byte[] packet)
		{
			// Only a 0x11 status packet carries a model byte at offset 59. Every other packet
			// reports model 3.
			if (packet[1] == 0x11)
				return packet[59];
			else
				return 3;
		}

		// HACKHACK:
		// Return the sequence number of a given packet
		public static byte GetInfoField(byte[] buf)
		{
			return buf[2];
		}

		/// <summary>
		/// Check to see if a packet is a USB wall-power change notification.
		/// Currently always returns Null.
		/// </summary>
		public static NotificationStatus CheckSamplePacket(byte[] packet, byte sn)
		{
			// The low nibble is kept here, which differs from the high-nibble mask used in
			// ValidPacketLength.
			byte type = (byte)(packet[1] & 0x0F);				// strip the buffer number, if any from it
			int wallFlagOffset = (packet.Length - 6) % 8;		// compute where the flag will be

			return NotificationStatus.Null;
		}
	}
}
