using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Text;
using System.Web;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// The security identifiers (SIDs) of the forms server's own accounts: S-1-9-12246189-{server guid as four
    /// numbers}-{user id}, the form that the sign-up page's SID generator also writes.
    /// </summary>
    public static class SidUtils
    {
        /// <summary>The relative identifier that marks a SID as one of the forms server's accounts.</summary>
        public const int ObnevioRid = 12246189;

        /// <summary>
        /// The binary SID of the account <paramref name="userId"/> of the server <paramref name="serverId"/>
        /// (the option FormsServerId, or Guid).
        /// </summary>
        public static byte[] InitializeObnevioSid(Guid serverId, int userId)
        {
            List<byte> sid = new List<byte> { 1, 6, 0, 0, 0, 0, 0, 9 };
            sid.AddRange(BitConverter.GetBytes(ObnevioRid));
            sid.AddRange(serverId.ToByteArray());
            sid.AddRange(BitConverter.GetBytes(userId));
            return sid.ToArray();
        }

        /// <summary>The string form (S-1-...) of the binary SID <paramref name="sid"/>.</summary>
        public static string ConvertSidToStringSid(byte[] sid)
        {
            return new SecurityIdentifier(sid, 0).Value;
        }

        /// <summary>
        /// <paramref name="sid"/> encrypted with the server's encryption (<see cref="LFEncryptionProvider"/>), in a
        /// form that goes into a URL as it is: the user's id that the server hands to outside services (the
        /// business process library) without showing the SID.
        /// </summary>
        public static string GetEncriptedSid(string sid)
        {
            string encrypted = LFEncryptionProvider.Encrypt(sid);
            return encrypted == null ? null : HttpServerUtility.UrlTokenEncode(Convert.FromBase64String(encrypted));
        }
    }
}
