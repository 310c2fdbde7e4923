using System.Linq;
using System.Xml;

namespace QuaraZo.EntityModels
{
    public partial class cf_bp_main_instances
    {
        /// <summary>Whether the instance was ended from outside its flow (terminated or cancelled), as the database has it now.</summary>
        public static bool IsTerminated(IEntityContext appContext, int bpInstanceId)
        {
            int status = appContext.GetPersistenceContext().cf_bp_main_instances.Where(m => m.bp_instance_id == bpInstanceId)
                .Select(m => m.status).FirstOrDefault();
            return status == 4 || status == 3; // MainInstanceStatus.Terminated, TermCancel
        }

        /// <summary>
        /// Sets the instance's title: the title parsed from the process's customized title over the instance's data
        /// <paramref name="xmlData"/>, or, when the process has none (<paramref name="useDefaultTitle"/>) or it parses to
        /// nothing, the business process's name with the instance's id.
        /// </summary>
        public void UpdateDynamicInstanceTitle(XmlDocument xmlData, string submissionTitle, bool useDefaultTitle)
        {
            this.title = useDefaultTitle || string.IsNullOrWhiteSpace(submissionTitle)
                ? string.Format("{0} - {1}", this.bp_name, this.bp_instance_id)
                : submissionTitle.Trim();
        }
    }
}
