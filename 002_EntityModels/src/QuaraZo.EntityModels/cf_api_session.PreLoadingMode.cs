using System;

namespace QuaraZo.EntityModels
{
    public partial class cf_api_session
    {
        /// <summary>
        /// Which related rows are loaded with an API session.
        /// </summary>
        [Flags]
        public enum PreLoadingMode
        {
            None = 0,
            WithUser = 1
        }
    }
}
