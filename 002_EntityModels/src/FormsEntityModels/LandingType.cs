/*
 * Named landing kinds, numbered zero through four, under the Flags attribute.
 */
using System;

namespace QuaraZo.EntityModels.Repositories
{
    [Flags]
    public enum LandingType
    {
        NONE = 0,
        ALL = 1,
        PUBLIC = 2,
        INTERNAL = 3,
        SELECTED = 4,
    };
}
