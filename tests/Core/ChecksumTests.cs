/*
 * Checks that CrcCalculator gives the standard CRC-32 for an int and a uint zero alike.
 */
using KiteExternal;
using Xunit;

public class ChecksumTests
{
	[Fact]
	public void TheChecksumIsTheStandardCrc32OfTheWrittenBytes()
	{
		CrcCalculator crc = new CrcCalculator();
		crc.Write(0);
		// CRC-32 of four zero bytes.
		Assert.Equal(0x2144DF1Cu, crc.Crc);
		// Reset restarts the sum, so the uint write is checked alone.
		crc.Reset();
		crc.Write(0u);
		Assert.Equal(0x2144DF1Cu, crc.Crc);
	}
}
