using System;
using System.IO;
using QuaraZo.CommonUtils;

namespace WebCommonCtrls
{
    /// <summary>File helpers of the temporary files (exports, screenshots) that the web application and the service write.</summary>
    public class IOUtil
    {
        private static readonly IOUtil _Current = new IOUtil();

        /// <summary>The instance.</summary>
        public static IOUtil Current
        {
            get { return _Current; }
        }

        /// <summary>
        /// Deletes the file when it exists; a file that cannot be deleted (in use, no right) is logged and left, as the
        /// temporary folder's clean-up removes it later.
        /// </summary>
        public void SafeDeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                FormsLoggingService.Current.LogInfo("Could not delete " + path + ": " + e.Message, "SafeDeleteFile");
            }
        }
    }
}
