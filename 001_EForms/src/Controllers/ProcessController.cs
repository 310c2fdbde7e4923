/*
 * Returns a JSON list describing the forms that belong to one process, with links for editing and
 * previewing each form. GetFormIdsInProcess reads a map of form id to form record from the
 * business repository, turns each entry into a private FormInfo, and serializes the list into a
 * JSON content result.
 */
using QuaraZo.EntityModels;
using System.Collections.Generic;
using System.Transactions;
using System.Web.Mvc;
using System.Web.Script.Serialization;

namespace E_Forms.Controllers {
    public class ProcessController : _MasterController {

        //
        // GET: /Process/GetFormIdsInProcess

        public ContentResult GetFormIdsInProcess(int pid) {
            // MaxJsonLength is raised to int.MaxValue so a long form list is not refused by the
            // serializer's default size limit.
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            Dictionary<string, cf_forms> processFormInfo = _BusinessRepo.GetProcessFormInfo(pid);

            List<FormInfo> infoList = new List<FormInfo>();
            foreach (KeyValuePair<string, cf_forms> formInfo in processFormInfo) {
                var form = new FormInfo();
                form.id = formInfo.Key;
                form.name = formInfo.Value.name;

                // Modern forms link to the modern designer; Classic and any other type fall to the
                // classic layout designer. For example, a Modern form keyed "12" gets actionUrl
                // "~/moderndesign/12", resolved by Url.Content against the application root.
                switch (formInfo.Value.form_type) {
                    case FormType.Classic:
                    default:
                        form.actionUrl = Url.Content("~/design/layout/" + formInfo.Key);
                        form.isModernForm = false;
                        break;
                    case FormType.Modern:
                        form.actionUrl = Url.Content("~/moderndesign/" + formInfo.Key);
                        form.isModernForm = true;
                        break;
                }

                // The preview link is the same for both form types and differs only by the form id
                // in the query string.
                form.previewUrl = Url.Content("~/designer/PreviewForm?formId=" + formInfo.Key);
                infoList.Add(form);
            }

            return JsonContent(serializer.Serialize(infoList));
        }

        /// <summary>
        /// The lowercase property names become the JSON keys the client reads.
        /// </summary>
        private class FormInfo {
            public string id { get; set; }
            public string name { get; set; }
            public string actionUrl { get; set; }
            public string previewUrl { get; set; }
            public bool isModernForm { get; set; }
        }
    }
}
