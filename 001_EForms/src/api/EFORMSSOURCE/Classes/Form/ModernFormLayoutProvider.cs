using E_Forms.Infrastructure;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QuaraZo.EntityModels;

namespace E_Forms.Classes
{
    /// <summary>The layout of a modern form as the renderer draws it without calling back (print, thumbnail): the form with its fields, theme and rules, and its component tree and wrapper.</summary>
    public class ModernFormLayoutProvider
    {
        private readonly int _formId;

        public ModernFormLayoutProvider(int formId)
        {
            _formId = formId;
        }

        public string GetExportedJson()
        {
            cf_forms entity = FormsAppContext.Current.FormRepository.FindMemoize(_formId);
            var form = new QuaraZo.Api.DataContract.Form(_formId);
            form.GetDataFromDb(entity, GetFieldList: true);
            JObject layout = JObject.Parse(form.GenerateJsonData());
            layout["component"] = entity.component;
            layout["wrapper"] = entity.wrapper;
            return layout.ToString(Formatting.None);
        }
    }
}
