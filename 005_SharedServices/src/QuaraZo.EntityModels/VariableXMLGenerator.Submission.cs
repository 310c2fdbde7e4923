using System;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using QuaraZo.Routing;

namespace QuaraZo.EntityModels
{
    public partial class VariableXMLGenerator
    {
        /// <summary>
        /// Whether the process's number variables that hold no value yet come as "0" in <see cref="GetLatestProcessData"/>
        /// (the routing reads them so when no step has put the task's data into the database).
        /// </summary>
        public bool FillInUndefinedNumberData { get; set; }

        /// <summary>
        /// The data of the instance <paramref name="routingInstanceId"/> as it was when submission
        /// <paramref name="submissionId"/> was made (-1: its latest data), only the variables of form
        /// <paramref name="formId"/> when it is not 0, with the initiator's SID (XMLGenerator.GetLatestDataBySubmission).
        /// Without an instance (-1), only what the submission wrote. <paramref name="startDate"/> is the instance's start,
        /// which the data document does not carry.
        /// </summary>
        public XDocument GetLatestDataBySubmission(int routingInstanceId, int formId, int submissionId, cf_user_snapshot initiator = null, DateTime? startDate = null)
        {
            FormsEntities db = _AppContext.GetPersistenceContext();
            int processId = routingInstanceId > 0
                ? db.cf_bp_main_instances.Where(m => m.bp_instance_id == routingInstanceId).Select(m => m.process_id).FirstOrDefault()
                : db.cf_bp_data.Where(d => d.submission_id == submissionId).Select(d => d.cf_bp_dataset.process_id).FirstOrDefault();
            return XMLGenerator.GetLatestDataBySubmission(routingInstanceId, processId, formId, submissionId < 0 ? int.MaxValue : submissionId, initiator?.sid, routingInstanceId <= 0);
        }

        private void AddUndefinedNumbers(XElement root, int bpInstanceId)
        {
            int processId = _AppContext.GetPersistenceContext().cf_bp_main_instances.Where(m => m.bp_instance_id == bpInstanceId).Select(m => m.process_id).FirstOrDefault();
            var numbers = _AppContext.GetPersistenceContext().cf_bp_dataset
                .Where(d => d.process_id == processId && d.attribute_type == "number" && (d.is_deleted == null || d.is_deleted == 0)).ToList();
            foreach (cf_bp_dataset number in numbers.Where(n => !root.Elements().Any(e => (string)e.Attribute("a_id") == n.attribute_id.ToString())))
            {
                root.Add(new XElement(XmlConvert.EncodeLocalName(number.attribute_name), new XAttribute("a_id", number.attribute_id), new XAttribute("repeat_id", 0), "0"));
            }
        }
    }
}
