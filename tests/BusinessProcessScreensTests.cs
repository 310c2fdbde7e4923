/*
 * Drives BusinessProcessController the way an MVC request would, and checks both the screens it
 * returns and the error codes it refuses with. Open and Run build a route lookup and an action
 * call from a signed-in identity. The routed action name picks the controller method, and any
 * exception is returned as the result so each test can assert on it with Assert.IsType. Each test
 * first saves a business process, its processes, steps and role grants through the shared
 * persistence context. It then checks what the owner sees against what a plain user gets, reading
 * changed rows back through a new TestAppContext.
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
using E_Forms.Models.ViewModels.BusinessProcess;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>The process screens (BusinessProcessController), called as MVC routing calls them once the licence filter lets them through.</summary>
    public class BusinessProcessScreensTests : QueryServicesTestBase
    {
        /// <summary>
        /// Minimal request that routing can match: the app-relative path and method come from the
        /// constructor. Every collection is a new empty instance on each read, so values put into
        /// them are not kept, and the string indexer answers null for every key.
        /// </summary>
        internal class Request : HttpRequestBase
        {
            private readonly string path, method;
            public Request(string path, string method) { this.path = path; this.method = method; }
            public override string AppRelativeCurrentExecutionFilePath => "~/" + path;
            public override string PathInfo => "";
            public override string HttpMethod => method;
            public override string ApplicationPath => "/";
            public override Uri Url => new Uri("http://localhost/" + path);
            public override string this[string key] => null;
            public override NameValueCollection QueryString => new NameValueCollection();
            public override NameValueCollection Headers => new NameValueCollection();
            public override NameValueCollection Form => new NameValueCollection();
            public override NameValueCollection ServerVariables => new NameValueCollection();
        }

        /// <summary>
        /// Context that pairs the fake request with the signed-in principal. It returns no
        /// services, and its Items table lives as long as this context object.
        /// </summary>
        internal class Context : HttpContextBase
        {
            private readonly HttpRequestBase request;
            public Context(HttpRequestBase request, System.Security.Principal.IPrincipal user) { this.request = request; User = user; }
            public override HttpRequestBase Request => request;
            public override System.Security.Principal.IPrincipal User { get; set; }
            public override object GetService(Type serviceType) => null;
            public override System.Collections.IDictionary Items { get; } = new System.Collections.Hashtable();
        }

        /// <summary>
        /// Runs the call inside HostedRequest.Run and carries Run's return value out through the
        /// captured local, so callers get a ViewResult, a null, or the exception the action threw.
        /// </summary>
        private object Open(cf_users user, string path, Dictionary<string, object> parameters = null)
        {
            object result = null;
            HostedRequest.Run(() => result = Run(user, path, parameters));
            return result;
        }

        private object Run(cf_users user, string path, Dictionary<string, object> parameters = null)
        {
            // Begins the request with an identity built from the user's name, sid, id and this
            // test's tenant; its principal becomes the User of the fake context below.
            HttpContext http = WebRequest.Begin(new ObnevioIdentity(user.username, "code", user.sid, tenant.tenant_id, user.user_id));
            var routes = new RouteCollection();
            // The application's own route table is registered fresh on each call, so
            // "BP/routing/5" resolves just as it would for a live request.
            RouteConfig.RegisterRoutes(routes);
            // Passing parameters switches the method to POST, so actions limited to POST are only
            // found when the test supplies its own arguments.
            var httpContext = new Context(new Request(path, parameters == null ? "GET" : "POST"), http.User);
            // If no route matches, routeData is null and the lines below throw here, outside the
            // try, instead of returning the exception.
            RouteData routeData = routes.GetRouteData(httpContext);
            Assert.Equal("BusinessProcess", routeData.Values["controller"]);
            var requestContext = new RequestContext(httpContext, routeData);
            var controller = new BusinessProcessController();
            controller.ControllerContext = new ControllerContext(requestContext, controller);
            // FindAction is given the controller context, which holds the HTTP method, so
            // method-selection attributes on the actions take part in choosing the overload.
            var action = new ReflectedControllerDescriptor(typeof(BusinessProcessController)).FindAction(controller.ControllerContext, (string)routeData.Values["action"]);
            try
            {
                // Without explicit parameters the only argument is bpId, parsed from the route:
                // "BP/routing/42" gives bpId 42. A missing or non-numeric value makes int.Parse
                // throw, and that exception is returned like any other.
                return action.Execute(controller.ControllerContext, parameters ?? new Dictionary<string, object> { { "bpId", int.Parse((string)routeData.Values["bpId"]) } });
            }
            catch (Exception ex)
            {
                // Returning the exception instead of rethrowing lets a test assert on its type and
                // its FormsErrorCode.
                return ex;
            }
            finally
            {
                // Clears the ambient context so the next call or test does not run as this user.
                HttpContext.Current = null;
            }
        }

        [Fact]
        public void TheProcessAdministratorOpensTheNewProcessInTheModelerAndAnotherUserIsRefused()
        {
            var db = app.GetPersistenceContext();
            var bp = new cf_business_processes { name = "screens " + tag, tenant_id = tenant.tenant_id, pm_date_updated = DateTime.UtcNow };
            var process = new cf_bp_processes { process_name = "main " + tag, is_global = 1, is_activated = 1, cf_business_processes = bp };
            // One live step and one marked deleted; the modeler data asserted below must list only
            // the live one.
            process.cf_bp_steps.Add(new cf_bp_steps { name = "Start " + tag, step_type = "startEvent", is_firststep = 1 });
            process.cf_bp_steps.Add(new cf_bp_steps { name = "Old " + tag, step_type = "userTask", is_deleted = 1 });
            db.cf_bp_processes.Add(process);
            db.SaveChanges();
            cf_users owner = User("owner", "user", "u"), user = User("user", "user", "u");
            // Only the owner gets the "Admin" role of type "b" on this business process; the
            // second user has no grant on it.
            db.cf_users_in_role.Add(new cf_users_in_role { cf_users = owner, bizprocess_applied = bp.bp_id, cf_roles = new cf_roles { role_name = "Admin", lowered_role_name = "admin", role_type = "b" }, date_updated = DateTime.UtcNow });
            db.SaveChanges();

            var opened = Open(owner, "BP/routing/" + bp.bp_id);
            // The result's ToString is the failure message, so an exception returned in place of a
            // view shows its text in the test output.
            Assert.True(opened is ViewResult, opened.ToString());
            var view = (ViewResult)opened;
            var model = Assert.IsType<RoutingViewModel>(view.Model);
            Assert.Equal(bp.bp_id, model.BusinessProcessId);
            // SerializedProcessData is a JSON array with one entry per process; Single asserts
            // there is exactly one, the process saved above.
            var listed = Newtonsoft.Json.Linq.JArray.Parse(model.SerializedProcessData).Single();
            Assert.Equal(process.process_id, (int)listed["processId"]);
            Assert.Equal(new[] { "Start " + tag }, listed["steps"].Select(s => (string)s["name"]));

            // The user without a role on the process is turned away with UserRoleLost, not with a
            // view.
            var refused = Assert.IsType<LFFormsException>(Open(user, "BP/routing/" + bp.bp_id));
            Assert.Equal(FormsErrorCode.UserRoleLost, refused.GetErrorCode());
        }

        [Fact]
        public void TheModelerSavesANewSubprocessAsAProcessUnderTheOneThatCallsIt()
        {
            var db = app.GetPersistenceContext();
            var bp = new cf_business_processes { name = "modeled " + tag, tenant_id = tenant.tenant_id, pm_date_updated = DateTime.UtcNow };
            var main = new cf_bp_processes { process_name = "main " + tag, is_global = 1, is_activated = 1, cf_business_processes = bp };
            db.cf_bp_processes.Add(main);
            db.SaveChanges();
            // The calling process already exists in the database, so it is given its saved
            // ProcessId; the drawn subprocess has only a new Guid.
            var mainProcess = new QuaraZo.Routing.RoutingProcess(true, bp.bp_id, 0, app) { ProcessId = main.process_id };
            var drawn = new QuaraZo.Routing.RoutingProcess(false, bp.bp_id, 0, app) { ProcessGuid = Guid.NewGuid() };
            drawn.Milestones.Add(new QuaraZo.Routing.RoutingMilestone());
            // The SubProcess element's Guid is how the main process points at the drawn one, and
            // it is what ties the new row to its parent.
            mainProcess.RoutingElements.Add(new QuaraZo.Routing.SubProcess { SubProcessGuid = drawn.ProcessGuid });
            var ids = new Dictionary<object, int>();

            // Both processes are passed in, so the creator can find the one whose SubProcess
            // element carries the drawn Guid. ids is filled with the new id keyed by that Guid.
            new CreatorForObjectWithGuid(app).CreateSubProcess(drawn, new List<QuaraZo.Routing.RoutingProcess> { mainProcess, drawn }, ref ids);

            // A new TestAppContext reads the stored row rather than the entities tracked by app's
            // context.
            var saved = new TestAppContext().GetPersistenceContext().cf_bp_processes.Single(p => p.process_id == drawn.ProcessId);
            Assert.Equal(main.process_id, saved.parent_process_id);
            Assert.Equal(bp.bp_id, saved.bp_id);
            // A subprocess is saved with is_global 0, unlike the main process, which was saved
            // with 1.
            Assert.Equal(0, saved.is_global);
            Assert.Equal(drawn.ProcessId, ids[drawn.ProcessGuid]);
            // The drawn process's milestone is given the new process id as well.
            Assert.Equal(drawn.ProcessId, drawn.Milestones.Single().ProcessId);
        }

        [Fact]
        public void OnlyTheProcessOwnerHidesTheActionHistoryFromTheInitiator()
        {
            var db = app.GetPersistenceContext();
            var bp = new cf_business_processes { name = "history " + tag, tenant_id = tenant.tenant_id, pm_date_updated = DateTime.UtcNow };
            db.cf_business_processes.Add(bp);
            db.SaveChanges();
            cf_users owner = User("owner", "user", "u"), user = User("user", "user", "u");
            db.cf_users_in_role.Add(new cf_users_in_role { cf_users = owner, bizprocess_applied = bp.bp_id, cf_roles = new cf_roles { role_name = "Admin", lowered_role_name = "admin", role_type = "b" }, date_updated = DateTime.UtcNow });
            db.SaveChanges();
            // Each call of hidden reads the flag through a fresh context, so it shows what was
            // committed and not a cached entity.
            Func<bool> hidden = () => new TestAppContext().GetPersistenceContext().cf_business_processes.Single(b => b.bp_id == bp.bp_id).hide_history_from_initiator;
            var parameters = new Dictionary<string, object> { { "bpId", bp.bp_id }, { "hide", true } };

            var refused = Assert.IsType<LFFormsException>(Open(user, "BusinessProcess/SetActionHistoryAccessRightForInitiator", parameters));
            // The refused call returns ERR_AUTH and leaves the flag unchanged, which the next
            // assertion checks.
            Assert.Equal(FormsErrorCode.ERR_AUTH, refused.GetErrorCode());
            Assert.False(hidden());

            // The action returns no value, so a successful execution yields null.
            Assert.Null(Open(owner, "BusinessProcess/SetActionHistoryAccessRightForInitiator", parameters));
            Assert.True(hidden());
        }

        [Fact]
        public void RestartingAStepIsRefusedToAUserWithoutTheTierAndForAStepOfAnotherProcess()
        {
            var db = app.GetPersistenceContext();
            cf_users admin = User("dataadmin", "user", "u"), user = User("user", "user", "u");
            var process = new cf_bp_processes { process_name = "p" + tag, is_global = 1, cf_business_processes = new cf_business_processes { name = "restart " + tag, tenant_id = tenant.tenant_id, pm_date_updated = DateTime.UtcNow } };
            var step = new cf_bp_steps { name = "review", cf_bp_processes = process, step_type = "userTask" };
            var other = new cf_bp_steps { name = "elsewhere", cf_bp_processes = new cf_bp_processes { process_name = "q" + tag, is_global = 1 }, step_type = "userTask" };
            var instance = new cf_bp_main_instances { cf_bp_processes = process, cf_user_snapshot = db.cf_user_snapshot.First(s => s.sid == user.sid), status = (int)MainInstanceStatus.Active, title = "order " + tag, start_date = DateTime.UtcNow };
            // current_process_id starts at 0 because the process has no id until it is saved; it
            // is set to the real id after the first SaveChanges.
            var worker = new cf_bp_worker_instances { cf_bp_main_instances = instance, cf_bp_steps = step, current_process_id = 0, status = RoutingInstanceStatus.Waiting, update_date = DateTime.UtcNow };
            db.cf_bp_worker_instances.Add(worker);
            db.cf_bp_steps.Add(other);
            db.SaveChanges();
            worker.current_process_id = process.process_id;
            // The grant is on the process's business process; process.bp_id is only filled in once
            // the save above has run.
            db.cf_users_in_role.Add(new cf_users_in_role { cf_users = admin, bizprocess_applied = process.bp_id.Value, cf_roles = new cf_roles { role_name = "Data Admin", lowered_role_name = "data admin", role_type = "b" }, date_updated = DateTime.UtcNow });
            db.SaveChanges();
            // Every restart attempt here is expected to fail. The helper POSTs the instance, step
            // and comment and returns the error code of the exception that came back.
            Func<cf_users, int, FormsErrorCode> restart = (by, stepId) => Assert.IsType<LFFormsException>(Open(by, "BusinessProcess/RestartSteps",
                new Dictionary<string, object> { { "instanceId", worker.instance_id }, { "stepId", stepId }, { "actionComment", "again" } })).GetErrorCode();

            // The plain user has no role on the process, so the rights check fails before the step
            // is looked at.
            Assert.Equal(FormsErrorCode.E_FORMS_NO_RIGHTS_FOR_BP, restart(user, step.step_id));
            // The admin passes the rights check, but the step belongs to a different process, so
            // the step lookup fails.
            Assert.Equal(FormsErrorCode.STEPNOTEXIST_MSGID, restart(admin, other.step_id));
        }
    }
}
