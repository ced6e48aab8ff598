using System;
using System.Text;

namespace HexFileReader
{
	/// <summary>
	/// Conversion between bytes and ASCII hex text, two upper-case digits per byte.
	/// </summary>
	public static class HexEncoding
	{
		/// <summary>
		/// Digits only, e.g. { 0x10, 0xA5 } gives "10A5", the form used in a hex file line.
		/// </summary>
		public static string ToString(byte[] bytes)
		{
			return ToString(bytes, false);
		}

		/// <summary>
		/// With spaced set, the bytes are separated by single spaces ("10 A5"), for the memory
		/// dump columns.
		/// </summary>
		public static string ToString(byte[] bytes, bool spaced)
		{
			StringBuilder text = new StringBuilder(bytes.Length * 3);
			for (int i = 0; i < bytes.Length; i++)
			{
				if (spaced && i > 0)
				{
					text.Append(' ');
				}
				text.Append(bytes[i].ToString("X2"));
			}
			return text.ToString();
		}

		/// <summary>
		/// Reads pairs of hex digits into bytes. Characters that are not hex digits are skipped,
		/// and so is a last unpaired digit; discarded counts the skipped characters.
		/// </summary>
		public static byte[] GetBytes(string hexString, out int discarded)
		{
			discarded = 0;
			StringBuilder digits = new StringBuilder(hexString.Length);
			foreach (char c in hexString)
			{
				if (Uri.IsHexDigit(c))
				{
					digits.Append(c);
				}
				else
				{
					discarded++;
				}
			}
			if (digits.Length % 2 != 0)
			{
				discarded++;
				digits.Length--;
			}

			byte[] bytes = new byte[digits.Length / 2];
			for (int i = 0; i < bytes.Length; i++)
			{
				bytes[i] = Convert.ToByte(digits.ToString(2 * i, 2), 16);
			}
			return bytes;
		}
	}
}
