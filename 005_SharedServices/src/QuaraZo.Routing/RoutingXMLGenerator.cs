using System.Xml.Linq;
using System.Linq;
using QuaraZo.EntityModels;

namespace QuaraZo.Routing
{
    /// <summary>The data document the routing works on for an instance (XMLGenerator's, each value with its attribute id a_id and row repeat_id).</summary>
    public class RoutingXMLGenerator
    {
        private readonly IEntityContext _AppContext;

        public RoutingXMLGenerator(IEntityContext appContext)
        {
            _AppContext = appContext;
        }

        /// <summary>
        /// The latest data of the instance <paramref name="mainInstanceId"/>, with its initiator. <paramref name="listingMode"/> LastSubmission
        /// gives only what the instance's last submission wrote.
        /// </summary>
        public XDocument PrepareRoutingXMLString(int mainInstanceId, XMLListingMode listingMode)
        {
            cf_bp_main_instances mainInstance = _AppContext.GetPersistenceContext().cf_bp_main_instances.Single(m => m.bp_instance_id == mainInstanceId);
            bool onlyLast = listingMode.HasFlag(XMLListingMode.LastSubmission);
            int submissionId = int.MaxValue;
            if (onlyLast)
            {
                int instanceId = mainInstance.bp_instance_id;
                submissionId = _AppContext.GetPersistenceContext().cf_submissions.Where(s => s.bp_instance_id == instanceId).Select(s => s.submission_id).ToList().DefaultIfEmpty().Max();
            }
            return XMLGenerator.GetLatestDataBySubmission(mainInstance.bp_instance_id, mainInstance.process_id, 0, submissionId, mainInstance.initiator, onlyLast);
        }
    }
}
