using System;

namespace QuaraZo.EntityModels.Repositories
{
    /// <summary>
    /// Which related rows the business process repository loads with a process.
    /// </summary>
    [Flags]
    public enum ProcessPreLoading
    {
        None = 0,
        SelfAndPermission = 1,
        OPTIONS = 1 << 1,
        FormsAndFieldRulesAndTokens = 1 << 2
    }

    /// <summary>
    /// Which related rows the user repository loads with a user.
    /// </summary>
    [Flags]
    public enum UserPreLoading
    {
        None = 0,
        NoLoad = None,
        TenantMapping = 1
    }
}
