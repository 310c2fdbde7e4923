using QuaraZo.EntityModels.Repositories;

namespace QuaraZo.SharedServices.QueryServices
{
    public partial interface IWebApiContext
    {
        /// <summary>The landing pages (the landing filter management reads friendly names through it).</summary>
        ILandingRepository LandingRepository { get; }
    }

    public partial class WebApiContext
    {
        private ILandingRepository _LandingRepository;
        public ILandingRepository LandingRepository { get { return _LandingRepository ?? (_LandingRepository = new Forms.Persistence.EntityFramework.Repositories.LandingRepository(AppContext)); } }
    }
}
