/*
 * Saves a global process with one form and one rule, then runs the Rules action of ApiController
 * through its reflected descriptor, as MVC does. It passes format "xml" and the form's id, and
 * checks for a ViewResult with the default view and an XML string model that holds the rule's
 * action.
 */
using System.Collections.Generic;
using System.Web.Mvc;
using System.Web.Routing;
using E_Forms.Controllers;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>The form rules page (E_Forms.Controllers.ApiController) as MVC runs the action once LogActionFilter lets it through.</summary>
    public class ApiRulesControllerTests
    {
        [Fact]
        public void RulesShowsTheFormsRulesAsXml()
        {
            int formId;
            using (var db = StandInDatabase.Context())
            {
                var process = new cf_bp_processes { process_name = "rules", is_global = 1, cf_business_processes = new cf_business_processes { name = "rules", pm_date_updated = System.DateTime.UtcNow } };
                var form = new cf_forms { name = "rules page", date_created = System.DateTime.UtcNow };
                process.cf_forms.Add(form);
                db.cf_bp_processes.Add(process);
                db.cf_rules.Add(new cf_rules { cf_forms = form, num = 1, position = 0, target = 5, action = "show", bool1 = "all", field_id = 4, op = "is", answer = "yes" });
                db.SaveChanges();
                // The id is read after SaveChanges, once the form has its stored id, and before
                // the context is disposed.
                formId = form.form_id;
            }

            var controller = new ApiController();
            // The controller context needs only a fake HTTP context whose Items dictionary works.
            controller.ControllerContext = new ControllerContext(new RequestContext(new FakeHttpContext(), new RouteData()), controller);
            var action = new ReflectedControllerDescriptor(typeof(ApiController)).FindAction(controller.ControllerContext, "Rules");
            var result = Assert.IsType<ViewResult>(action.Execute(controller.ControllerContext,
                new Dictionary<string, object> { { "format", "xml" }, { "formId", formId.ToString() } }));

            // An empty ViewName means the view named after the action.
            Assert.Equal("", result.ViewName);
            var xml = Assert.IsType<string>(result.Model);
            Assert.StartsWith("<rules", xml);
            Assert.Contains("<action>show</action>", xml);
        }

        /// <summary>
        /// Only Items is overridden; HttpContextBase's other members throw NotImplementedException
        /// if the action reaches them.
        /// </summary>
        private class FakeHttpContext : System.Web.HttpContextBase
        {
            public override System.Collections.IDictionary Items { get; } = new System.Collections.Hashtable();
        }
    }
}
