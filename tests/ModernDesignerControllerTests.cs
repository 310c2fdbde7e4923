/*
 * Opens the modern form designer the way an MVC request would. The application's routes map the
 * design URL to ModernDesignerController, and the action is found by reflection and run with the
 * form id and the route's tab value. The administrator, who also has a user profile, gets the
 * ModernFormDesigner view with the business process id, the process id and a ProcessUtfOffset of
 * +00:00:00. An ordinary user's call ends in an LFFormsException with DesignerAdminRequired.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using E_Forms;
using E_Forms.Controllers;
using E_Forms.Models.ViewModels.ModernDesigner;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>The modern form designer's page, called as MVC routing calls it: for the process's administrator only.</summary>
    public class ModernDesignerControllerTests : QueryServicesTestBase
    {
        /// <summary>
        /// Returns the action's result, or the exception when the action throws, so callers can
        /// check either one with Assert.IsType.
        /// </summary>
        private object Open(cf_users user, int formId)
        {
            var identity = new ObnevioIdentity(user.username, "code", user.sid, tenant.tenant_id, user.user_id);
            // The finally block clears HttpContext.Current, so the next call to Open does not
            // start with the previous user's request.
            WebRequest.Begin(identity);
            var routes = new RouteCollection();
            RouteConfig.RegisterRoutes(routes);
            var httpContext = new RoutedContext(new RoutedRequest("modernForm/design/" + formId + "/form"));
            RouteData routeData = routes.GetRouteData(httpContext);
            // Confirms the path resolves to the designer controller before the action name and tab
            // are read from the same route data.
            Assert.Equal("ModernDesigner", routeData.Values["controller"]);
            var requestContext = new RequestContext(httpContext, routeData);
            var controller = new ModernDesignerController { Url = new UrlHelper(requestContext, routes) };
            controller.ControllerContext = new ControllerContext(requestContext, controller);
            var action = new ReflectedControllerDescriptor(typeof(ModernDesignerController)).FindAction(controller.ControllerContext, (string)routeData.Values["action"]);
            try
            {
                return action.Execute(controller.ControllerContext, new Dictionary<string, object> { { "formId", formId }, { "tab", routeData.Values["tab"] } });
            }
            catch (Exception ex)
            {
                return ex;
            }
            finally
            {
                HttpContext.Current = null;
            }
        }

        [Fact]
        public void TheAdministratorGetsTheDesignerOfTheFormAndAnotherUserIsRefused()
        {
            var db = app.GetPersistenceContext();
            var bp = new cf_business_processes { name = "designed " + tag, tenant_id = tenant.tenant_id, pm_date_updated = DateTime.UtcNow };
            var form = new cf_forms { name = "modern " + tag, form_type = FormType.RESPONSIVE_LAYOUT, date_created = DateTime.UtcNow };
            form.cf_bp_processes.Add(new cf_bp_processes { process_name = "p" + tag, is_global = 1, cf_business_processes = bp });
            db.cf_forms.Add(form);
            db.SaveChanges();
            cf_users admin = User("admin", "system administrator", "s"), user = User("user", "user", "u");
            // Only the administrator gets a profile, with time zone UTC, and the model check below
            // expects an offset of +00:00:00.
            db.cf_user_profile.Add(new cf_user_profile { sid = admin.sid, time_zone = "UTC" });
            db.SaveChanges();

            var view = Assert.IsType<ViewResult>(Open(admin, form.form_id));
            Assert.Equal("ModernFormDesigner", view.ViewName);
            var model = Assert.IsType<ModernFormDesignerModel>(view.Model);
            Assert.Equal(bp.bp_id, model.BusinessProcessId);
            Assert.Equal(form.cf_bp_processes.Single().process_id, model.ProcessId);
            Assert.Equal("+00:00:00", model.ProcessUtfOffset);

            var refused = Assert.IsType<LFFormsException>(Open(user, form.form_id));
            Assert.Equal(FormsErrorCode.DesignerAdminRequired, refused.GetErrorCode());
        }
    }
}
