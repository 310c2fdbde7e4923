using System;
using System.Linq;
using QuaraZo.EntityModels;
using System.Web;
using QuaraZo.EntityModels.Repositories;
using E_Forms.Infrastructure;

namespace E_Forms
{
    /// <summary>
    /// Base for per-request security contexts. It captures the caller's tenant when the identity is
    /// an ObnevioIdentity.
    /// </summary>
    public abstract class SecurityContext
    {
        private IEntityContext _AppContext = null;

        protected SecurityContext()
        {
            // Needs a current HTTP context with a user. Other identity types leave CurrentTenant
            // at 0.
            if (HttpContext.Current.User.Identity is QuaraZo.CommonUtils.ObnevioIdentity)
            {
                CurrentTenant = ((QuaraZo.CommonUtils.ObnevioIdentity)HttpContext.Current.User.Identity).TenantId;
            }
        }

        /// <summary>
        /// <para>How to read:</para>
        /// - {Current}       For security context sessions, a default session context is always provided (Anonymous User)
        ///                   This is the VERY first statement that is called when inheriting from this abstract class.
        ///                   There may be more Concrete classes with relevant session information pulled from the
        ///                   active session info, such as GroupIDs, Username, AuthCode, etc.
        /// - {Context}       This specific session class is based on a Context (EF for instance) and may contain
        ///                   additional session specific fields.
        /// - {App}           This context is resrticted to only the WEB APP, where we know the session context
        /// 
        /// <para>How to initialize context object</para>
        /// - _Context = new x [{Context}Context]_SecurityContext(){...}
        /// </summary>
        public IEntityContext AppContext
        {
            get
            {
                // Falls back to the app-wide context when nothing was assigned. Assigning null
                // makes the next read fall back again.
                if (_AppContext == null)
                {
                    _AppContext = FormsAppContext.Current;
                }
                return _AppContext;
            }
            set { _AppContext = value; }
        }

        public int CurrentTenant
        {
            get;
            private set;
        }
    }
}
