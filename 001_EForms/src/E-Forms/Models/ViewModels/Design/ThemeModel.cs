/*
 * Reads and writes the themes used by the form theme designer. The constructor requires the form
 * to exist; if the form has no theme, it creates an "FP" theme named "Current" and links it.
 * GenerateTemplates turns every listed theme and the form's active theme into JSON strings for the
 * view. SaveTheme applies, overwrites or creates a theme depending on its type argument, and
 * PopulateForm renders a preview with the form's script and CSS. Each method opens its own context
 * in the inherited _DB field and disposes it before returning.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Mvc;

using FormsResource.Properties;
using Forms.Auditing.Event;
using Forms.Persistence.EntityFramework.Repositories;
using Obnevio.AuditTrail.Models.V1.Forms;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using E_Forms.Classes;
using FormsModel.SharedContracts;

namespace E_Forms.Models.ViewModels.Design
{
    /// <summary>
    /// ThemeModel represents the theme data of a form
    /// </summary>
    public class ThemeModel : BaseViewModel
    {
        /// <summary>
        /// Set by the constructor: "640px" when the form has no width, otherwise the width followed
        /// by "px;". For example, 800 becomes "800px;".
        /// </summary>
        public string FormWidth { get; set; }
        public string PreviewWidth { get; set; }

        public MvcHtmlString FormScript { get; set; } 
        public MvcHtmlString FormCustomCss { get; set; }
        public MvcHtmlString TemplateThemeListStr { get; set; }
        public MvcHtmlString TemplateTypeStr { get; set; }
        public MvcHtmlString ActiveThemeStr { get; set; }
        public MvcHtmlString LogoStr { get; set; }
        public int DTCount { get; set; }
        /// <summary>
        /// Takes the active theme's show value, or 0 when that value is null.
        /// </summary>
        public int ShowTemplate { get; set; }

        /// <summary>
        /// This method instantiates an instance of ThemeModel with a given form ID
        /// </summary>
        /// <param name="formId">The ID of the current form</param>
        public ThemeModel(int formId)
        {
            FormId = formId;
            using (_DB = new LFFormsEntities())
            {
                // At this point check if this form id exists
                cf_forms form = (from f in _DB.cf_forms
                                 where f.form_id == FormId
                                 select f).First();
                if (form.form_width == null)
                    FormWidth = "640px";
                else FormWidth = form.form_width.ToString() + "px;";

                if (form.theme_id == null)
                {
                    // The new theme's json is copied from whichever theme row the query returns
                    // first. First throws if the theme table is empty.
                    cf_theme thm = new cf_theme()
                    {
                        name = "Current",
                        type = "FP",
                        json = (from t in _DB.cf_theme
                                select t.json).First(),
                        show = 1
                    };
                    _DB.cf_theme.Add(thm);
                    // The first save stores the new theme so thm.id has its key. The second save
                    // writes the form's link to that id.
                    _DB.SaveChanges();
                    form.theme_id = thm.id;
                    _DB.SaveChanges();
                }
            }
        }

        /// <summary>
        /// This method populates a JSON containing the styles that will be applied to the form
        /// </summary>
        /// <returns>The style JSON</returns>
        public MvcHtmlString PopulateForm()
        {
            cf_forms form;
            IFormRepository _formRepo = new FormRepository(AppContext);
            form = _formRepo.Find(FormId);
            // preview_css is cleared and committed before the preview is generated.
            form.preview_css = "";
            AppContext.Commit();

            // eval runs inside try/catch, so an error in the form's script does not halt the rest
            // of the preview page.
            FormScript = MvcHtmlString.Create("<script>try{eval(\"" + HttpUtility.JavaScriptStringEncode(form.form_js) + "\");}catch(err){}</script>");
            if (form.custom_css != null)
                FormCustomCss = MvcHtmlString.Create("<style>" + form.custom_css + "</style>");
            else
                FormCustomCss = MvcHtmlString.Create("");

            FormSetting formSetting = new FormSetting { FormId = FormId, FormMode = FormSetting.Mode.Preview };

            // Because this form preview is outside the scope of the loaded entity repos, we pull the data we need and load it specifically for this form

            FormGenerator fg = new FormGenerator();
            formSetting._jsonDataAfterForm = form.json_data;
            string JSON = fg.PopulateForm(formSetting, true, false, null, null);
            // The generated form JSON is followed directly by the script and style markup in one
            // string.
            return MvcHtmlString.Create(JSON + FormScript + FormCustomCss);
        }

        /// <summary>
        /// Returns "ok" for apply and for a successful overwrite, an error message when an
        /// overwrite target is gone, the new theme id for saveAs, and "" for any other type.
        /// </summary>
        public string SaveTheme(int? themeId, string name, string css, string json, string type, int? logoId)
        {
            using (_DB = new LFFormsEntities())
            {
                //Saving current changes
                if (type == "apply")
                {

                    cf_forms formProperty = (from f in _DB.cf_forms
                                             where f.form_id == FormId
                                             select f).First();
                    // Apply always edits the theme row the form already points to in place; it
                    // never switches the form to another row.
                    cf_theme theme = (from t in _DB.cf_theme
                                      where t.id == formProperty.theme_id
                                      select t).First();

                    if (themeId.HasValue)
                    {
                        // Choosing the form's own theme counts as no selection. In that case the
                        // caller's json and css are saved and show becomes null.
                        if(themeId == formProperty.theme_id)
                        {
                            themeId = null;
                        }
                        else
                        {
                            cf_theme selectedTheme = _DB.cf_theme.FirstOrDefault(t => t.id == themeId);
                            if (selectedTheme == null)
                                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.ThemeIdDoesNotMatch);

                            // For another theme, its stored json and css replace the caller's
                            // values, with null turned into an empty string.
                            json = selectedTheme.json ?? String.Empty;
                            css = selectedTheme.css ?? String.Empty;
                        }
                    }
                    theme.json = json;
                    // Double quotes are stripped from the CSS before saving. css must be non-null
                    // here unless a selected theme supplied it.
                    theme.css = css.Replace("\"", "");
                    theme.logo_id = logoId;                  
                    // show records which theme was picked, or null when the caller's own values
                    // were used.
                    theme.show = themeId;
                    //Do not apply changes if not saved
                    theme.theme_sub_type = ThemeSubType.Default;
                    _DB.SaveChanges();
                    return "ok";
                }
                //Updating custom theme
                else if (type == "overwrite")
                {
                    // When the theme no longer exists, the method returns a message instead of
                    // throwing.
                    cf_theme theme = _DB.cf_theme.FirstOrDefault(t => t.id == themeId);
                    if (theme != null)
                    {
                        theme.json = json;
                        theme.css = css.Replace("\"", "");
                        theme.name = name;
                        theme.logo_id = logoId;
                        //Do not apply changes if not saved
                        theme.theme_sub_type = ThemeSubType.Default;
                        _DB.SaveChanges();

                        // The audit event takes the user agent and identity from
                        // HttpContext.Current, so this path needs a live HTTP request.
                        CustomThemeOverwrite eventTheme = FormsAuditEventFactory.CustomThemeOverwrite(
                            HttpContext.Current.Request.UserAgent,
                            HttpContext.Current.User.Identity,
                            theme.id,
                            name);
                        eventTheme.Record();

                        return "ok";
                    }
                    return Resources.ERR_THEME_ALREADY_DELETED;
                }
                //Creating custom theme
                else if (type == "saveAs")
                {
                    // New themes get type "user". Their id is read after the save, once the
                    // database has assigned it.
                    cf_theme thm = new cf_theme
                    {
                        css = css.Replace("\"", ""),
                        name = name,
                        type = "user"
                    };
                    _DB.cf_theme.Add(thm);
                    thm.json = json;
                    thm.logo_id = logoId;
                    //Do not apply changes if not saved
                    thm.theme_sub_type = ThemeSubType.Default;
                    _DB.SaveChanges();

                    CustomThemeAdd eventTheme = FormsAuditEventFactory.CustomThemeAdd(
                        HttpContext.Current.Request.UserAgent,
                        HttpContext.Current.User.Identity,
                        thm.id,
                        name);
                    eventTheme.Record();

                    return thm.id.ToString();
                }
                return "";
            }
        }

        public void DeleteTheme(int themeId)
        {
            using (_DB = new LFFormsEntities())
            {
                using (IThemeRepository _themeRepo = new ThemeRepository(_DB))
                {
                    _themeRepo.Delete(themeId);
                }
            }
        }

        public void GenerateTemplates()
        {
            StringBuilder sb = new StringBuilder();

            using (_DB = new LFFormsEntities())
            {
                // A form with no theme falls back to theme id 1.
                int themeId = (from f in _DB.cf_forms
                               where f.form_id == FormId
                               select f).First().theme_id ?? 1;
                StringBuilder typeSB = new StringBuilder();
                sb.Append("[");
                typeSB.Append("{");
                // "FP" themes are left out of the template list, along with rows whose name, css
                // and json are all null.
                foreach (cf_theme t in (from t in _DB.cf_theme
                                        where t.theme_sub_type == ThemeSubType.Default
                                        && t.type != "FP"
                                        && !(t.name == null && t.css == null && t.json == null)
                                        select t).ToList())
                {
                    if (t.json == null)
                        t.json = "{}";

                    // The prefix starts with "{" and takes the place of the json's first brace.
                    // For id 5, name X and json {"a":1}, this gives
                    // {"ThemeId":5,"Name":"X","a":1}. For json {} no comma is added, which gives
                    // {"ThemeId":5,"Name":"X"}.
                    string str = String.Format("{{\"ThemeId\":{0},\"Name\":\"{1}\"",
                        t.id,
                        HttpUtility.JavaScriptStringEncode(t.name));
                    if (t.logo_id != null)
                        str += String.Format(",\"LogoId\":{0},\"Logo\":\"~/Handlers/FileRouter.ashx?guid={1}\",\"LogoName\":\"{2}\"",
                                             t.logo_id,
                                             t.logo.unique_id,
                                             HttpUtility.JavaScriptStringEncode(t.logo.file_table.file_name));
                    if (t.json != "{}")
                        str += ",";
                    sb.Append(CustomExtensions.ReplaceFirst(t.json, "{", str));
                    sb.Append(",");
                    // typeSB maps each theme id to its type, for example 5:"user".
                    typeSB.Append(t.id.ToString() + ":\"" + t.type + "\",");
                }
                // Drops the comma after the last entry before the array or object is closed.
                sb.Length--;
                sb.Append("]");
                typeSB.Length--;
                typeSB.Append("}");

                TemplateThemeListStr = MvcHtmlString.Create(sb.ToString());
                TemplateTypeStr = MvcHtmlString.Create(typeSB.ToString());

                StringBuilder activeThemeSB = new StringBuilder();
                // The active theme must be an "FP" theme and must match the form's theme id;
                // otherwise the view gets {}.
                cf_theme activeTheme = (from t in _DB.cf_theme
                                         where t.type == "FP"
                                         && t.id == themeId
                                         select t).FirstOrDefault();

                if (activeTheme != null)
                {
                    StringBuilder str = new StringBuilder("");
                    if (activeTheme.json == null)
                        activeTheme.json = "{}";
                    str.Append("{\"ThemeId\":" + activeTheme.id.ToString() + ",\"Name\":\"" + HttpUtility.JavaScriptStringEncode(activeTheme.name) + "\"");
                    if (activeTheme.logo_id != null)
                        str.Append(String.Format(",\"LogoId\":{0},\"Logo\":\"~/Handlers/FileRouter.ashx?guid={1}\",\"LogoName\":\"{2}\"",
                                                 activeTheme.logo_id,
                                                 activeTheme.logo.unique_id,
                                                 HttpUtility.JavaScriptStringEncode(activeTheme.logo.file_table.file_name)));
                    if (activeTheme.json != "{}")
                        str.Append(",");

                    activeThemeSB.Append(CustomExtensions.ReplaceFirst(activeTheme.json, "{", str.ToString()));
                    ShowTemplate = activeTheme.show ?? 0;
                }
                else
                {
                    activeThemeSB.Append("{}");
                }

                if (activeThemeSB.ToString().Equals(""))
                    ActiveThemeStr = MvcHtmlString.Create("{}");
                else
                    ActiveThemeStr = MvcHtmlString.Create(activeThemeSB.ToString());

                DTCount = 31;
            }
        }

        public int? GetShowTemplate(int formId)
        {
            using (_DB = new LFFormsEntities())
            {
                // At this point check if this form id exists
                cf_forms form = (from f in _DB.cf_forms
                                 where f.form_id == formId
                                 select f).First();
                // Uses the formId argument rather than FormId. The form must exist and be linked
                // to a theme.
                return form.cf_theme.show;
            }
        }
    }
}
