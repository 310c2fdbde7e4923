using System;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;

namespace QuaraZo.Routing
{
    /// <summary>
    /// The application context of a job of the routing engine that works outside a WCF request (the scheduled reports):
    /// the database context, the repositories over it, disposed when the job's work ends.
    /// </summary>
    public interface IRoutingHttpContext : IEntityContext, IDisposable
    {
        IOptionRepository OptionRepository { get; }
    }
}
