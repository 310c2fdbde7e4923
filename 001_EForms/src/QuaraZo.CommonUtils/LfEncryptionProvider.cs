using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// Scrambles a string with a key the caller holds (AES with the 16-byte key; a random IV is written before the
    /// cipher text, and the whole is base64), so the same key unscrambles it on any machine, unlike
    /// <see cref="LFEncryptionProvider"/>, which is bound to the machine.
    /// </summary>
    public class LfEncryptionProvider
    {
        public string ScrambleString(string plainText, byte[] key)
        {
            if (plainText == null)
            {
                return null;
            }
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.GenerateIV();
                using (var output = new MemoryStream())
                {
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        byte[] plain = Encoding.UTF8.GetBytes(plainText);
                        crypto.Write(plain, 0, plain.Length);
                    }
                    return Convert.ToBase64String(output.ToArray());
                }
            }
        }

        public string UnscrambleString(string scrambledText, byte[] key)
        {
            if (string.IsNullOrEmpty(scrambledText))
            {
                return scrambledText;
            }
            byte[] data = Convert.FromBase64String(scrambledText);
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    byte[] plain = decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                    return Encoding.UTF8.GetString(plain);
                }
            }
        }
    }
}
