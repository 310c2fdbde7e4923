using System;
using System.Collections.Generic;
using System.Linq;
using E_Forms.WebApi.Version1.QueryServices;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.SharedServices.DataContracts;
using Xunit;

namespace Tests
{
    public class FormServicesTests : QueryServicesTestBase
    {
        /// <summary>
        /// The forms are added in the order given, and the save gives them their ids.
        /// </summary>
        private cf_bp_processes Process(params string[] formNames)
        {
            var process = new cf_bp_processes { process_name = "leave " + tag, is_global = 1, cf_business_processes = new cf_business_processes { name = "leave " + tag, pm_date_updated = DateTime.UtcNow } };
            foreach (string name in formNames)
            {
                process.cf_forms.Add(new cf_forms { name = name, date_created = DateTime.UtcNow, date_updated = DateTime.UtcNow });
            }
            var db = app.GetPersistenceContext();
            db.cf_bp_processes.Add(process);
            db.SaveChanges();
            return process;
        }

        [Fact]
        public void TheFormsOfAProcessAreListedWithTheSelectedFieldsAndAnUnknownFormIsRefused()
        {
            var ctx = SignIn(User("designer", "system administrator", "s"));
            var process = Process("Request", "Approval");
            // The second list, "id,name", leaves DateUpdated unfilled, as checked below.
            var service = new FormServices("all", "id,name", "none", "", "none", "none", "", "none", "", "none", "", "none");

            var listed = service.Get(process.cf_forms);

            Assert.Equal(new[] { "Request", "Approval" }, listed.Select(f => f.Name));
            Assert.All(listed, f => Assert.True(f.Id > 0));
            Assert.All(listed, f => Assert.Null(f.DateUpdated));
            // No form has the id -1.
            var refused = Assert.Throws<LFFormsException>(() => service.Get(ctx, -1));
            Assert.Equal(FormsErrorCode.FormNotFound, refused.GetErrorCode());
        }

        [Fact]
        public void AFormIsRenamedAndDeletedAndANameInUseIsRefused()
        {
            var ctx = SignIn(User("designer", "system administrator", "s"));
            var process = Process("Request", "Leave");
            var service = new FormServices("all", "all", "none", "", "none", "none", "", "none", "", "none", "", "none");
            int id = process.cf_forms.Single(f => f.name == "Leave").form_id;

            // The rename is committed before the next update, so the name "Holiday" is stored.
            service.Update(ctx, process, id, new FormDC { Name = "Holiday" });
            ctx.AppContext.Commit();
            // " request " is refused as the existing "Request", so the name check ignores
            // surrounding spaces and case.
            var taken = Assert.Throws<LFFormsException>(() => service.Update(ctx, process, id, new FormDC { Name = " request " }));

            Assert.Equal(FormsErrorCode.NAME_ALREADY_EXISTS, taken.GetErrorCode());
            var db = app.GetPersistenceContext();
            var renamed = db.cf_forms.Single(f => f.form_id == id);
            Assert.Equal("Holiday", renamed.name);
            // The update records an updated-info row with page type NA and a date.
            Assert.Contains(renamed.cf_forms_updated_info, i => i.page_type == (short)FormPageType.NA && i.updated_date != null);
            service.Delete(ctx, process, id);
            Assert.Null(db.cf_forms.FirstOrDefault(f => f.form_id == id));
            // Deleting also removes the form from the process's forms.
            Assert.Equal(new[] { "Request" }, process.cf_forms.Select(f => f.name));
        }

        [Fact]
        public void AFormsRulesAreSavedWithTheirTargetsAndARuleOnAMissingFieldIsRefused()
        {
            var ctx = SignIn(User("designer", "system administrator", "s"));
            var process = Process("Request");
            var form = process.cf_forms.Single();
            var db = app.GetPersistenceContext();
            cf_fields kind = new cf_fields { label = "Kind", type = "radio", position = 0 }, days = new cf_fields { label = "Days", type = "number", position = 1 };
            form.cf_fields.Add(kind); form.cf_fields.Add(days);
            // The fields are saved so their ids exist for the rules.
            db.SaveChanges();
            var service = new FormServices("all", "all", "none", "", "all", "none", "", "none", "", "none", "", "none");
            // Each call builds one rule: show Days when the condition field is "leave".
            QuaraZo.Api.DataContract.RuleList Rules(int conditionField) => new QuaraZo.Api.DataContract.RuleList
            {
                new QuaraZo.Api.DataContract.Rule
                {
                    CriteriaBool = "all",
                    RuleCriteria = new List<QuaraZo.Api.DataContract.RuleCriterion> { new QuaraZo.Api.DataContract.RuleCriterion { ConditionalFieldId = conditionField, Operator = "is", Condition = "leave" } },
                    Targets = new List<QuaraZo.Api.DataContract.RuleTarget> { new QuaraZo.Api.DataContract.RuleTarget { TargetFieldId = days.field_id, Action = "show" } }
                }
            };

            service.SaveRuleList(ctx, process.cf_business_processes, form, Rules(kind.field_id));
            ctx.AppContext.Commit();
            // No field has the id -7.
            var missing = Assert.Throws<LFFormsException>(() => service.SaveRuleList(ctx, process.cf_business_processes, form, Rules(-7)));

            Assert.Equal(FormsErrorCode.FieldRuleMissingConditionalField, missing.GetErrorCode());
            var saved = service.Get(ctx, form.form_id).FieldRuleDCList.Single();
            Assert.Equal("all", saved.CriteriaLogic);
            Assert.Equal(kind.field_id, saved.RuleCriteria.Single().ConditionalFieldId);
            // TargetFieldId is nullable, hence the int? array.
            Assert.Equal(new int?[] { days.field_id }, saved.RuleTargets.Select(t => t.TargetFieldId));
            Assert.Equal("show", saved.RuleTargets.Single().Action);
        }

        [Fact]
        public void AModernFormIsSavedFromTheDesignersLists()
        {
            var ctx = SignIn(User("designer", "system administrator", "s"));
            var process = Process("Request");
            var form = process.cf_forms.Single();
            form.form_type = FormType.Modern;
            cf_fields name = new cf_fields { label = "Name", type = "text", position = 0 }, note = new cf_fields { label = "Note", type = "textarea", position = 1 };
            form.cf_fields.Add(name); form.cf_fields.Add(note);
            app.GetPersistenceContext().SaveChanges();
            var service = new FormServices("all", "all", "all", "all", "all", "none", "", "none", "", "all", "all", "none");
            FormDC designed = service.Get(ctx, form.form_id);
            // The designer's lists are edited in place: one field renamed, one removed, one added
            // without an id.
            designed.FieldDCList.Single(f => f.Id == name.field_id).Label = "Full name";
            designed.FieldDCList.RemoveAll(f => f.Id == note.field_id);
            designed.FieldDCList.Add(new E_Forms.WebApi.Version1.DataContracts.FieldDC { Type = "number", Label = "Days", Position = 2, IsReadonly = false });
            designed.FieldRuleDCList.Add(new E_Forms.WebApi.Version1.DataContracts.FieldRuleDC
            {
                CriteriaLogic = "any",
                RuleCriteria = new E_Forms.WebApi.Version1.DataContracts.RuleCriterionDCList { new E_Forms.WebApi.Version1.DataContracts.RuleCriterionDC { ConditionalFieldId = name.field_id, Operator = "is", Condition = "x" } },
                RuleTargets = new E_Forms.WebApi.Version1.DataContracts.RuleTargetDCList { new E_Forms.WebApi.Version1.DataContracts.RuleTargetDC { TargetFieldId = name.field_id, Action = "hide" } }
            });

            service.SaveModernForm(ctx, process, form, designed);

            FormDC saved = service.Get(ctx, form.form_id);
            // The removed Note is gone and the new Days follows Full name.
            Assert.Equal(new[] { "Full name", "Days" }, saved.FieldDCList.OrderBy(f => f.Position).Select(f => f.Label));
            // The kept field keeps its id.
            Assert.Equal(name.field_id, saved.FieldDCList.Single(f => f.Label == "Full name").Id);
            Assert.Equal("hide", saved.FieldRuleDCList.Single().RuleTargets.Single().Action);
        }

        [Fact]
        public void AClassicFormIsConvertedIntoANewModernCopy()
        {
            var ctx = SignIn(User("designer", "system administrator", "s"));
            var process = Process("Request");
            var classic = process.cf_forms.Single();
            classic.label_pos = "top"; classic.label_width = 20;
            classic.cf_fields.Add(new cf_fields { label = "Who", type = "section", position = 0 });
            classic.cf_fields.Add(new cf_fields { label = "Name", type = "text", position = 1 });
            app.GetPersistenceContext().SaveChanges();
            var service = new FormServices("all", "all", "all", "all", "all", "none", "", "none", "", "all", "all", "none");

            // The conversion stores a new form and returns its id.
            int id = (int)service.ConvertToModernForm(ctx, process, classic.form_id, new FormDC { Name = "Request (modern)" }).Id;

            var modern = app.GetPersistenceContext().cf_forms.Single(f => f.form_id == id);
            Assert.Equal(FormType.Modern, modern.form_type);
            // Section-end rows added by the conversion are left out.
            Assert.Equal(new[] { "Who", "Name" }, modern.cf_fields.Where(f => f.type != "section-end").OrderBy(f => f.position).Select(f => f.label));
            Assert.False(string.IsNullOrEmpty(modern.component));
            // The classic form itself is left classic.
            Assert.Equal(FormType.Classic, classic.form_type);
        }

        [Fact]
        public void AFormsLookupRulesAreSavedOnTheProcesssDataSourcesOnly()
        {
            // The designer has the role "user". The save below still succeeds, so the refusal
            // comes from the data source and not from the role.
            var ctx = SignIn(User("designer", "user", "u"));
            var process = Process("Request");
            var form = process.cf_forms.Single();
            cf_fields customer = new cf_fields { label = "Customer", type = "text", position = 0 }, city = new cf_fields { label = "City", type = "text", position = 1 };
            form.cf_fields.Add(customer); form.cf_fields.Add(city);
            var crm = new cf_external_databases { sql_server = "db.example", sql_database = "crm", user_account = "reader" };
            cf_external_dbtables linked = new cf_external_dbtables { table_name = "Customers", cf_external_databases = crm }, other = new cf_external_dbtables { table_name = "Salaries", cf_external_databases = crm };
            // Only "Customers" is linked to the process; "Salaries" is in the same database but
            // not linked.
            linked.cf_business_processes.Add(process.cf_business_processes);
            var db = app.GetPersistenceContext();
            db.cf_external_datasources.Add(linked); db.cf_external_datasources.Add(other);
            db.SaveChanges();
            var service = new FormServices("all", "all", "none", "", "none", "none", "", "none", "", "all", "all", "none");
            // Each call builds one rule: Customer triggers the lookup on the "Name" column and
            // City is filled from the "City" column.
            QuaraZo.Api.DataContract.LookupRuleList Rules(int sourceId) => new QuaraZo.Api.DataContract.LookupRuleList
            {
                new QuaraZo.Api.DataContract.LookupRule
                {
                    ExternalDatabase = new QuaraZo.Api.DataContract.ExternalDatabase { Id = sourceId },
                    PopulatedParentFieldList = new SharedServices.DataContracts.LookupPopulatedParentFieldDCList
                    {
                        new SharedServices.DataContracts.LookupPopulatedParentFieldDC { ParentField = customer.field_id, ExternalColumn = "Name", IsTrigger = true },
                        new SharedServices.DataContracts.LookupPopulatedParentFieldDC { FieldPopulated = city.field_id, ExternalColumn = "City" }
                    }
                }
            };

            // Item1 holds the saved rules.
            var saved = service.SaveLookupRuleList(ctx, process.cf_business_processes, form, Rules(linked.datasource_id)).Item1.Single();
            var refused = Assert.Throws<LFFormsException>(() => service.SaveLookupRuleList(ctx, process.cf_business_processes, form, Rules(other.datasource_id)));

            Assert.Equal(FormsErrorCode.LookupNoAccess, refused.GetErrorCode());
            Assert.Equal("Customers", saved.ExternalDatabase.TableName);
            Assert.Equal(customer.field_id, saved.PopulatedParentFieldList.Single(f => f.ParentField != null).ParentField);
            Assert.Equal(city.field_id, saved.PopulatedParentFieldList.Single(f => f.FieldPopulated != null).FieldPopulated);
            // The stored rule points at the linked data source.
            Assert.Equal(linked.datasource_id, cf_lookup_rules.GetLookUpRulesByFormId(ctx.AppContext, form.form_id).Single().external_datasource_id);
        }
    }
}
