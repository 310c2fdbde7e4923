using System;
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
            var service = new FormServices("all", "id,name", "none", "", "none", "none", "", "none", "", "none", "", "none");

            var listed = service.Get(process.cf_forms);

            Assert.Equal(new[] { "Request", "Approval" }, listed.Select(f => f.Name));
            Assert.All(listed, f => Assert.True(f.Id > 0));
            Assert.All(listed, f => Assert.Null(f.DateUpdated));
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

            service.Update(ctx, process, id, new FormDC { Name = "Holiday" });
            ctx.AppContext.Commit();
            var taken = Assert.Throws<LFFormsException>(() => service.Update(ctx, process, id, new FormDC { Name = " request " }));

            Assert.Equal(FormsErrorCode.NAME_ALREADY_EXISTS, taken.GetErrorCode());
            var db = app.GetPersistenceContext();
            var renamed = db.cf_forms.Single(f => f.form_id == id);
            Assert.Equal("Holiday", renamed.name);
            Assert.Contains(renamed.cf_forms_updated_info, i => i.page_type == (short)FormPageType.NA && i.updated_date != null);
            service.Delete(ctx, process, id);
            Assert.Null(db.cf_forms.FirstOrDefault(f => f.form_id == id));
            Assert.Equal(new[] { "Request" }, process.cf_forms.Select(f => f.name));
        }
    }
}
