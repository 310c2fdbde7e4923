using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Web.Mvc;
using QuaraZo.EntityModels;

namespace E_Forms.Classes
{
    /// <summary>
    /// The lookup provider over a context its caller holds open (the form pages' models and controllers).
    /// </summary>
    public partial class LookupServiceProvider
    {
        public LookupServiceProvider(int formId, FormsEntities db) : this(formId)
        {
            _DB = db;
        }

        /// <summary>
        /// The form's lookup rules (<paramref name="lookupRuleId"/> below 0: all of them) as the script that the form
        /// page's lookups read (lookupFields: each rule's passed fields and those that trigger it), read through the
        /// provider's context.
        /// </summary>
        public MvcHtmlString LoadLookupRule(int lookupRuleId)
        {
            List<LookupRule> rulelist = new List<LookupRule>();
            var parentFields = _DB.cf_lookup_parent_fields.Where(p => p.form_id == this.FormId && (lookupRuleId < 0 || p.lookup_rule_id == lookupRuleId)).ToList();
            foreach (var group in parentFields.GroupBy(p => p.lookup_rule_id))
            {
                LookupRule r = new LookupRule();
                r.LookupRuleId = group.Key;
                foreach (cf_lookup_parent_fields p in group)
                {
                    if (p.IsTrigger)
                    {
                        r.TriggerField.Add(p.parent_field);
                    }
                    r.FieldPassed.Add(p.parent_field);
                }
                rulelist.Add(r);
            }

            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(List<LookupRule>));
            using (MemoryStream stream = new MemoryStream())
            {
                ser.WriteObject(stream, rulelist);
                stream.Position = 0;
                using (StreamReader streamReader = new StreamReader(stream))
                {
                    return MvcHtmlString.Create("<script>var lookupFields = " + streamReader.ReadToEnd() + ";</script>");
                }
            }
        }
    }
}
