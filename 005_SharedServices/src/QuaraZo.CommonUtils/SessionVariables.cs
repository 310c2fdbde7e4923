using System.Collections.Generic;
using System.Web;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// What a signed-in user's web session keeps between requests: the attachments the pages listed, which the user may
    /// then download by the handle the list gave them.
    /// </summary>
    public class SessionVariables
    {
        private const string SessionKeyPrefix = "QuaraZo.SessionVariables:";

        public ImportedAttachment Attachments { get; } = new ImportedAttachment();

        /// <summary>The session variables of the user <paramref name="sid"/> in the current web session (new ones outside a session).</summary>
        public static SessionVariables Get(string sid, ObnevioIdentity identity)
        {
            var session = HttpContext.Current?.Session;
            string key = SessionKeyPrefix + (sid ?? identity?.Name);
            var variables = session?[key] as SessionVariables;
            if (variables == null)
            {
                variables = new SessionVariables();
                if (session != null)
                {
                    session[key] = variables;
                }
            }
            return variables;
        }

        /// <summary>The attachments listed to the user, by the handle each was given.</summary>
        public class ImportedAttachment
        {
            private readonly Dictionary<int, string> _Attachments = new Dictionary<int, string>();
            private readonly Dictionary<string, int> _Handles = new Dictionary<string, int>();

            /// <summary>Lists the attachment <paramref name="attachmentId"/> to the user; the handle it is downloaded by (the same one when listed before).</summary>
            public int AddAttach(string attachmentId)
            {
                lock (_Attachments)
                {
                    int handle;
                    if (!_Handles.TryGetValue(attachmentId, out handle))
                    {
                        handle = _Attachments.Count + 1;
                        _Attachments[handle] = attachmentId;
                        _Handles[attachmentId] = handle;
                    }
                    return handle;
                }
            }
        }
    }
}
