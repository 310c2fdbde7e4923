using Newtonsoft.Json;
using QuaraZo.Routing;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace QuaraZo.Api.DataContract.ProcessImport
{
    /// <summary>
    /// An e-mail a business process sends when one of its instances is terminated or suspended: its sender, recipients,
    /// subject and body, kept as JSON in cf_business_processes.terminal_email_template/suspend_email_template, with the
    /// keys of a step's e-mail notification ("from", "recipient", "cc", "bcc", each participant {"tp", "vl", "dn"}).
    /// </summary>
    [DataContract(Namespace = "")]
    public abstract class BaseNotification
    {
        [DataMember(Name = "from", EmitDefaultValue = false)]
        public RoutingParticipant From { get; set; }

        [DataMember(Name = "recipient", EmitDefaultValue = false)]
        public List<RoutingParticipant> Recipients { get; set; }

        [DataMember(Name = "cc", EmitDefaultValue = false)]
        public List<RoutingParticipant> CC { get; set; }

        [DataMember(Name = "bcc", EmitDefaultValue = false)]
        public List<RoutingParticipant> BCC { get; set; }

        [DataMember(Name = "subject")]
        public string Subject { get; set; }

        [DataMember(Name = "body")]
        public string Body { get; set; }

        /// <summary>The notification a process keeps as JSON.</summary>
        public static T Marshal<T>(string json) where T : BaseNotification
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>The notification as the JSON a process keeps.</summary>
        public static string Serialize(BaseNotification notification)
        {
            return JsonConvert.SerializeObject(notification);
        }
    }

    /// <summary>The e-mail sent when an instance is terminated.</summary>
    [DataContract(Name = "terminalNotification", Namespace = "")]
    public class TerminalNotification : BaseNotification
    {
    }

    /// <summary>The e-mail sent when an instance is suspended.</summary>
    [DataContract(Name = "suspendNotification", Namespace = "")]
    public class SuspendNotification : BaseNotification
    {
    }
}
