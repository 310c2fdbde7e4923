/*
 * Serializes a collection of MainInstanceDC as "maininstances" items; the DateTimeCalculator
 * property is held in code only and is not serialized.
 */
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using System.Runtime.Serialization;

namespace QuaraZo.SharedServices.DataContracts
{
    [CollectionDataContract(Name = "maininstances", ItemName = "maininstance", Namespace = "")]
    public class MainInstanceDCList : BaseModelList<MainInstanceDC>
    {
        public DateTimeCalculator DateTimeCalculator {get;set;}
    }
}
