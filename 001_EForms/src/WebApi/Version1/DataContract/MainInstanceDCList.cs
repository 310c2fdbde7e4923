using QuaraZo.Api.DataContract;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using System.Runtime.Serialization;
using QuaraZo.Api.InternalObject;

namespace E_Forms.WebApi.Version1.DataContract
{
    [CollectionDataContract(Name = "maininstances", ItemName = "maininstance", Namespace = "")]
    public class MainInstanceDCList : BaseModelList<MainInstanceDC>
    {
        public DateTimeCalculator DateTimeCalculator {get;set;}
    }
}
