/*
 * Executes FileController.GetThumbnail for a signed-in user and checks the result. A process's
 * managers get the start form's thumbnail bytes, and other users get an AccessDenied exception.
 * The helper begins a request for the user, builds the controller context from the current HTTP
 * context and waits on the asynchronous action.
 */
using System;
using System.Collections.Generic;
using System.Web.Mvc;
using System.Web.Routing;
using E_Forms.Controllers;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    /// <summary>The thumbnail of a process's start form (File/GetThumbnail): served to the process's managers while the process is not public.</summary>
    public class FileControllerTests : QueryServicesTestBase
    {
        private object GetThumbnail(cf_users user, int bpId)
        {
            // Beginning the request sets the current HTTP context that the next line wraps for the
            // controller.
            WebRequest.Begin(new ObnevioIdentity(user.username, "code", user.sid, tenant.tenant_id, user.user_id));
            var controller = new FileController();
            controller.ControllerContext = new ControllerContext(new System.Web.HttpContextWrapper(System.Web.HttpContext.Current), new RouteData(), controller);
            var action = new ReflectedControllerDescriptor(typeof(FileController)).FindAction(controller.ControllerContext, "GetThumbnail");
            try
            {
                // The action is asynchronous; Result blocks until it finishes and wraps any
                // failure in an AggregateException.
                var task = (System.Threading.Tasks.Task<ActionResult>)action.Execute(controller.ControllerContext, new Dictionary<string, object> { { "bpid", bpId }, { "cacheKey", null } });
                return task.Result;
            }
            catch (AggregateException ex)
            {
                // Unwraps the failure so the test sees the exception itself, as it does for one
                // thrown before the task exists.
                return ex.InnerException;
            }
            catch (Exception ex)
            {
                return ex;
            }
            finally
            {
                // Clears the ambient context so the next call runs as a new user.
                System.Web.HttpContext.Current = null;
            }
        }

        [Fact]
        public void TheStartFormsThumbnailIsServedToAManagerAndRefusedToAnotherUser()
        {
            var db = app.GetPersistenceContext();
            // The process is activated and the form is a manual trigger form, so it is taken as
            // the process's start form.
            var bp = new cf_business_processes { name = "thumbnail " + tag, tenant_id = tenant.tenant_id, is_activated = 1, pm_date_updated = DateTime.UtcNow };
            var form = new cf_forms { name = "start " + tag, is_triggerform = 1, form_type = FormType.Manual, date_created = DateTime.UtcNow };
            form.cf_bp_processes.Add(new cf_bp_processes { process_name = "p" + tag, is_global = 1, cf_business_processes = bp });
            form.cf_thumbnails = new cf_thumbnails { thumbnail = new byte[] { 0xFF, 0xD8, 0xFF } };
            db.cf_forms.Add(form);
            db.SaveChanges();

            // A system administrator counts as a manager and gets the stored bytes unchanged, with
            // the content type checked next.
            var file = Assert.IsType<FileContentResult>(GetThumbnail(User("manager", "system administrator", "s"), bp.bp_id));
            Assert.Equal("image/jpeg", file.ContentType);
            Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF }, file.FileContents);

            // A plain user is refused with AccessDenied, not served.
            var refused = Assert.IsType<LFFormsException>(GetThumbnail(User("user", "user", "u"), bp.bp_id));
            Assert.Equal(FormsErrorCode.AccessDenied, refused.GetErrorCode());
        }
    }
}
