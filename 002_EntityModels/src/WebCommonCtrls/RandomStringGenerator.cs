using System.Security.Cryptography;
using System.Text;

namespace WebCommonCtrls
{
    /// <summary>
    /// Random strings from a cryptographic generator: names of temporary files, secret keys, consumer ids and the
    /// friendly names of landing pages.
    /// </summary>
    public class RandomStringGenerator
    {
        private const string Letters = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private const string Digits = "0123456789";
        private const string IdLetters = "abcdefghijklmnopqrstuvwxyz";

        /// <summary>A string of <paramref name="length"/> letters and digits (a secret or a file name).</summary>
        public string Generate(int length)
        {
            return Build(Letters + Digits, length);
        }

        /// <summary>An id of <paramref name="length"/> lower-case letters and digits, starting with a letter (safe in a URL or an HTML id).</summary>
        public string GenerateId(int length)
        {
            return length <= 0 ? string.Empty : Build(IdLetters, 1) + Build(IdLetters + Digits, length - 1);
        }

        private static string Build(string alphabet, int length)
        {
            var builder = new StringBuilder(length);
            var bytes = new byte[4];
            using (var random = RandomNumberGenerator.Create())
            {
                for (int i = 0; i < length; i++)
                {
                    random.GetBytes(bytes);
                    builder.Append(alphabet[(int)(System.BitConverter.ToUInt32(bytes, 0) % (uint)alphabet.Length)]);
                }
            }
            return builder.ToString();
        }
    }
}
