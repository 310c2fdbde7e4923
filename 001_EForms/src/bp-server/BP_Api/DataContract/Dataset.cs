/*
 * Serializes a list of dataset attributes, using datasetattribute as the name of both the
 * collection element and each item element.
 */
using QuaraZo.Api.DataContract;
using System.Runtime.Serialization;
using System.Web;

namespace QuaraZo.Api.DataContract
{
    [CollectionDataContract(Name = "datasetattribute", ItemName = "datasetattribute", Namespace = "")]
    [KnownType(typeof(DatasetAttribute))]
    public class DatasetAttributeList : BaseModelList<DatasetAttribute>
    {
    }
}
