namespace PowerTool.Dialog
{
	/// <summary>
	/// One raw observation of a bulk packet as ConfigWindow reads it: unsigned main and USB
	/// currents, signed aux currents, the gain and status bytes and the two voltages.
	/// </summary>
	public struct Measurement
	{
		public ushort mainCoarse;
		public ushort MainFine;

		public ushort usbCoarse;
		public ushort usbFine;

		public short auxCoarse;
		public short auxFine;

		public byte mainGain;
		public byte usbGain_Status;

		public ushort mainVoltage;
		public ushort usbVoltage;
	}
}
