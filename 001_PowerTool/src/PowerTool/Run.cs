using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace PowerTool
{
	public class Run : State
	{
		/// <summary>
		/// Run keeps its own instance field, apart from the one in Ready, so each state class has
		/// exactly one object.
		/// </summary>
		protected static volatile State _instance = null;

		protected Run()
		{
		}

		public static State Instance()
		{
			lock (typeof(Run))
			{
				if (_instance == null)
				{
					_instance = new Run();
				}
			}

			return _instance;
		}

		public override int ReadPacket(Device d, ref byte[] buf, int timeout)
		{
			int result = 0;
			byte[] b = new byte[BUF_MAX];

			//	Read a packet from the device.
			result = (int) pmapi.GetPacket( d._handle, b, ( uint ) timeout );

			if (null != buf)
			{
				//	Buffer must be fresh (lose previous packet). Do not expect
				//	callers to NULL it before each call because they may not.
				buf = null;
			}
			uint err = pmapi.GetLastError();
			if (result > 0)
			{
				//	If we got a packet, copy it to the packet buffer.
				buf = new byte[b[0]+1];
				Array.Copy(b, buf, b[0]+1);
			}
			else if (Win32.ERROR_IO_PENDING == err)
			{
				//	No packet is avaialble, but the overlapped was set to pending.
				result = -1;
			}
			else
			{
				//	We got no packet and the overlapped pend was not pending - close enough.
				result = -2;

				//	Cancel transfer.
				CancelTransfer(d._handle);
			}

			b = null;

			// get out if the packet is invalid
			if (result <= 0)
			{
				buf = null;
				return result;
			}

			//	Make sure this is still a valid packet.
			if (!Protocol.ValidPacketLength(buf))
			{
				result = -13;
				buf = null;
			}
			else if (!Protocol.VerifyChecksum(buf))
			{
				result = -4;
				buf = null;
			}
			else
			{
				// On success the result is the packet length, and that value passes through
				// unchanged for current, stop and calibration packets.
				result = buf.Length;
			}

			// get out prematurely if there is a problem with the packet
			if (result <= 0)
			{
				buf = null;
				return result;
			}

			PacketType packetType = Protocol.GetPacketType(buf);
			// Current packets are the normal data while running and leave the state unchanged.
			if (PacketType.Current != packetType)
			{
				if (PacketType.Stopped == packetType)
				{
					// A stop packet from the device moves the state to Stopped, but the packet is
					// still returned to the caller.
					ChangeState(d, Stopped.Instance());
				}
				else if (PacketType.CalibZero == packetType || PacketType.CalibRef == packetType)
				{
					DoCalibration(d, buf, packetType);
				}
				else
				{
					Log.WriteLine("Run::ReadPacket - Unrecognized packet.");
					result = -6;
					buf = null;
				}
			}

			//	Return result.
			return result;

		}

		public override int ReadUSBPacket(Device d, ref byte[] buf, byte[] mybuf, uint transferred, int timeout, GCHandle pinnedBuffer, GCHandle Overlap, System.Threading.NativeOverlapped Over)
		{
			uint result = pmapi.PM_GetBulkData( d, ref mybuf, d._inPipe, 64u, transferred, pinnedBuffer, Overlap, Over);
			// The bulk buffer is handed over as it is, with no length or checksum check and no
			// state change.
			buf = mybuf;
			return (int)result;
		}

		public override bool Stop(Device d)
		{
			bool result = false;

			//	Tell the device to stop.
			result = pmapi.SendStopPacket(d._handle) != 0;

			return result;
		}
	}
}
