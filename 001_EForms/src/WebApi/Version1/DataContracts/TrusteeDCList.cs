/*
 * List type for TrusteeDC items with no collection contract naming of its own.
 */
using QuaraZo.Api.DataContract;

namespace E_Forms.WebApi.Version1.DataContracts
{
    public class TrusteeDCList : BaseModelList<TrusteeDC>
    {
    }
}
