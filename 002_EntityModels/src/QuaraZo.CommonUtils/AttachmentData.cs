using System;
using System.IO;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// A file to send or hand out: its name and its content as a stream, which it owns.
    /// </summary>
    public class AttachmentData : IDisposable
    {
        /// <summary>The file name.</summary>
        public string Name { get; set; }

        /// <summary>The content.</summary>
        public Stream Data { get; set; }

        /// <summary>The length of the content in bytes, as the download's Content-Length header gives it.</summary>
        public string FileLength { get; set; }

        /// <summary>Closes the content.</summary>
        public void Dispose()
        {
            if (Data != null)
            {
                Data.Dispose();
                Data = null;
            }
        }
    }
}
