using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuaraZo.DataObjects
{
    /// <summary>
    /// The settings of the audited event types, kept as JSON in the forms options: each event type's setting
    /// by its name, as the audit settings page stores it.
    /// </summary>
    public class EventTypeSettings
    {
        /// <summary>
        /// The setting of each event type, by the event type's name.
        /// </summary>
        [JsonExtensionData]
        public IDictionary<string, JToken> Settings { get; set; } = new Dictionary<string, JToken>();
    }
}
