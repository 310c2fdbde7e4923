using Forms.Persistence.EntityFramework.Repositories;
using QuaraZo.EntityModels.Repositories;

namespace QuaraZo.SharedServices.QueryServices
{
    public partial class WebApiContext
    {
        // The repositories of a process definition's signals and custom error events, made on first use over the
        // application context (its unit of work).
        private ISignalRepository _SignalRepository;
        public ISignalRepository SignalRepository { get { return _SignalRepository ?? (_SignalRepository = new SignalRepository(AppContext)); } }

        private ICustomErrorEventRepository _CustomErrorEventRepository;
        public ICustomErrorEventRepository CustomErrorEventRepository { get { return _CustomErrorEventRepository ?? (_CustomErrorEventRepository = new CustomErrorEventRepository(AppContext)); } }
    }
}
