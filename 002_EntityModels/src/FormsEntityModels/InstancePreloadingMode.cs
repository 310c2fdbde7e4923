/*
 * Combinable bit flags choosing which instance data to preload; None selects nothing.
 */
using System;

namespace QuaraZo.EntityModels.Repositories
{
    [Flags]
    public enum InstancePreloadingMode
    {
        None = 0,
        Submissions = 1,
        Data = 1 << 1,
        BusinessProcess = 1 << 2,
        Variables = 1 << 3,
    }
}
