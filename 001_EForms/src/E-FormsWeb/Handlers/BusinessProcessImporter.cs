/*
 * Imports an uploaded business process file for ultimate administrators. The upload is copied into
 * memory, upgraded to the current step by BPXmlHelper, and parsed into a BusinessProcess. A
 * process with the same unique id may already exist, the caller may administer it, and the file
 * may carry no snapshot. In that case the raw bytes are cached and a JSON prompt is returned
 * instead of importing. Otherwise the process goes straight to RunAction. Failures inside the try
 * are reported through the AJAX error handler.
 */
using E_Forms.Infrastructure;
using E_Forms.Infrastructure.Security;
using QuaraZo.Api.DataContract;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.SessionState;
using System.Xml;
using WebCommonCtrls;

namespace E_Forms.Handlers
{
    public class BusinessProcessImporter : IHttpHandler, IRequiresSessionState
    {
        public void ProcessRequest(HttpContext context)
        {
            // This runs before the try, so a failed anti-forgery check is not passed to the AJAX
            // error handler below.
            AntiForgeryHelper.ValidateAntiForgery(context.Request);

            context.Response.Clear();
            try
            {
                // Only ultimate administrators may import at all; the AccessDenied exception is
                // caught below and written as an AJAX error.
                if (!LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsSystemRole.UltimateAdministrator))
                {
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.AccessDenied);
                }
                // With zero or several files nothing is written, so the cleared response goes back
                // empty.
                if (context.Request.Files.Count == 1)
                {
                    BPXmlHelper bpHelper = new BPXmlHelper();

                    // Set the correct input stream position before accessing the file.
                    context.Request.Files[0].InputStream.Position = 0;

                    int upgradeStep = 0;
                    // keepGuids stays true when the query parameter is absent; a present but
                    // unparsable value makes TryParse set it to false, so "?keepguids=abc" behaves
                    // like "false".
                    bool keepGuids = true, hasSnapshot = false;

                    if (context.Request.QueryString["keepguids"] != null)
                    {
                        Boolean.TryParse(context.Request.QueryString["keepguids"], out keepGuids);
                    }

                    // The upload is buffered so the same bytes can be both transformed and, in the
                    // prompt path, cached with ToArray.
                    using (MemoryStream ms = new MemoryStream())
                    {
                        context.Request.Files[0].InputStream.CopyTo(ms);
                        ms.Position = 0;

                        // hasSnapshot starts false and is passed by ref, so only the transform can
                        // turn it on; upgradeStep comes back as an out value.
                        using (XmlDictionaryReader xdr = bpHelper.TransformCurrentUpgradeStep(ms, out upgradeStep, ref hasSnapshot))
                        {
                            BusinessProcess bp = bpHelper.ExtractBPFromReader(xdr);
                            int bpID = 0;
                            if (keepGuids)
                            {
                                var existingBpByGuid = cf_business_processes.GetBusinessProcessByUniqueId(FormsAppContext.Current, bp.UniqueId);

                                // A caller who is not forms administrator of the matching process
                                // loses keepGuids, which skips the replace prompt and passes false
                                // to RunAction.
                                if (existingBpByGuid != null && !LfFormsRoles.Current.IsUserInRole(FormsAppContext.Current, FormsBusinessProcessRole.FormsAdministrator, existingBpByGuid.bp_id))
                                {
                                    keepGuids = false;
                                }

                                // if an existing BP was found with the same GUID and there is no snapshot with this import, give the option to replace or new BP
                                if (keepGuids && existingBpByGuid != null && !hasSnapshot)
                                {
                                    // check if there are dashboards tied to process forms
                                    bool hasProcessFormDashboard = existingBpByGuid.cf_bp_processes.Any(p =>
                                        p.cf_business_processes.cf_view_profile_by_bp.Any(v => v.cf_business_processes.Count > 1 && !v.is_deleted));

                                    // cache the uploaded file, but dont save it.
                                    // we will only save the file if we are past the overwrite warning stage
                                    Dictionary<string, object> dicObj = new Dictionary<string, object>();
                                    // The client only gets fileID back, so the cache key is "BI"
                                    // plus that id, holding the step as a string next to the raw
                                    // bytes.
                                    dicObj["upgradeStep"] = upgradeStep.ToString();
                                    string fileID = Guid.NewGuid().ToString();
                                    List<byte[]> uploadedFiles = new List<byte[]>();
                                    uploadedFiles.Add(ms.ToArray());

                                    CacheStorage.Table.Add("BI" + fileID, dicObj, uploadedFiles);

                                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                                    // Returning here means nothing is imported on this request;
                                    // the JSON reports existingBpFound and whether dashboards span
                                    // several processes.
                                    context.Response.Write(serializer.Serialize(
                                        new { fileID = fileID, bpName = existingBpByGuid.name, uploadName = context.Request.Files[0].FileName, existingBpFound = true, hasProcessFormDashboard = hasProcessFormDashboard }));
                                    return;
                                }                         
                            }

                            // generates and runs...
                            bpHelper.RunAction(context, keepGuids, bp, upgradeStep, new Dictionary<string, string>(), out bpID);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Access denial, transform errors and import errors all end the response here.
                FormsLoggingService.Current.HandleAjaxErrorAndEndResponse(FormsAppContext.Current, ex);
            }
        }

        /// <summary>
        /// False makes ASP.NET create a new handler instance for each request.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }
    }
}
