using System.IO;
using Microsoft.IO;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// The application's one pool of memory streams (Microsoft.IO.RecyclableMemoryStream), for the large buffers the
    /// forms hand on (a submission's PDF as a mail attachment).
    /// </summary>
    public class RecyclableMemoryStreamHelper
    {
        public static RecyclableMemoryStreamHelper Current { get; } = new RecyclableMemoryStreamHelper();

        private readonly RecyclableMemoryStreamManager _Manager = new RecyclableMemoryStreamManager();

        /// <summary>A pooled stream holding <paramref name="buffer"/>, positioned at its start; the caller disposes it.</summary>
        public MemoryStream GetStream(byte[] buffer)
        {
            return _Manager.GetStream(buffer);
        }
    }
}
