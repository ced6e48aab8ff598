using System;
using System.Runtime.InteropServices;

namespace PowerTool
{
	public class Ready : State
	{
		/// <summary>
		/// Shared instance of this stateless state; volatile so a thread reading it outside the
		/// lock sees the fully built object.
		/// </summary>
		protected static volatile State _instance = null;

		protected Ready()
		{
		}

		public static State Instance()
		{
			// Locking on the type object serialises first creation, so only one Ready ever exists.
			lock (typeof(Ready))
			{
				if (_instance == null)
				{
					_instance = new Ready();
				}
			}

			return _instance;
		}

		public override bool Start(Device d, uint maxTime, ushort calTime)
		{
			bool result = false;

			//	Get rid of any old data before proceeding.
			Purge( d );

			//	Tell the device to go RUN.
			result = pmapi.SendStartPacket(d._handle, maxTime, calTime ) != 0;

			return result;
		}

		public override int ReadPacket(Device d, ref byte[] buf, int timeout)
		{
			var result = 0;
			var b = new byte[BUF_MAX];

			//	Read a packet from the device.
			result = (int) pmapi.GetPacket(d._handle, b, (uint) timeout);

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
				buf = new byte[b[0] + 1];
				Array.Copy(b, buf, b[0] + 1);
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

			// Zero or negative means no packet arrived: -1 is a pending read, -2 a failed one with
			// the transfer cancelled.
			if (result <= 0)
			{
				buf = null;
				return result;
			}

			// A bad length gives -13 and a bad checksum gives -4, and either one drops the buffer,
			// so callers never see a partial packet.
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
				result = buf.Length;
			}

			//	Return result.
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
				result = buf.Length;
			}

			var packetType = Protocol.GetPacketType(buf);
			// Calibration packets are handled here without leaving Ready.
			if (PacketType.CalibZero == packetType || PacketType.CalibRef == packetType)
			{
				DoCalibration(d, buf, packetType);
			}
			else if (PacketType.Current == packetType)
			{
				// A current packet means the device is already measuring, so the state moves to
				// Run.
				ChangeState(d, Run.Instance());
			}
			else if (PacketType.Stopped == packetType)
			{
				ChangeState(d, Stopped.Instance());
			}
			else
			{
				Log.WriteLine("Ready::ReadPacket() - Unrecognized packet.");
				// -6 marks a well-formed packet of a type this state does not accept.
				result = -6;
				buf = null;
			}

			//	Return result.
			return result;

		}

		public override int ReadUSBPacket(Device d, ref byte[] buf, byte[] mybuf, uint transferred, int timeout, GCHandle pinnedBuffer, GCHandle Overlap, System.Threading.NativeOverlapped Over)
		{
			var result = (int)pmapi.PM_GetBulkData( d, ref mybuf, d._inPipe, 64u, transferred, pinnedBuffer, Overlap, Over );

			if (null != buf)
			{
				//	Buffer must be fresh (lose previous packet). Do not expect
				//	callers to NULL it before each call because they may not.
				buf = null;
			}

			int err = Win32.GetLastError();
			// The packet counts as present when mybuf[3] is nonzero, not by the return value of
			// the bulk read.
			if (mybuf[3] > 0)
			{
				//	If we got a packet, copy it to the packet buffer.
				buf = new byte[mybuf.Length];
				Array.Copy(mybuf, buf, mybuf.Length);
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
				Win32.CancelIo(d._handle);

				// After the cancel, the pipe is flushed so a stale transfer is not read later.
				Win32.WinUsb_FlushPipe(d._handle, d._inPipe);

			}

			mybuf = null;
			// The state moves to Run only when a packet arrived.
			if (null != buf)
			{
				ChangeState(d, Run.Instance());
			}
			return result;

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
