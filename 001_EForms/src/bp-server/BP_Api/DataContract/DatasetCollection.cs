/*
 * Serializes a list of dataset collections, using datasetcollection as the name of both the
 * collection element and each item element.
 */
using QuaraZo.Api.DataContract;
using System.Runtime.Serialization;
using System.Web;

namespace QuaraZo.Api.DataContract
{
    [CollectionDataContract(Name = "datasetcollection", ItemName = "datasetcollection", Namespace = "")]
	[KnownType(typeof(DatasetCollection))]
	public class DatasetCollectionList : BaseModelList<DatasetCollection>
	{
	}
}
