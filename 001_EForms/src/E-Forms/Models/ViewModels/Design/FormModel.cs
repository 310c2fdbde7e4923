/*
 * Supplies one form's data to a view: its name, responsive flag, last-update time, updater name,
 * custom script and CSS as a JSON object, rules serialized as XML, and the other forms in its
 * business process. Each instance creates its own entity context in the constructor. FindForm
 * loads the form row on first use and keeps it in a field, so later getters reuse that entity and
 * SaveScript saves changes through the same context that tracks it.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Mvc;

using QuaraZo.EntityModels;
using QuaraZo.CommonUtils.Exceptions;

namespace E_Forms.Models.ViewModels.Design
{

    /// <summary>
    /// FormModel represents the data that are required in CoreFormsTheme.cshtml
    /// </summary>
    public class FormModel : BaseViewModel
   {
        /// <summary>
        /// Created once per instance and used by FindForm, GetRules and SaveScript.
        /// </summary>
        private readonly FormsEntities _formsEntities;
        private cf_forms form;

        /// <summary>
        /// This private constructor leaves _formsEntities null, so code outside the class must pass
        /// a form id.
        /// </summary>
        private FormModel()
        {

        }

       /// <summary>
       /// This method instantiates an instance of FormModel with a given form ID
       /// </summary>
       /// <param name="formId">The ID of the current form</param>
        public FormModel(int formId)
        {
            FormId = formId;
            _formsEntities = new LFFormsEntities();
        }

        /// <summary>
        /// This method instantiates an instance of FormModel with a given form ID
        /// </summary>
        /// <param name="formId">The ID of the current form</param>
        public FormModel(string formId)
        {
            // int.Parse throws FormatException when the text is not a whole number.
            FormId = int.Parse(formId);
            _formsEntities = new LFFormsEntities();
        }

        public string GetFormScript(UrlHelper urlHelper)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("{");
            List<string> scripts = new List<string>();

            // This local hides the cached field, but FindForm still fills that field.
            cf_forms form = FindForm();
            if (form != null)
            {
                // JavaScriptStringEncode escapes quotes and backslashes, so the values sit inside
                // JSON strings. The result looks like {"js":"...","css":"..."}, or just {} when no
                // form row is found.
                scripts.Add(string.Format("\"js\":\"{0}\"", HttpUtility.JavaScriptStringEncode(form.form_js)));
                scripts.Add(string.Format("\"css\":\"{0}\"", HttpUtility.JavaScriptStringEncode(form.custom_css)));
            }
            sb.Append(string.Join(",", scripts));
            sb.Append("}");

            return sb.ToString();
        }

        /// <summary>
        /// The rules of the form, as the API's rule list serializes them to XML.
        /// </summary>
        public string GetRules(string formId)
        {
            // This reads the id from the argument, not from FormId. Rules come out sorted by their
            // position column.
            int id = int.Parse(formId);
            var rules = new QuaraZo.Api.DataContract.RuleList();
            foreach (cf_rules cf_rule in _formsEntities.cf_rules.Where(r => r.form_id == id).OrderBy(r => r.position).ToList())
            {
                var rule = new QuaraZo.Api.DataContract.Rule(id, cf_rule.num);
                rule.GetDataFromDb(_formsEntities, cf_rule);
                rules.Add(rule);
            }
            var serializer = new System.Runtime.Serialization.DataContractSerializer(typeof(QuaraZo.Api.DataContract.RuleList));
            using (var writer = new System.IO.StringWriter())
            {
                // With the XML declaration left out, the returned string starts at the root
                // element of the serialized list.
                using (var xml = System.Xml.XmlWriter.Create(writer, new System.Xml.XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    serializer.WriteObject(xml, rules);
                }
                return writer.ToString();
            }
        }

        public string GetName()
        {
            // Requires the form row to exist, since the value FindForm returns is used without a
            // null check.
            return FindForm().name;
        }

        public string GetResponsive()
        {
            // bool.ToString gives "True" or "False", and lowering it turns that into the
            // JavaScript literal true or false.
            return FindForm().IsResponsive.ToString().ToLower();
        }

        public MvcHtmlString UpdatedDate()
        {
            if (FindForm().date_updated == null)
                return MvcHtmlString.Create("''");
            else return MvcHtmlString.Create(((DateTime)FindForm().date_updated).Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds.ToString());
        }
        public MvcHtmlString GetUpdater()
        {
            // The encoded display name is wrapped in double quotes so the view can insert it as a
            // JavaScript string literal.
            return MvcHtmlString.Create("\"" + HttpUtility.JavaScriptStringEncode(FindForm().updater_snapshot.displayname) + "\"");
        }

        public cf_forms FindForm()
        {
            // The cached row is reused on later calls. If no row matches, form stays null and the
            // query runs again on the next call.
            if (form == null)
            {
                IQueryable<cf_forms> _form = _formsEntities.cf_forms.Where(r => r.form_id.Equals(FormId));
                form = _form.FirstOrDefault();
            }
            return form;

        }

        public void SaveScript(string css, string js)
        {
            cf_forms form = FindForm();
            if (form != null)
            {
                form.custom_css = css;
                form.form_js = js;
                // Saves through the context that loaded the cached entity, so both edits are
                // written together.
                _formsEntities.SaveChanges();
            }
        }

        /// <summary>
        ///  return a dictionary of form id and form names
        /// </summary>
        public Dictionary<int, string> GetAllFormsInBP(bool ExcludeSelf)
        {
            Dictionary<int, string> result = new Dictionary<int, string>();
            // Throws when the form belongs to no business process.
            cf_business_processes bp = _BusinessRepo.GetBusinessProcessByFormId(FormId);
            if (bp == null)
            {
                // no associated bp was found
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.BusinessProcessIdDoesNotMatch);
            }
            foreach (cf_bp_processes process in bp.cf_bp_processes.ToList())
            {

                // Forms are walked by name within each process. A form that appears in more than
                // one process keeps the first entry made for it, and the current form is left out
                // when ExcludeSelf is true.
                foreach (cf_forms form in process.cf_forms.OrderBy(c => c.name))
                {
                    if (!result.ContainsKey(form.form_id))
                    {
                        if (!ExcludeSelf || FormId != form.form_id)
                        {
                            result[form.form_id] = form.name;
                        }
                    }
                }
            }
            return result;
        }
    }
}
