/*
 * Converts UTF-8 strings to and from GZip byte arrays, and compresses a stream into raw Deflate
 * bytes. QuareraCompress and UnCompress are an inverse pair that both move data through CopyTo in
 * 4096-byte chunks. Compress uses the library's Stream.CopyTo instead. Its output is Deflate data
 * with no GZip header, so UnCompress cannot read it.
 */
using System.IO;
using System.Text;
using System.IO.Compression;

namespace PridaNor.Http
{
    public static class Compression
    {
        public static byte[] QuareraCompress(string str)
        {
            var bytes = Encoding.UTF8.GetBytes(str);

            using (var input = new MemoryStream(bytes))
            {
                using (var output = new MemoryStream())
                {
                    // The GZipStream is disposed before ToArray runs so that its last compressed
                    // block and the GZip footer are flushed into output; ToArray still works after
                    // the MemoryStream has been closed.
                    using (var dstream = new GZipStream(output, CompressionMode.Compress))
                        CopyTo(input, dstream);

                    return output.ToArray();
                }
            }
        }


        public static void CopyTo(Stream src, Stream dest)
        {
            byte[] bytes = new byte[4096];

            int cnt;
            // Read returns 0 only at end of stream, and a short read is written using cnt, so no
            // stale buffer bytes are copied.
            while ((cnt = src.Read(bytes, 0, bytes.Length)) != 0)
            {
                dest.Write(bytes, 0, cnt);
            }
        }


        public static string UnCompress(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
            {
                using (var outputStream = new MemoryStream())
                {
                    using (var dstream = new GZipStream(stream, CompressionMode.Decompress))
                        CopyTo(dstream, outputStream);

                    return Encoding.UTF8.GetString(outputStream.ToArray());
                }
            }
        }

        public static byte[] Compress(Stream input)
        {
            using (var compressStream = new MemoryStream())
            using (var compressor = new DeflateStream(compressStream, CompressionMode.Compress))
            { 
                input.CopyTo(compressor);
                // Close flushes the final Deflate block before ToArray; without it the returned
                // bytes would be cut short.
                compressor.Close();
                return compressStream.ToArray();
            }
        }
    }

}
