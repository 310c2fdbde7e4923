using System.Web.Mvc;

namespace E_Forms.Controllers
{
    public class DynamicJsonAttribute : CustomModelBinderAttribute
    {
        /// <summary>
        /// Return model binder
        /// </summary>
        /// <returns>IModelBinder</returns>
        public override IModelBinder GetBinder()
        {
            // Each call builds a new binder and passes it the current MatchName value.
            return new DynamicJsonBinder(MatchName);
        }

        /// <summary>
        /// Flag to match argument types
        /// </summary>
        public bool MatchName { get; set; }
    }
}
