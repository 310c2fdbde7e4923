using System.IO;
using System.Linq;
using System.Text;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// Makes file names for the files the product writes and hands out (exports, report snapshots).
    /// </summary>
    public interface IFileNameHelper
    {
        /// <summary>
        /// <paramref name="name"/> with each character a file name cannot hold replaced by '_' (and each
        /// space too, when <paramref name="replaceSpace"/>).
        /// </summary>
        string MakeValidFileName(string name, bool replaceSpace);
    }

    /// <inheritdoc/>
    public class FileNameHelper : IFileNameHelper
    {
        private static readonly char[] InvalidChars = Path.GetInvalidFileNameChars().Union(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToArray();

        /// <inheritdoc/>
        public string MakeValidFileName(string name, bool replaceSpace)
        {
            StringBuilder sb = new StringBuilder(name ?? string.Empty);
            for (int i = 0; i < sb.Length; i++)
            {
                if (InvalidChars.Contains(sb[i]) || char.IsControl(sb[i]) || (replaceSpace && sb[i] == ' '))
                {
                    sb[i] = '_';
                }
            }
            return sb.ToString().Trim();
        }
    }
}
