/*
 * Maps a cf_theme row to a serializable object and back. GetDataFromDb copies the row's columns,
 * or only the elements selected in the options, and looks up the name of the theme that Show
 * refers to. WriteDataToDb does the reverse, turning that name back into an id. Both name lookups
 * open their own FormsEntities context in the inherited _DB field.
 */
using QuaraZo.Api.DataContract.Status;
using QuaraZo.Api.InternalObject;
using QuaraZo.Api.Models;
using QuaraZo.Api.Models.ParameterOptions;
using QuaraZo.EntityModels;
using System.Linq;
using System.Runtime.Serialization;

namespace QuaraZo.Api.DataContract
{
    /// <summary>
    /// The element name is "form", not "theme".
    /// </summary>
    [DataContract(Name = "form", Namespace = "")]
    public class Theme : BaseModel
    {

        [DataMember(Order = 0, Name = "ID", EmitDefaultValue = false)]
        public int ID { get; set; }

        [DataMember(Order = 1, Name = "type", EmitDefaultValue = false)]
        public string Type { get; set; }

        [DataMember(Order = 2, Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember(Order = 3, Name = "json", EmitDefaultValue = false)]
        public string Json { get; set; }

        [DataMember(Order = 4, Name = "css", EmitDefaultValue = false)]
        public string Css { get; set; }

        [DataMember(Order = 5, Name = "show", EmitDefaultValue = false)]
        public int? Show { get; set; }

        [DataMember(Order = 6, Name = "showName", EmitDefaultValue = false)]
        public string ShowThemeName { get; set; }

        /// <summary>The theme's logo (its id and file name), as the modern form shows it.</summary>
        public int? LogoID { get; set; }

        public string LogoName { get; set; }

        public Theme()
        {
            // When HasParameterOptions is false, the options are ignored.
            parameterOptions = new FormOptions();
        }

        public Theme(int themeId)
            : this()
        {
            ID = themeId;
        }

        public void GetDataFromDb(cf_theme cf_t)
        {
            // A null row leaves every property unchanged.
            if (cf_t == null) return;
            if (HasParameterOptions == true)
            {
                // The options are read as FieldDefinitionOptions; a null ElementSelected means
                // every column is copied.
                FieldDefinitionOptions stepOptions = parameterOptions as FieldDefinitionOptions;
                if (stepOptions.ElementSelected != null)
                {
                    GetAllDataFromDb(cf_t, stepOptions.ElementSelected);
                }
                else
                {
                    GetAllDataFromDb(cf_t);
                }
            }
            else
            {
                GetAllDataFromDb(cf_t);
            }
        }

        public void GetAllDataFromDb(cf_theme cf_t, string[] elementsSelected = null)
        {
            // When a selection is given, an unselected string property becomes "".
            Type = (elementsSelected != null) ? (((PropertyHelper.IsSelected(this, f => f.Type, elementsSelected)) ? cf_t.type : "")) : cf_t.type;
            Name = (elementsSelected != null) ? (((PropertyHelper.IsSelected(this, f => f.Name, elementsSelected)) ? cf_t.name : "")) : cf_t.name;
            // An unselected ID becomes 1 rather than 0.
            ID = (elementsSelected != null) ? (((PropertyHelper.IsSelected(this, f => f.ID, elementsSelected)) ? cf_t.id : 1)) : cf_t.id;
            Json = (elementsSelected != null) ? (((PropertyHelper.IsSelected(this, f => f.Json, elementsSelected)) ? cf_t.json : "")) : cf_t.json;
            Css = (elementsSelected != null) ? (((PropertyHelper.IsSelected(this, f => f.Css, elementsSelected)) ? cf_t.css : "")) : cf_t.css;
            Show = (elementsSelected != null) ? (((PropertyHelper.IsSelected(this, f => f.Show, elementsSelected)) ? cf_t.show : null)) : cf_t.show;
            // Show is assigned first because GetShowThemeName reads it; if Show is unselected it
            // is null, so ShowThemeName comes out null even when selected.
            ShowThemeName = (elementsSelected != null) ? (((PropertyHelper.IsSelected(this, f => f.ShowThemeName, elementsSelected)) ? GetShowThemeName() : null)) : GetShowThemeName();
            // Logo fields are copied whatever the selection is; a missing logo or file_table gives
            // a null LogoName.
            LogoID = cf_t.logo_id;
            LogoName = cf_t.logo?.file_table?.file_name;
        }

        private string GetShowThemeName()
        {
            // Without a Show value no query runs; an id with no matching theme also gives null.
            if (Show.HasValue)
            {
                using (_DB = new FormsEntities())
                {
                    var show = _DB.cf_theme.Where(t => t.id == Show).FirstOrDefault();
                    if (show != null)
                    {
                        return show.name;
                    }
                }
            }
            return null;
        }

        public void WriteDataToDb(cf_theme cf_t, bool cascade = false)
        {
            // ID and the logo fields are not written back.
            cf_t.type = Type;
            cf_t.name = Name;
            cf_t.json = Json;
            cf_t.css = Css;
            // Show's number itself is not written. The show id is found by name among themes whose
            // type is not "FP", and if nothing matches, cf_t.show keeps its old value.
            if (Show != null && ShowThemeName != null)
            {
                using (_DB = new FormsEntities())
                {
                    var show = _DB.cf_theme.Where(t => t.type != "FP" && t.name == ShowThemeName).FirstOrDefault();
                    if (show != null)
                    {
                        cf_t.show = show.id;
                    }
                }
            }
        }
    }
}
