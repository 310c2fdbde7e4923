using QuaraZo.Api.DataContract;
using System;
using System.Collections.Generic;
using System.Xml;
using E_Forms.Infrastructure;

namespace QuaraZo.Api.Requests
{
	/// <summary>
	/// A request to get the data for one instance.
	/// </summary>
	internal sealed class GetInstanceAttributeDataRequest : XmlApiRequest
	{
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="businessProcessInstanceId"></param>
		/// <param name="lastSubmissionId"></param>
		public GetInstanceAttributeDataRequest(string businessProcessInstanceId, string lastSubmissionId)
		{
			// Parse failures and negative ids throw here, before ProcessRequest, so they reach the
			// WCF error handler rather than the request's own catch.
			this.BusinessProcessInstanceId = int.Parse(businessProcessInstanceId);
			this.LastSubmissionId = int.Parse(lastSubmissionId);

			if (this.LastSubmissionId < 0)
			{
				throw new ArgumentOutOfRangeException("LastSubmissionId", "The LastSubmissionId must be non-negative");
			}

			if (this.BusinessProcessInstanceId < 0)
			{
				throw new ArgumentOutOfRangeException("businessProcessInstanceId", "The business process instance id must be non-negative");
			}
		}

		/// <summary>
		/// Gets the Last Submission ID of the value 
		/// If equal to 0, will instead get the last submission ID of the instance.
		/// </summary>
		public int LastSubmissionId { get; private set; }

		/// <summary>
		/// Gets the ID of the instance that we're interested in.
		/// </summary>
		public int BusinessProcessInstanceId { get; private set; }
			
		/// <summary>
		/// Gets the type of response written by this child class, to be used in the 
		/// <see cref="XmlApiRequest.ContentTypeResponseType"/> string.
		/// </summary>
		protected override string ResponseType
		{
			get
			{
				return "InstanceData";
			}
		}

		/// <summary>
		/// Writes the request to the response stream.
		/// </summary>
		protected override void WriteResponseXml(XmlWriter writer)
		{
			var data = new BPData();
			data._AppContext = FormsAppContext.Current;
			data.MainInstanceId = this.BusinessProcessInstanceId;
			data.SubmissionId = this.LastSubmissionId;

			// Get the instance's XML 
			IDictionary<string, string> attributes;
			XmlDocument bpData = null;
			// Zero selects the instance's data by main instance id instead of by a specific
			// submission.
			if (data.SubmissionId == 0)
			{                         
				bpData = data.GetBPDataByMainInstanceId(out attributes);
			}
			else
			{
				bpData = data.GetBPDataBySubmissionId(out attributes);
			}

			// Write the surrounding body
			writer.WriteStartElement("Submission");
			XmlUtilities.WriteAttributeString(writer, "SubmissionId", this.LastSubmissionId);
			XmlUtilities.WriteAttributeString(writer, "BusinessProcessInstanceId", this.BusinessProcessInstanceId);
			// Each dictionary key becomes an attribute name, so it must be a valid XML name or
			// WriteAttributeString throws.
			if (attributes != null)
			{
				foreach (var item in attributes)
				{
                    writer.WriteAttributeString(item.Key, item.Value);
				}
			}
			writer.WriteEndElement();

			// Convert complex fields and file fields for pre 9.2 clients
			if (this.ClientVersion < new Version(9, 2, 0, 0))
			{
                // Only the first dataset element is converted. Clients at 9.2 or later, and
                // clients that send no version header, get the data unchanged.
                XmlNodeList datasets = bpData.GetElementsByTagName("dataset");
                if (datasets.Count > 0)
                {
                    ProcessNodesForPre92Clients(datasets[0]);
                }
            }

            // The Submission element is written first, then the instance document, into the same
            // writer.
            bpData.Save(writer);
		}

        /// <summary>
        /// If the XML attributes "type" value is "complex":
        ///     If the node has "Address1", "Address2", and "Country" nodes, add "a_id" attribute to the values of that node. <br/>
        ///     Otherwise, process the children of the node recursively.
        /// If the XML attribute "type" value is "file":
        ///     Add all "attachment_id" attribute values to "a_id" attribute.
        /// </summary>
        /// <param name="nodeWithChildren"></param>
        private static void ProcessNodesForPre92Clients(XmlNode nodeWithChildren)
        {
            // Address-like complex nodes get an empty a_id, and their children are left alone.
            // Other complex nodes are walked recursively, so nested addresses are found at any
            // depth.
            foreach (XmlElement node in nodeWithChildren)
            {
                var nodeType = node.GetAttribute("type");
                if (nodeType == "complex")
                {
                    if (node["Address1"] != null && node["Address2"] != null && node["Country"] != null)
                    {
                        node.SetAttribute("a_id", string.Empty);
                    }
                    else
                    {
                        ProcessNodesForPre92Clients(node);
                    }
                }
                else if (nodeType == "file")
                {
                    //Set "a_id" to all of the file "attachment_id" values.
                    foreach(XmlElement childNode in node)
                    {
                        var attachmentId = childNode.GetAttribute("attachment_id");
                        if (!string.IsNullOrEmpty(attachmentId))
                        {
                            // Example: attachment_id="42" gains a_id="42". Children without an
                            // attachment_id get no a_id.
                            childNode.SetAttribute("a_id", attachmentId);
                        }
                    }
                }
            }
        }
    }
}
