/*
 * Builds a task that the user already answered by e-mail and turns on direct e-mail approval by
 * link. It routes the approval URL through the app's registered routes and runs HomeController's
 * DirectApproval action through MVC's action descriptor. The action must return the DirectApproval
 * view with an in-queue response and message. The enabled option is switched off and the HTTP
 * context cleared in finally.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using E_Forms;
using E_Forms.Controllers;
using E_Forms.Infrastructure;
using E_Forms.Models.ViewModels;
using Forms.Persistence.EntityFramework.Repositories;
using Newtonsoft.Json;
using QuaraZo.Api.DataContract;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>The home controller's direct approval (an approval e-mail's link), run as MVC routing runs the action.</summary>
    public class HomeControllerTests
    {
        // The request as routing sees it under the web host (outside one, System.Web cannot make the app-relative path).
        private class Request : HttpRequestWrapper
        {
            /// <summary>
            /// This is the app-relative path that the route table matches, such as
            /// "~/Home/DirectApproval/task" plus the tag.
            /// </summary>
            private readonly string path;
            public Request(HttpRequest request, string path) : base(request) { this.path = path; }
            public override string AppRelativeCurrentExecutionFilePath => path;
            /// <summary>
            /// Routing matches the app-relative path followed by PathInfo, so an empty PathInfo
            /// leaves the path alone to match.
            /// </summary>
            public override string PathInfo => "";
        }

        private class Context : HttpContextWrapper
        {
            private readonly HttpRequestBase request;
            /// <summary>
            /// Only Request is replaced; every other member comes from the wrapped context.
            /// </summary>
            public Context(HttpContext http, string path) : base(http) { request = new Request(http.Request, path); }
            public override HttpRequestBase Request => request;
        }

        [Fact]
        public void DirectApprovalLinkOfATaskTheUserAnsweredAlreadySaysItIsQueued()
        {
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            var user = new cf_users { username = "approver" + tag, sid = "approver" + tag, is_activated = 1 };
            // The identity carries zero for tenant and user id. The user row is created only when
            // the snapshot is saved with the task.
            var http = WebRequest.Begin(new ObnevioIdentity(user.username, "code", user.sid, 0, 0), "http://localhost/Home/DirectApproval/task" + tag);
            var app = FormsAppContext.Current;
            var db = app.GetPersistenceContext();
            var snapshot = new cf_user_snapshot { cf_users = user, username = user.username, sid = user.sid };
            var process = new cf_bp_processes { process_name = "p" + tag, is_global = 1, cf_business_processes = new cf_business_processes { name = "bp" + tag, IsPublished = true, pm_date_updated = DateTime.UtcNow } };
            var worker = new cf_bp_worker_instances
            {
                cf_bp_main_instances = new cf_bp_main_instances { cf_bp_processes = process, cf_user_snapshot = snapshot, status = 1 },
                cf_bp_steps = new cf_bp_steps { name = "review", cf_bp_processes = process, step_type = "userTask" }
            };
            // The resume id is also the URL's last segment, which routing passes to the action as
            // routingResumeId.
            var task = new cf_bp_worker_instnc_to_resume { resume_id = "task" + tag, cf_bp_worker_instances = worker, step_name = "review", date_created = DateTime.UtcNow, task_owner_snapshot = snapshot };
            db.cf_bp_worker_instnc_to_resume.Add(task);
            db.SaveChanges();
            // This recorded e-mail approval, by this user for this resume id, is what makes the
            // action answer that the task is already in the queue.
            db.email_approval_to_resume.Add(new email_approval_to_resume { resume_id = task.resume_id, action_by = user.user_id, action_name = "Approve", action_date = DateTime.UtcNow });
            var options = new OptionRepository(app);
            options.SetFormsOptions(OptionKeys.EmailApprovalEnabled, "true");
            // Approval is enabled with the Link setting. Only the enabled flag is set back in
            // finally.
            options.SetFormsOptions(OptionKeys.EmailApprovalSetting, EmailApprovalSetting.Link.ToString());
            db.SaveChanges();
            try
            {
                // The m parameter is the encrypted JSON of the link data. Its UserSid is the
                // answering user's SID.
                string m = LFEncryptionProvider.Encrypt(JsonConvert.SerializeObject(new DirectApprovalLinkData { Action = "Approve", DisplayName = "Ann", TaskName = "review", UserSid = user.sid }));
                var routes = new RouteCollection();
                RouteConfig.RegisterRoutes(routes);
                var context = new Context(http, "~/Home/DirectApproval/task" + tag);
                RouteData routeData = routes.GetRouteData(context);
                // Checks that the URL reaches DirectApproval through the registered routes before
                // the action is run.
                Assert.Equal("DirectApproval", routeData.Values["action"]);
                var controller = new HomeController();
                controller.ControllerContext = new ControllerContext(new RequestContext(context, routeData), controller);
                // Executing the found action calls the action method with the given parameter
                // values. No action filters run and the view is not rendered.
                var action = new ReflectedControllerDescriptor(typeof(HomeController)).FindAction(controller.ControllerContext, "DirectApproval");

                var result = Assert.IsType<ViewResult>(action.Execute(controller.ControllerContext,
                    new Dictionary<string, object> { { "routingResumeId", routeData.Values["routingResumeId"] }, { "m", m } }));

                Assert.Equal("DirectApproval", result.ViewName);
                var model = Assert.IsType<DirectApprovalModel>(result.Model);
                Assert.Equal(DirectApprovalTypeResponse.InQueueAlready, model.TypeOfResponse);
                // The expected text is the in-queue resource formatted with the action name.
                Assert.Equal(string.Format(FormsResource.Properties.Resources.STR_DIRECT_APPROVAL_STATUS_INQUEUE, "Approve"), model.GetMessageBody());
            }
            finally
            {
                options.SetFormsOptions(OptionKeys.EmailApprovalEnabled, "false");
                HttpContext.Current = null;
            }
        }
    }
}
