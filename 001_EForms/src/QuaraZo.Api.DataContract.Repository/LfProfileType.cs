namespace QuaraZo.Api.DataContract.Repository
{
    /// <summary>
    /// The kind of a repository profile: one of a process or a report (cf_bp_lfrepo_profiles) or a global one
    /// (global_lfrepo_profiles). A save-to-repository step names its profile by id and this kind ("profileType").
    /// </summary>
    public enum LfProfileType
    {
        /// <summary>A profile of the process (or report).</summary>
        Default = 0,

        /// <summary>The same as <see cref="Default"/>: the profiles the API keeps with a process or a report.</summary>
        API = Default,

        /// <summary>The same as <see cref="Default"/>.</summary>
        Local = Default,

        /// <summary>The same as <see cref="Default"/>: a profile that travels with the process when it is exported.</summary>
        Volume = Default,

        /// <summary>A global profile, which every process the users of its security list make may use.</summary>
        GLOBAL = 1,

        /// <summary>The same as <see cref="GLOBAL"/>.</summary>
        Global = GLOBAL
    }
}
