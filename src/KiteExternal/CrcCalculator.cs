using System;

namespace KiteExternal
{
	/// <summary>
	/// CRC-32 (the common reflected form, polynomial 0xEDB88320) over the little-endian bytes of
	/// the values written since Reset. Lockstep peers compare it to find a desynchronised state.
	/// </summary>
	internal class CrcCalculator
	{
		static readonly uint[] table = CreateTable();

		uint crc = 0xFFFFFFFFu;

		internal uint Crc { get { return ~crc; } }

		internal void Reset()
		{
			crc = 0xFFFFFFFFu;
		}

		internal void Write(uint value)
		{
			for (int i = 0; i < 4; i++)
			{
				crc = table[(crc ^ (value >> (8 * i))) & 0xFF] ^ (crc >> 8);
			}
		}

		internal void Write(int value)
		{
			Write(unchecked((uint)value));
		}

		// Floats enter by their bits, so equal states give equal sums.
		internal void Write(float value)
		{
			Write(unchecked((uint)BitConverter.SingleToInt32Bits(value)));
		}

		static uint[] CreateTable()
		{
			uint[] result = new uint[256];
			for (uint n = 0; n < 256; n++)
			{
				uint c = n;
				for (int k = 0; k < 8; k++)
				{
					c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
				}
				result[n] = c;
			}
			return result;
		}
	}
}
