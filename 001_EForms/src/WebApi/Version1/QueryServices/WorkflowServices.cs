/*
 * Lists workflow servers from the persistence store and fetches, over HTTP, the names of the
 * workflows hosted on a given server. GetWorkflows by id looks up a server record and calls the
 * host-and-SSL overload. That overload sends a GET, reads the XML reply and picks out each
 * workflow name, and any failure there ends in an empty list. ValidateWFWithSpecialChar reuses
 * that overload and keeps the name list in the current context's Items, so repeated checks against
 * one server name make a single request.
 */
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.QueryObjects;
using QuaraZo.SharedServices.DataContracts;
using QuaraZo.SharedServices.QueryServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Linq;

namespace E_Forms.WebApi.Version1.QueryServices
{
    public class WorkflowServices : ApiQueryServices
    {
        /// <summary>
        /// Soft-deleted servers (is_deleted set) are filtered out in the query. Each remaining row
        /// becomes a WorkflowDC whose Name is the server's host.
        /// </summary>
        public WorkflowDCList Get(IEntityContext appContext)
        {
            WorkflowDCList workflowList = new WorkflowDCList();

            var wfList = appContext.GetPersistenceContext().workflow_server.Where(wf => !wf.is_deleted).ToList();
            foreach (var wf in wfList)
            {
                workflowList.Add(new WorkflowDC
                {
                    Id = wf.id,
                    Name = wf.workflow_host
                });
            }

            return workflowList;
        }

        public List<string> GetWorkflows(string workflowServerName, bool useSSL)
        {
            // The scheme follows useSSL, and the server name becomes the host part in front of the
            // fixed Workflow/api/workflow path.
            string requestUrl = String.Format("{0}://{1}/Workflow/api/workflow", useSSL ? "https" : "http", workflowServerName);

            try
            {
                var req = (HttpWebRequest)WebRequest.Create(requestUrl);
                req.Method = "GET";
                // Authenticates with the process's default credentials and does not follow
                // redirects.
                req.UseDefaultCredentials = true;
                req.AllowAutoRedirect = false; 

                using (Stream stream = req.GetResponse().GetResponseStream())
                {
                    // Every reader quota is raised to int.MaxValue, so the size of the reply is
                    // not held to the default limits.
                    XmlDictionaryReaderQuotas quotas = new XmlDictionaryReaderQuotas();
                    quotas.MaxDepth = int.MaxValue;
                    quotas.MaxStringContentLength = int.MaxValue;
                    quotas.MaxArrayLength = int.MaxValue;
                    quotas.MaxBytesPerRead = int.MaxValue;
                    quotas.MaxNameTableCharCount = int.MaxValue;
                    using (XmlDictionaryReader reader = XmlDictionaryReader.CreateTextReader(stream, quotas))
                    {
                        XElement responseElement = null;
                        // A body that is not well-formed XML gives an empty list here, without
                        // reaching the outer handler.
                        try
                        {
                            responseElement = XElement.Load(reader);
                        }
                        catch (Exception)
                        {
                            return new List<string>();
                        }

                        XNamespace nameSpace = "http://schemas.datacontract.org/2004/07/Obnevio.Workflow.ComponentModel.DataContracts";
                        // Only WorkflowInformation elements in the contract namespace count, at
                        // any depth. A reply with none gives an empty list, and one whose entry
                        // lacks its name element throws into the outer catch.
                        var workflowList = from workflowInfo in responseElement.Descendants(nameSpace + "WorkflowInformation") select workflowInfo;
                        return workflowList.Select(wi => wi.Element(nameSpace + "name").Value).ToList();
                    }
                }
            }
            catch (Exception e)
            {
                // Network, HTTP and parsing errors all end here. The message goes to the console
                // and the caller gets an empty list, so an unreachable server looks the same as
                // one with no workflows.
                System.Console.WriteLine(e.Message);
                return new List<string>();
            }
        }

        public List<string> GetWorkflows(IEntityContext appContext, int workflowId)
        {
            // An unknown id gives an empty list without sending any request.
            var workflowServer = workflow_server.GetWorkflowServerById(appContext, workflowId);
            if (workflowServer == null)
            {
                return new List<string>();
            }
            return GetWorkflows(workflowServer.workflow_host, workflowServer.useSSL);
        }

        /// <summary>
        /// Matching ignores case because both sides are lowered before the comparison, so the list
        /// entry "Approval" matches a workflowName of "APPROVAL".
        /// </summary>
        public bool ValidateWFWithSpecialChar(string workflowServerName, bool useSSL, string workflowName) {
            IEnumerable<string> workflowList;

            // get workflows under the workflow server
            var httpContext = FormsHttpContext.Current;
            // use cache cause this function will be used for the clean up, this may cause performance issue.
            if (httpContext != null && httpContext.Items["WorkflowInformation-" + workflowServerName] != null) {
                // Reuses a name list stored earlier for this server name in the current context's
                // Items instead of sending a new request.
                workflowList = httpContext.Items["WorkflowInformation-" + workflowServerName] as IEnumerable<string>;
            }
            else {
                workflowList = GetWorkflows(workflowServerName, useSSL);
                // With no current context nothing is cached, and each call requests the list
                // again.
                if (httpContext != null) {
                    httpContext.Items["WorkflowInformation-" + workflowServerName] = workflowList;
                }
            }

            // compare the name
            return workflowList.Any(wf => wf.ToLower() == workflowName.ToLower());
        }
    }
}
