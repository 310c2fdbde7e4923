using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using QuaraZo.Api.InternalObject;
using Obnevio.RepositoryAccess;

using QuaraZo.CommonUtils;
using FormsResource.Properties;


namespace E_Forms.WebApi.Version1.DataContracts {
    /// <summary>
    /// Base class for Templates.
    /// </summary>
    [DataContract(Name = "lftemplate", Namespace = "")]
    public class LfTemplateDC {
        /// <summary>
        /// Name of the template.
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// ID of the template.
        /// </summary>
        [DataMember(Name = "id")]
        public int ID { get; set; }

        /// <summary>
        /// List of fields of the template.
        /// </summary>
        [DataMember(Name = "fields")]
        public LfFieldDCList Fields { get; set; }

        /// <summary>
        /// The teplate's display name, obtained via a localized value from the properties.
        /// </summary>
        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets all the data from the object model and sets the corresponding variables in this class.
        /// </summary>
        /// <param name="ti">The template info object.</param>
        /// <param name="elementsSelected">The elements to populate.</param>
        /// <param name="accessRight">Indicates if the user needs access rights.</param>
        /// <param name="conn">The Session.</param>
        public void GetAllDataFromDb(TemplateInfo ti, string[] elementsSelected = null, bool accessRight = false, Session conn = null) {
            // The field selection is fixed and ignores elementsSelected; its strings mirror the
            // DataMember names of LfFieldDC. Because it is never null, LfFieldDC fills Required
            // from the field itself.
            string[] fieldElementsSelected;
            if (accessRight) {
                // hasEdit needs each field's effective rights and is requested only when
                // accessRight is true.
                fieldElementsSelected = new string[]{"name", "displayName", "id", "hasEdit", "required"};
            }
            else {
                fieldElementsSelected = new string[]{"name", "displayName", "id", "required"};
            }

            // conn is read here and again when fields are loaded, so a session must be passed
            // whenever DisplayName or Fields is selected.
            if (elementsSelected == null || PropertyHelper.IsSelected(this, x => x.DisplayName, elementsSelected)) {
                this.DisplayName = ti.Name;
                if (conn.ServerVersionNumber >= 1030) {
                    string displayName = LFHelper.Current.DeserializeLangFromString(Template.GetProperties(ti.Id, conn));
                    if (displayName != null && displayName != ti.Name) {
                        this.DisplayName = string.Format(NoTranslate.FORMAT_FIELDTEMPLATE_DISPLAY_NAME, displayName, ti.Name);
                    }
                }
            }
            else {
                this.DisplayName = "";
            }
            this.Name = elementsSelected == null || PropertyHelper.IsSelected(this, x => x.Name, elementsSelected) ? ti.Name : "";
            this.ID = elementsSelected == null || PropertyHelper.IsSelected(this, x => x.ID, elementsSelected) ? ti.Id : 0;
            if (elementsSelected == null || PropertyHelper.IsSelected(this, x => x.Fields, elementsSelected)) {
                // An existing Fields list is kept and appended to, not replaced.
                if (this.Fields == null) {
                    this.Fields = new LfFieldDCList();
                }
                foreach (var fi in ti.Fields) {
                    LfFieldDC f = new LfFieldDC();
                    f.GetAllDataFromDb(fi, fieldElementsSelected, conn);
                    // A field that is not required on its own may still be required by this
                    // template.
                    if (!f.Required) {
                        // If the template check throws, the field keeps Required false and is
                        // still added.
                        try {
                            if (ti.IsFieldRequiredForTemplate(fi.Name)) {
                                f.Required = true;
                            }
                        }
                        catch { }
                    }
                    this.Fields.Add(f);
                }
            }
        }
    }

    /// <summary>
    /// Wrapper class of List for Templates.
    /// </summary>
    [CollectionDataContract(Name = "lftemplates", ItemName = "lftemplate", Namespace = "")]
    public partial class LfTemplateDCList : List<LfTemplateDC> {
        /// <summary>
        /// Gets all the data from the object model and sets the corresponding variables in this class a wrapped in a list.
        /// </summary>
        /// <param name="s">The Session.</param>
        /// <param name="elementsSelected">The elements to populate.</param>
        public void GetAllDataFromDb(Session s, string[] elementsSelected = null) {
            foreach (var ti in Template.EnumAll(s)) {
                LfTemplateDC t = new LfTemplateDC();
                // accessRight is left false here, so HasEdit stays false for every template field
                // in this list.
                t.GetAllDataFromDb(ti, elementsSelected, conn: s);
                this.Add(t);
            }
        }
    }
}
