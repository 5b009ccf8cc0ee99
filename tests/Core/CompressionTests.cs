/*
 * Checks that EvvinorCompresserTM shrinks a long run of one character and that decompressing gives
 * the input back.
 */
using System.Text;
using Xunit;

public class CompressionTests
{
	[Fact]
	public void CompressThenDecompressGivesTheSameBytes()
	{
		byte[] data = Encoding.UTF8.GetBytes(new string('k', 5000) + "save game body");
		byte[] packed = EvvinorCompresserTM.Compress(data);
		Assert.True(packed.Length < data.Length);
		Assert.Equal(data, EvvinorCompresserTM.Decompress(packed));
	}
}
