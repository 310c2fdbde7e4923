using System;
using QuaraZo.EntityModels;

namespace QuaraZo.Service
{
    /// <summary>
    /// The application context of an operation of the routing engine service: the database context it works
    /// over and the repositories, as <see cref="EntityContext"/> gives them.
    /// </summary>
    public class ServiceContext : EntityContext
    {
        [ThreadStatic]
        private static ServiceContext _Current;

        public ServiceContext()
        {
        }

        /// <summary>A context over a database context that the caller opened and disposes.</summary>
        public ServiceContext(IFormsEntities dbContext) : base(dbContext)
        {
        }

        /// <summary>The context of the current thread, made on first use.</summary>
        public static ServiceContext Current
        {
            get { return _Current ?? (_Current = new ServiceContext()); }
        }
    }
}
