using System.IO;

namespace QuaraZo.CommonUtils
{
    /// <summary>Reading streams whole.</summary>
    public static class StreamHelper
    {
        /// <summary>Everything <paramref name="stream"/> holds from its position on (a stream of unknown length is read to its end).</summary>
        public static byte[] ReadStreamFully(Stream stream)
        {
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }
    }
}
