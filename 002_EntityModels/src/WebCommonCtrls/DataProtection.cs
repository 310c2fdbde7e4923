using QuaraZo.CommonUtils;

namespace WebCommonCtrls
{
    /// <summary>The machine's data protection, under the name the web pages use (<see cref="LFEncryptionProvider"/> does the work).</summary>
    public static class DataProtection
    {
        /// <summary>Encrypts <paramref name="plainText"/> for this machine; returns it as base64.</summary>
        public static string Encrypt(string plainText)
        {
            return LFEncryptionProvider.Encrypt(plainText);
        }
    }
}
