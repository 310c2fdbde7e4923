/*
 * Returns every step of one business process as XML. The id is parsed and checked when the request
 * is built. The base class then calls WriteResponseXml, which loads the process from the entity
 * context, collects the steps of each of its sub-processes and serializes the list with
 * DataContractSerializer.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Runtime.Serialization;
using System.ServiceModel.Web;
using System.Xml;
using System.Linq;
using QuaraZo.Api.DataContract;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using System.Data.SqlClient;

namespace QuaraZo.Api.Requests
{
    /// <summary>
    /// A request to get all steps from a BP
    /// </summary>
    internal sealed class GetStepsRequest : XmlApiRequest
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="businessProcessId"></param>
        public GetStepsRequest(string businessProcessId)
        {
            // int.Parse throws FormatException for non-numeric text and OverflowException for
            // values beyond Int32; zero passes the check below.
            this.BusinessProcessId = int.Parse(businessProcessId);

            if (this.BusinessProcessId < 0)
            {
                throw new ArgumentOutOfRangeException("BusinessProcessId", "The business process id must be non-negative.");
            }
        }

        /// <summary>
        /// The id of the Business Process that the user is retrieving from
        /// </summary>
        public int BusinessProcessId
        {
            get;
            private set;
        }

        protected override string ResponseType
        {
            get
            {
                return "StepsDefinition";
            }
        }

        protected override void WriteResponseXml(XmlWriter writer)
        {
            using (var context = CreateDatabase())
            {
                var infoList = new List<Step>();

                //Get data
                var bp = context.cf_business_processes.Where((b) => b.bp_id == BusinessProcessId).FirstOrDefault();
                // An unknown id is not an error: the list stays empty and an empty list element is
                // still written.
                if (bp != null)
                {
                    var processes = bp.cf_bp_processes.ToList();
                    foreach (var process in processes)
                    {
                        // Get steps' BP config
                        foreach (cf_bp_steps step in process.cf_bp_steps)
                        {
                            var stepInfo = new Step();
                            stepInfo.GetAllDataFromDb(step);
                            infoList.Add(stepInfo);
                        }
                    }
                }
                
                // The serializer is built for List<Step>, and the three calls write the root
                // element, its items and the closing tag into the writer the base class supplies.
                DataContractSerializer serializer = new DataContractSerializer(infoList.GetType());
                serializer.WriteStartObject(writer, infoList);
                serializer.WriteObjectContent(writer, infoList);
                serializer.WriteEndObject(writer);
            }
        }
    }
}
