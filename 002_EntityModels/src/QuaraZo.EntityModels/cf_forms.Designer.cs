using System;
using System.Linq;
using QuaraZo.CommonUtils.Exceptions;

namespace QuaraZo.EntityModels
{
    /// <summary>What the form designer's services read and write of a form beside its columns.</summary>
    public partial class cf_forms
    {
        /// <summary>
        /// Records that the user saved the form now, on the designer's page <paramref name="pageType"/>
        /// (a FormPageType): the form's own update columns and the page's row of cf_forms_updated_info.
        /// </summary>
        public static void UpdateFormMetadata(IEntityContext appContext, cf_forms form, cf_users user, short pageType)
        {
            DateTime now = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified);
            cf_user_snapshot snapshot = user?.GetLatestSnapshot();
            form.date_updated = now;
            if (user != null)
            {
                form.update_by = user.username;
                form.updater_snapshot = snapshot;
            }
            cf_forms_updated_info info = form.cf_forms_updated_info.FirstOrDefault(i => i.page_type == pageType);
            if (info == null)
            {
                info = new cf_forms_updated_info { page_type = pageType, cf_forms = form, form_id = form.form_id };
                form.cf_forms_updated_info.Add(info);
            }
            info.updated_date = now;
            info.updated_by_snapshot_id = snapshot != null && snapshot.id != 0 ? snapshot.id : (int?)null;
        }

        /// <summary>Whether the form keeps a theme tried in the designer's preview that was not applied.</summary>
        public bool HasTemporaryData()
        {
            return this.preview_theme_id != null || !String.IsNullOrEmpty(this.preview_css) || !String.IsNullOrEmpty(this.preview_logo);
        }

        /// <summary>Drops the theme tried in the designer's preview (the form is saved as it is).</summary>
        public void ResetTemporaryData()
        {
            this.preview_theme_id = null;
            this.preview_css = null;
            this.preview_logo = null;
        }

        /// <summary>The form's field with the given id; when it has none, null, or the forms' error when <paramref name="throwWhenMissing"/>.</summary>
        public cf_fields FindField(int fieldId, bool throwWhenMissing)
        {
            cf_fields field = FindField(fieldId);
            if (field == null && throwWhenMissing)
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.E_FORMS_FIELD_NOT_FOUND, fieldId);
            }
            return field;
        }
    }
}
