using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Security;
using System.Web.SessionState;
using E_Forms.Infrastructure;
using QuaraZo.CommonUtils;

namespace Tests
{
    /// <summary>
    /// A request of the web application on the test's thread, signed in as <c>identity</c> (or anonymous), with the
    /// application context the request works in. The context's database is opened before the request starts: once a
    /// request is current, System.Web's configuration no longer reads the tests' App.config.
    /// </summary>
    internal static class WebRequest
    {
        internal static HttpContext Begin(IIdentity identity, string url = "http://localhost/", string query = "")
        {
            // Current is cleared first so that the application context below opens its database
            // from the tests' App.config.
            HttpContext.Current = null;
            var app = new FormsAppContext();
            app.GetPersistenceContext().cf_users.Local.Clear();
            var http = new HttpContext(new HttpRequest("", url, query), new HttpResponse(TextWriter.Null));
            // A null identity signs in as an ObnevioIdentity built from nulls, with no roles.
            http.User = new GenericPrincipal(identity ?? new ObnevioIdentity(null, null, null), new string[0]);
            // The request's application context is stored under FormsAppContext's full type name,
            // so the request works on the database context opened above.
            http.Items["E_Forms.Infrastructure.FormsAppContext"] = app;
            HttpContext.Current = http;
            return http;
        }

        /// <summary>
        /// Runs the action <paramref name="method"/> (of the parameter <paramref name="types"/>, null: its only overload) of the
        /// controller <paramref name="create"/> makes, as MVC runs it, in a request signed in as <paramref name="identity"/> (with a
        /// session state when <paramref name="withSession"/>) of the application at "/": its virtual path is set as a hosted
        /// application has it (the serializer's configuration, the sign-in's cookie and redirects resolve against it).
        /// </summary>
        internal static object RunAction<T>(Func<RequestContext, T> create, string method, Type[] types, IDictionary<string, object> parameters, IIdentity identity, bool withSession) where T : Controller
        {
            // The AppDomain's paths are kept and restored in the finally block, so later tests see
            // them unchanged.
            object vpath = AppDomain.CurrentDomain.GetData(".appVPath"), ppath = AppDomain.CurrentDomain.GetData(".appPath");
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            // Forms authentication is initialized after the virtual path is "/", so its cookie and
            // redirects resolve against that path.
            FormsAuthentication.Initialize();
            HttpContext http = Begin(identity);
            if (withSession)
            {
                // Session "s": 20-minute timeout, new, cookie mode, in-process, not read-only.
                SessionStateUtility.AddHttpSessionStateToContext(http, new HttpSessionStateContainer("s", new SessionStateItemCollection(),
                    new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            }
            var requestContext = new RequestContext(new HttpContextWrapper(http), new RouteData());
            T controller = create(requestContext);
            controller.ControllerContext = new ControllerContext(requestContext, controller);
            // With types null, GetMethod(name) throws AmbiguousMatchException when the action has
            // overloads.
            var action = new ReflectedActionDescriptor(types == null ? typeof(T).GetMethod(method) : typeof(T).GetMethod(method, types), method, new ReflectedControllerDescriptor(typeof(T)));
            try
            {
                // Parameters are bound from the dictionary by name.
                return action.Execute(controller.ControllerContext, parameters);
            }
            finally
            {
                // Runs even when the action throws, so no later test starts with this request
                // still current.
                HttpContext.Current = null;
                AppDomain.CurrentDomain.SetData(".appVPath", vpath);
                AppDomain.CurrentDomain.SetData(".appPath", ppath);
            }
        }
    }
}
