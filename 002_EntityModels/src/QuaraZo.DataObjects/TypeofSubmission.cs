using System.Runtime.Serialization;

namespace QuaraZo.DataObjects
{
    /// <summary>
    /// What made a submission.
    /// </summary>
    [DataContract]
    public enum TypeofSubmission
    {
        /// <summary>A user submitted a form.</summary>
        [EnumMember] NEW = 0,
        /// <summary>The server's workflow (or the API) submitted.</summary>
        [EnumMember] SERVER_WORKFLOW,
        /// <summary>Values written into a read-only form by the server.</summary>
        [EnumMember] FormReadOnly,
        /// <summary>Only the variable values were updated.</summary>
        [EnumMember] Stats
    }
}
