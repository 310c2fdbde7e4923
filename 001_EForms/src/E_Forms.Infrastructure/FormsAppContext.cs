using System;
using System.Collections.Generic;
using System.Web;
using QuaraZo.EntityModels;

namespace E_Forms.Infrastructure
{
    /// <summary>
    /// The application context of the web application: one for each request (kept in the request's items),
    /// or for each thread outside a request. The context of a request is freed when the request ends
    /// (<see cref="FreeRequestContext"/>) unless <see cref="RemoveContextFromBeingFreed"/> keeps it, for
    /// entities of it that are kept beyond the request.
    /// </summary>
    public class FormsAppContext : EntityContext
    {
        private const string ItemKey = "E_Forms.Infrastructure.FormsAppContext";

        [ThreadStatic]
        private static FormsAppContext _ThreadContext;

        /// <summary>Whether the context is freed when its request ends.</summary>
        private bool _FreeAtEndOfRequest = true;

        public FormsAppContext()
        {
        }

        /// <summary>The SIDs of the groups of the user who signed in during this request (read from the repository at sign-in).</summary>
        public List<string> GroupSidList { get; set; }

        /// <summary>A context over a database context that the caller opened and disposes.</summary>
        public FormsAppContext(IFormsEntities dbContext) : base(dbContext)
        {
        }

        /// <summary>The formulas of the forms, over this context.</summary>
        public QuaraZo.EntityModels.Repositories.IFormulaRepository FormulaRepository
        {
            get { return new Forms.Persistence.EntityFramework.Repositories.FormulaRepository(this); }
        }

        /// <summary>The context of the current request (or, outside a request, of the current thread).</summary>
        public static FormsAppContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                if (http == null)
                {
                    return QuaraZo.CommonUtils.FormsTaskFactory.threadStaticFormsAppContext as FormsAppContext
                        ?? _ThreadContext ?? (_ThreadContext = new FormsAppContext());
                }
                var context = http.Items[ItemKey] as FormsAppContext;
                if (context == null)
                {
                    context = new FormsAppContext();
                    http.Items[ItemKey] = context;
                }
                return context;
            }
        }

        /// <summary>
        /// Keeps the current request's context (and its database context) open after the request ends, because
        /// entities loaded through it are kept beyond the request.
        /// </summary>
        public static void RemoveContextFromBeingFreed()
        {
            HttpContext http = HttpContext.Current;
            var context = http == null ? null : http.Items[ItemKey] as FormsAppContext;
            if (context != null)
            {
                context._FreeAtEndOfRequest = false;
            }
        }

        /// <summary>
        /// Frees the context of the request that ends (unless it was kept); the application calls this when
        /// a request ends.
        /// </summary>
        public static void FreeRequestContext()
        {
            HttpContext http = HttpContext.Current;
            var context = http == null ? null : http.Items[ItemKey] as FormsAppContext;
            if (context != null)
            {
                http.Items.Remove(ItemKey);
                if (context._FreeAtEndOfRequest)
                {
                    context.Dispose();
                }
            }
        }
    }
}
