using System.Runtime.Serialization;

namespace QuaraZo.Routing
{
    /// <summary>
    /// Someone a step definition names (an approver of a user task, the sender or a recipient of a mail): a user ("u",
    /// its SID as the value), a team ("t", its id), a role or variable path ("/..."), or an e-mail address ("e"), as the
    /// definition JSON writes it: {"tp": type, "vl": value, "dn": display name}.
    /// </summary>
    [DataContract(Namespace = "")]
    public class RoutingParticipant
    {
        /// <summary>The kind of participant: "u" a user, "t" a team, "e" an e-mail address.</summary>
        [DataMember(Name = "tp", EmitDefaultValue = false)]
        public string Type { get; set; }

        /// <summary>The participant itself: a user's SID, a team's id, an address, or a path starting with "/".</summary>
        [DataMember(Name = "vl", EmitDefaultValue = false)]
        public string Value { get; set; }

        /// <summary>The user's SID where the value is something else.</summary>
        [DataMember(Name = "sid", EmitDefaultValue = false)]
        public string Sid { get; set; }

        /// <summary>The name shown for the participant.</summary>
        [DataMember(Name = "dn", EmitDefaultValue = false)]
        public string DisplayName { get; set; }
    }
}
