using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using QuaraZo.Api.InternalObject;
using Obnevio.RepositoryAccess;

using QuaraZo.CommonUtils;
using FormsResource.Properties;

namespace E_Forms.WebApi.Version1.DataContracts {
    /// <summary>
    /// Base class for Fields.
    /// </summary>
    [DataContract(Name = "lffield", Namespace = "")]
    public class LfFieldDC : QuaraZo.SharedServices.DataContracts.BaseModel {
        /// <summary>
        /// Name of the field.
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// ID of the field.
        /// </summary>
        [DataMember(Name = "id")]
        public int ID { get; set; }

        /// <summary>
        /// Indicates if the field has the edit right.
        /// </summary>
        [DataMember(Name = "hasEdit")]
        public bool HasEdit { get; set; }

        /// <summary>
        /// Indicates if the field is required.
        /// </summary>
        [DataMember(Name = "required", EmitDefaultValue = false)]
        public bool Required { get; set; }

        /// <summary>
        /// The field's display name, obtained via a localized value from the properties.
        /// </summary>
        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets all the data from the object model and sets the corresponding variables in this class.
        /// </summary>
        /// <param name="fi">The field info object.</param>
        /// <param name="elementsSelected">The elements to populate.</param>
        /// <param name="conn">The Session.</param>
        public void GetAllDataFromDb(FieldInfo fi, string[] elementsSelected, Session conn) {
            // DisplayName starts as the plain field name and changes only when a localized name
            // exists that differs from it.
            if (elementsSelected == null || PropertyHelper.IsSelected(this, x => x.DisplayName, elementsSelected)) {
                this.DisplayName = fi.Name;
                // Localized names are looked up only when the session's server version number is
                // at least 1030. Below that, the plain name is kept.
                if (conn.ServerVersionNumber >= 1030) {
                    string displayName = LFHelper.Current.DeserializeLangFromString(Field.GetProperties(fi.Id, conn));
                    if (displayName != null && displayName != fi.Name) {
                        // The format receives the localized name first and the plain field name
                        // second.
                        this.DisplayName = string.Format(NoTranslate.FORMAT_FIELDTEMPLATE_DISPLAY_NAME, displayName, fi.Name);
                    }
                }
            }
            else {
                this.DisplayName = "";
            }
            this.Name = elementsSelected == null || PropertyHelper.IsSelected(this, x => x.Name, elementsSelected) ? fi.Name : "";
            this.ID = elementsSelected == null || PropertyHelper.IsSelected(this, x => x.ID, elementsSelected) ? fi.Id : 0;
            this.HasEdit = elementsSelected == null || PropertyHelper.IsSelected(this, x => x.HasEdit, elementsSelected) ? fi.GetEffectiveRights().HasFlag(FieldRights.Edit) : false;
            // Unlike the other members, Required is filled only when a selection is passed. A null
            // selection always leaves it false.
            this.Required = elementsSelected != null && PropertyHelper.IsSelected(this, x => x.Required, elementsSelected) ? fi.IsRequired : false;
        }
    }

    /// <summary>
    /// Wrapper class of List for Fields.
    /// </summary>
    [CollectionDataContract(Name = "lffields", ItemName = "lffield", Namespace = "")]
    public partial class LfFieldDCList : List<LfFieldDC> {
        /// <summary>
        /// Gets all the data from the object model and sets the corresponding variables in this class a wrapped in a list.
        /// </summary>
        /// <param name="s">The Session.</param>
        /// <param name="elementsSelected">The elements to populate.</param>
        public void GetAllDataFromDb(Session s, string[] elementsSelected = null) {
            // The same selection is applied to every field. Results are appended to whatever the
            // list already holds.
            foreach (var fi in Field.EnumAll(s)) {
                LfFieldDC f = new LfFieldDC();
                f.GetAllDataFromDb(fi, elementsSelected, s);
                this.Add(f);
            }
        }
    }
}
