/*
 * Covers the Landing view model, the checkbox default that ReadOnlyDataProcessor stores, and two
 * CallbackController actions. The controller actions run through Execute. It gives the controller
 * a context whose HttpContextBase offers only Items and a POST Request with empty headers, form
 * and query string, and it passes the parameters straight to the action. Seeded rows carry a
 * per-test random tag in their friendly names and process names.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using E_Forms.Classes;
using E_Forms.Controllers;
using E_Forms.Models.ViewModels.Form;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>The form pages' view models and the routing's workflow callback, as the web application joins them.</summary>
    public class FormPagesTests
    {
        /// <summary>
        /// Eight hex characters of a new Guid, one per test, because xUnit makes a new instance for
        /// each test.
        /// </summary>
        private readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 8);

        [Fact]
        public void ALandingPageOfInternalProcessesAsksForSignInAndOneOfPublicProcessesDoesNot()
        {
            using (var db = StandInDatabase.Context())
            {
                // The two landings differ only in the type stored in json_data: PUBLIC here,
                // INTERNAL below.
                db.landing.Add(new landing { friendly_name = "public" + tag, name = "Public", json_data = "{\"type\":" + (int)QuaraZo.EntityModels.Repositories.LandingType.PUBLIC + "}" });
                db.landing.Add(new landing { friendly_name = "internal" + tag, name = "Internal", json_data = "{\"type\":" + (int)QuaraZo.EntityModels.Repositories.LandingType.INTERNAL + "}" });
                db.SaveChanges();
            }

            Assert.False(new Landing("public" + tag, null).ContainsNoPublicProcess());
            Assert.True(new Landing("internal" + tag, null).ContainsNoPublicProcess());
        }

        [Fact]
        public void ACheckboxDefaultIsStoredWithItsUncheckedChoices()
        {
            // Choices are a JSON list of single label-to-value pairs; field_id 7 matches the item
            // key Field7.
            var field = new cf_fields { field_id = 7, type = "checkbox", choices = "[{\"Red\":\"r\"},{\"Green\":\"g\"},{\"Blue\":\"b\"}]" };
            var item = new KeyValuePair<string, CurrentFieldData>("Field7", null);

            // With a default of "r,b", the checked values r and b are stored first, then the
            // unchecked marker followed by the remaining value g.
            string stored = ReadOnlyDataProcessor.GetNewValueFromDefaultValue(null, item, field, "checkbox", null, "r,b");

            Assert.Equal("<checked>r,b<unchecked>g", stored);
        }

        [Fact]
        public void TheWorkflowCallbackAnswersNotFoundWithoutItsKeyAndAcceptedForAnInstanceNoLongerActive()
        {
            int mainId;
            using (var db = StandInDatabase.Context())
            {
                var process = new cf_bp_processes { process_name = "p" + tag, is_global = 1, cf_business_processes = new cf_business_processes { name = "bp" + tag, pm_date_updated = DateTime.UtcNow } };
                // The instance is Completed, so it is no longer active when the callback arrives.
                var main = new cf_bp_main_instances { cf_bp_processes = process, bp_name = "bp" + tag, status = (int)MainInstanceStatus.Completed, initiator = "S-" + tag,
                    cf_user_snapshot = new cf_user_snapshot { sid = "S-" + tag, username = "u" + tag } };
                db.cf_bp_main_instances.Add(main);
                db.SaveChanges();
                mainId = main.bp_instance_id;
            }

            // Post calls NotifyWorkflowCompleted for this instance; only the secret key changes
            // between calls.
            ActionResult Post(string secretKey) => (ActionResult)Execute(new CallbackController(), "NotifyWorkflowCompleted", new Dictionary<string, object>
            {
                { "workerId", 1 }, { "mainId", mainId }, { "secretKey", secretKey }, { "lastSubmission", 0 }, { "lastLogonUser", 0 }, { "stepId", 0 }
            });

            Assert.IsType<HttpNotFoundResult>(Post(""));
            // With a key, the callback for the completed instance is answered 202 Accepted.
            Assert.Equal((int)HttpStatusCode.Accepted, Assert.IsType<HttpStatusCodeResult>(Post("key")).StatusCode);

            // a workflow is only started on a registered workflow server
            var refused = Assert.ThrowsAny<Exception>(() => Execute(new CallbackController(), "StartWorkflow", new Dictionary<string, object>
            {
                { "workflowServer", "http://localhost:9/workflow" }, { "workflowName", "w" + tag }, { "secretKey", "key" }
            }));
            // The error code's name appears in the exception's text, including any inner
            // exception.
            Assert.Contains(QuaraZo.CommonUtils.Exceptions.FormsErrorCode.InsufficientPrivilege.ToString(), refused.ToString());
        }

        /// <summary>Runs the action as MVC does once LogActionFilter lets the request through.</summary>
        private static object Execute(Controller controller, string actionName, IDictionary<string, object> parameters)
        {
            // Each call builds a new FakeHttpContext, so Items starts empty and is not shared
            // between calls.
            controller.ControllerContext = new ControllerContext(new RequestContext(new FakeHttpContext(), new RouteData()), controller);
            var action = new ReflectedControllerDescriptor(controller.GetType()).FindAction(controller.ControllerContext, actionName);
            // Execute binds the action's arguments from the dictionary by name.
            return action.Execute(controller.ControllerContext, parameters);
        }

        /// <summary>
        /// HttpContextBase members that are not overridden throw NotImplementedException, so the
        /// actions can use only Items and Request.
        /// </summary>
        private class FakeHttpContext : HttpContextBase
        {
            public override System.Collections.IDictionary Items { get; } = new System.Collections.Hashtable();
            public override HttpRequestBase Request { get; } = new FakeRequest();
        }

        /// <summary>
        /// Always reports POST, with empty, writable headers, form values and query string.
        /// </summary>
        private class FakeRequest : HttpRequestBase
        {
            public override string HttpMethod => "POST";
            public override NameValueCollection Headers { get; } = new NameValueCollection();
            public override NameValueCollection Form { get; } = new NameValueCollection();
            public override NameValueCollection QueryString { get; } = new NameValueCollection();
        }
    }
}
