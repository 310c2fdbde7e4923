/*
 * Plain data shapes for stored settings: landingJson holds a type number and a list of selected
 * business process ids, and AggregateMailNotificationConfig is the XML form of the digest mail
 * schedule.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace QuaraZo.EntityModels.Repositories
{
    public class landingJson
    {
        public int type;
        public List<landingSelectedBP> bpList;
    }
    public class landingSelectedBP
    {
        public int id;
    }
    [XmlRoot("AggregateMailNotificationConfig")]
    public class AggregateMailNotificationConfig
    {
        /// <summary>
        /// Each setting is an XML attribute of the same name on the AggregateMailNotificationConfig
        /// root element; it is off, and every weekday unselected, unless the XML sets it.
        /// </summary>
        [XmlAttribute("IsEnabled")]
        public bool IsEnabled = false;
        [XmlAttribute("TriggerTime")]
        public string TriggerTime;
        [XmlAttribute("Sunday")]
        public bool Sunday = false;
        [XmlAttribute("Monday")]
        public bool Monday = false;
        [XmlAttribute("Tuesday")]
        public bool Tuesday = false;
        [XmlAttribute("Wednesday")]
        public bool Wednesday = false;
        [XmlAttribute("Thursday")]
        public bool Thursday = false;
        [XmlAttribute("Friday")]
        public bool Friday = false;
        [XmlAttribute("Saturday")]
        public bool Saturday = false;
    }
}
