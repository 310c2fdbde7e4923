/*
 * Lists every business process whose is_deleted is not 1 as a BusinessProcess element with its id,
 * names and three status flags, reading through the database context returned by CreateDatabase.
 */
using System.Data.Common;
using System.Linq;
using System.Xml;

using QuaraZo.EntityModels;

namespace QuaraZo.Api.Requests
{
    /// <summary>
    ///     A request to get the listing of business processes.
    /// </summary>
    internal class ProcessListingRequest : XmlApiRequest
    {
        protected override string ResponseType
        {
            get { return "BusinessProcesses"; }
        }

        protected override void WriteResponseXml(XmlWriter writer)
        {
            using (var db = CreateDatabase())
            {
                // Rows with is_deleted equal to 1 are excluded, so IsDeleted is written as "false"
                // for every element.
                var entitySet = db.cf_business_processes
                    .Select(f => f)
                    .Where(f => f.is_deleted != 1);

                foreach (var row in entitySet)
                {
                    writer.WriteStartElement("BusinessProcess");
                    XmlUtilities.WriteAttributeString(writer, "ID", row.bp_id);
                    writer.WriteAttributeString("Name", row.name);
                    writer.WriteAttributeString("FriendlyName", row.friendly_name);
                    // Flags are written in lower case, as "true" or "false", and any value other
                    // than 1 counts as false.
                    writer.WriteAttributeString("IsDeleted", (row.is_deleted == 1).ToString().ToLowerInvariant());
                    writer.WriteAttributeString("IsArchived", (row.is_archived == 1).ToString().ToLowerInvariant());
                    writer.WriteAttributeString("IsActivated", (row.is_activated == 1).ToString().ToLowerInvariant());
                    writer.WriteEndElement();
                }
            }
        }
    }
}
