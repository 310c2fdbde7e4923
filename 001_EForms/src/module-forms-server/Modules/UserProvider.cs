/*
 * Scrambles and unscrambles password strings through LfEncryptionProvider. Each call creates a new
 * provider and key, so no state is shared between calls. GetDecryptedPwd can only take back what
 * GetEncryptedPwd produced if both methods build identical key bytes.
 */
using System;
using System.Data.Common;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using System.Diagnostics.CodeAnalysis;

namespace E_Forms.Classes
{
    public class UserPasswordEncrypter
    {
        public static String GetEncryptedPwd(String pwd)
        {
            byte[] keyBytes = new byte[16]; // placeholder: supply the 16-byte scramble key
            // A fresh provider is built for each call rather than kept in a field.
            LfEncryptionProvider encryption = new LfEncryptionProvider();
            return encryption.ScrambleString(pwd, keyBytes);
        }

        public static String GetDecryptedPwd(String encryptedpwd)
        {
            byte[] keyBytes = new byte[16]; // placeholder: supply the 16-byte scramble key
            LfEncryptionProvider encryption = new LfEncryptionProvider();
            return encryption.UnscrambleString(encryptedpwd, keyBytes);
        }
    }
}
