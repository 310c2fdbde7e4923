/*
 * Creates a new form in a process as a copy of another form of that process. The settings are
 * always copied; with copyContent the fields, rules with their criteria and targets, lookup column
 * mappings, lookup tokens and formulas are copied too. The work runs in two commits. The first
 * saves the form and its field copies so the database assigns their ids. The second saves every
 * record that points at a field, after translating each source field id to its copy's new id
 * through the fieldCopies map filled in the first stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using E_Forms.Classes;
using E_Forms.Models.ViewModels.Design;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Factories;
using QuaraZo.SharedServices.DataContracts;
using E_Forms.Infrastructure;
using FormDC = QuaraZo.SharedServices.DataContracts.FormDC;

namespace E_Forms.WebApi.Version1.QueryServices
{
    /// <summary>A new form of the process made as a copy of another of its forms (the classic form a modern one is converted from).</summary>
    public partial class FormServices
    {
        /// <summary>
        /// Creates the form <paramref name="formDC"/> names (a name no other form of the process has) as a copy of the
        /// process's form <paramref name="sourceFormId"/>: its settings, and with <paramref name="copyContent"/> its
        /// fields, field rules, lookup mappings and formulas. A thumbnail is taken when <paramref name="generateThumbnail"/>.
        /// </summary>
        public ResourceCreatedResponseDC Create(IWebApiContext webApiContext, cf_bp_processes topLevelProcess, int sourceFormId, FormDC formDC, bool copyContent, bool generateThumbnail)
        {
            // A null request, a blank name or the literal "__NA" is rejected before any lookup or
            // write.
            if (formDC == null || formDC.Name == "__NA" || String.IsNullOrWhiteSpace(formDC.Name))
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.NameIsMissing);
            }
            // The source is looked up among this process's forms only, so an id belonging to
            // another process is reported as not found.
            cf_forms source = topLevelProcess.GetFormByFormId(sourceFormId);
            if (source == null)
            {
                throw LFFormsExceptionFactory.Current.NewExceptionToLog(FormsErrorCode.FormNotFound, String.Format(FormsResource.Properties.Resources.ERR_FORM_NOT_EXIST, sourceFormId));
            }
            // The name clash is checked before the new form is created or added, so nothing is
            // staged for a duplicate name.
            topLevelProcess.CheckDuplicateFormName(formDC.Name);
            cf_users user = GetUserFromContext(webApiContext);
            cf_forms form = FormsFactory.Current.CreateForm(user, formDC.Name, topLevelProcess);
            CopySettings(source, form);
            var db = webApiContext.AppContext.GetPersistenceContext();
            var fieldCopies = new Dictionary<int, cf_fields>();
            if (copyContent)
            {
                // Copies are added in the source's position order; ToList snapshots the collection
                // before the loop.
                foreach (cf_fields field in source.cf_fields.OrderBy(f => f.position).ToList())
                {
                    // CurrentValues.ToObject builds a new detached entity holding only the scalar
                    // values, so navigation properties such as the dataset must be set again by
                    // hand.
                    cf_fields copy = (cf_fields)db.Entry(field).CurrentValues.ToObject();
                    // An id of 0 lets the database assign a fresh id when the copy is inserted.
                    copy.field_id = 0;
                    // The copy must not share the source's formula record; formulas are written
                    // anew after the first commit.
                    copy.field_typed_formula_id = null;
                    copy.cf_bp_dataset = field.cf_bp_dataset;
                    form.cf_fields.Add(copy);
                    // Keyed by source field id; the copy's own field_id is still 0 here and
                    // becomes real only after the commit below.
                    fieldCopies[field.field_id] = copy;
                }
            }
            topLevelProcess.cf_forms.Add(form);
            topLevelProcess.cf_business_processes.UpdateBpMetaData(user, cf_business_processes.UpdateOption.AddForm);
            // This commit assigns form.form_id and the copies' field_id values, which every later
            // step needs.
            webApiContext.AppContext.Commit();

            if (copyContent)
            {
                // Maps a source field id to its copy's new id and passes null or unmapped ids
                // through unchanged. For example, if field 17 was copied as 42, newId(17) is 42,
                // while newId(5) stays 5. A non-null argument always gives a non-null result, so
                // the .Value calls below cannot fail.
                Func<int?, int?> newId = id => id.HasValue && fieldCopies.ContainsKey(id.Value) ? fieldCopies[id.Value].field_id : id;
                foreach (cf_rules rule in source.cf_rules.ToList())
                {
                    cf_rules copy = (cf_rules)db.Entry(rule).CurrentValues.ToObject();
                    copy.rule_id = 0;
                    copy.form_id = form.form_id;
                    copy.field_id = newId(rule.field_id);
                    copy.target = newId(rule.target);
                    foreach (cf_rule_criterion criterion in rule.cf_rule_criterion)
                    {
                        cf_rule_criterion c = (cf_rule_criterion)db.Entry(criterion).CurrentValues.ToObject();
                        c.id = 0;
                        c.field_id = newId(criterion.field_id).Value;
                        copy.cf_rule_criterion.Add(c);
                    }
                    foreach (cf_rule_target target in rule.cf_rule_target)
                    {
                        cf_rule_target t = (cf_rule_target)db.Entry(target).CurrentValues.ToObject();
                        t.id = 0;
                        t.field_id = newId(target.field_id).Value;
                        copy.cf_rule_target.Add(t);
                    }
                    form.cf_rules.Add(copy);
                }
                // Mappings are queried by the source form id rather than through a navigation, and
                // ToList materialises them before copies are added to the same set.
                foreach (cf_field_column_mapping mapping in db.cf_field_column_mapping.Where(m => m.form_id == sourceFormId).ToList())
                {
                    cf_field_column_mapping copy = (cf_field_column_mapping)db.Entry(mapping).CurrentValues.ToObject();
                    copy.mapping_id = 0;
                    copy.form_id = form.form_id;
                    copy.field_id = newId(mapping.field_id).Value;
                    // Lookup parent and populated mappings hold a second field reference that must
                    // be remapped as well.
                    if (copy is cf_lookup_parent_fields parent)
                    {
                        parent.parent_field = newId(parent.parent_field).Value;
                    }
                    if (copy is cf_lookup_populated_fields populated)
                    {
                        populated.field_populated = newId(populated.field_populated).Value;
                    }
                    // The copy points at the same lookup rule object as the source, not a
                    // duplicate of it.
                    copy.cf_lookup_rules = mapping.cf_lookup_rules;
                    db.cf_field_column_mapping.Add(copy);
                }
                foreach (cf_lookup_tokens token in db.cf_lookup_tokens.Where(t => t.form_id == sourceFormId).ToList())
                {
                    cf_lookup_tokens copy = (cf_lookup_tokens)db.Entry(token).CurrentValues.ToObject();
                    copy.id = 0;
                    copy.form_id = form.form_id;
                    copy.cf_lookup_rules = token.cf_lookup_rules;
                    db.cf_lookup_tokens.Add(copy);
                }
                List<member> members = topLevelProcess.GetActiveMembers(webApiContext.AppContext);
                // Every source field was copied above, so fieldCopies has an entry for each field
                // that has a formula.
                foreach (cf_fields field in source.cf_fields.Where(f => f.field_typed_formula != null).ToList())
                {
                    new FieldFormulaMapping(fieldCopies[field.field_id], field.field_typed_formula.expression)
                        .WriteFormulaToDatabase(webApiContext.FormulaRepository, form, members);
                }
                webApiContext.AppContext.Commit();
            }

            // The thumbnail is requested after the commits because it is built from the saved
            // form's id.
            if (generateThumbnail)
            {
                ScreenshotGenerator ssGen = new ScreenshotGenerator(form.form_id);
                ssGen.GenerateFormSnapShotAsync();
            }
            return GenerateResourceCreatedResponseDC(form, webApiContext);
        }

        /// <summary>
        /// Copies only the listed presentation, validation, styling and script settings. The name,
        /// owner and process come from CreateForm.
        /// </summary>
        private static void CopySettings(cf_forms source, cf_forms form)
        {
            form.title = source.title;
            form.description = source.description;
            form.form_width = source.form_width;
            form.label_width = source.label_width;
            form.label_pos = source.label_pos;
            form.saveMode = source.saveMode;
            form.is_headershown = source.is_headershown;
            form.is_responsive = source.is_responsive;
            form.validation_level = source.validation_level;
            form.json_data = source.json_data;
            form.custom_css = source.custom_css;
            form.form_js = source.form_js;
            form.custom_error_msg = source.custom_error_msg;
            form.pagination_options = source.pagination_options;
            form.theme_id = source.theme_id;
            form.component = source.component;
            form.wrapper = source.wrapper;
        }
    }
}
