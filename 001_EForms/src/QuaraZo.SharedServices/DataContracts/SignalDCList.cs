/*
 * Serializes SignalDC entries as a "signals" collection, with each item named "signal".
 */
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [CollectionDataContract(Name = "signals", Namespace = "", ItemName = "signal")]
    public class SignalDCList : BaseModelList<SignalDC>
    {
    }
}
