using System;

namespace QuaraZo.EntityModels.Factories
{
    /// <summary>
    /// Makes the new forms of a process as the designer creates them: a form of the name given, titled with it,
    /// with the designer's default settings (labels on the left, 800 pixels wide, labels at 20 percent, text and image
    /// saved), created and updated now by the user. The caller adds it to the process and commits.
    /// </summary>
    public class FormsFactory
    {
        public static FormsFactory Current { get; } = new FormsFactory();

        /// <summary>A new classic form.</summary>
        public cf_forms CreateForm(cf_users user, string formName, cf_bp_processes topLevelProcess)
        {
            return Create(user, formName, FormType.Classic);
        }

        /// <summary>A new modern form (laid out responsively).</summary>
        public cf_forms CreateModernForm(cf_users user, string formName, cf_bp_processes topLevelProcess)
        {
            cf_forms form = Create(user, formName, FormType.Modern);
            form.IsResponsive = true;
            return form;
        }

        private cf_forms Create(cf_users user, string formName, FormType formType)
        {
            DateTime now = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified);
            string name = formName.Trim();
            return new cf_forms
            {
                name = name,
                title = name,
                form_type = formType,
                label_pos = "left",
                form_width = 800,
                label_width = 20,
                saveMode = SaveMode.TextAndImage,
                IsHeaderShown = true,
                unique_id = Guid.NewGuid(),
                created_by = user?.username,
                date_created = now,
                update_by = user?.username,
                date_updated = now,
                updater_snapshot = user?.GetLatestSnapshot()
            };
        }
    }
}
