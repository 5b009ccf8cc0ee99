/*
 * Uses DeflateStream to compress a whole byte array into raw deflate bytes and to expand it again,
 * with a MemoryStream on each side. Decompress reads through CopyTo in 16 KiB chunks until Read
 * returns 0.
 */
using System.IO;
using System.IO.Compression;

public static class EvvinorCompresserTM
{
    public static byte[] Compress(byte[] data)
    {
        var output = new MemoryStream();
        // The using block has to close the deflate stream before ToArray, because closing writes
        // the final compressed block into output.
        using (var dstream = new DeflateStream(output, CompressionMode.Compress))
        {
            dstream.Write(data, 0, data.Length);
        }
        return output.ToArray();
    }

    public static byte[] Decompress(byte[] data)
    {
        var input = new MemoryStream(data);
        var output = new MemoryStream();
        using (var dstream = new DeflateStream(input, CompressionMode.Decompress))
        {
            CopyTo(dstream, output);
        }
        return output.ToArray();
    }

    public static void CopyTo(this Stream input, Stream output)
    {
        byte[] buffer = new byte[16 * 1024]; // Fairly arbitrary size
        int bytesRead;
 
        while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            output.Write(buffer, 0, bytesRead);
        }
    }
}
