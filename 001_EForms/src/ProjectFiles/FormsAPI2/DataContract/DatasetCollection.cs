/*
 * Extends the data set attribute mapping with a parent collection id, for rows of the dataset
 * collections table. Reading and writing both run the base mapping first and then handle the one
 * extra column. Reading honours the same selected-element list as the base.
 */
using QuaraZo.EntityModels;
using QuaraZo.Api.InternalObject;
using System.Runtime.Serialization;

namespace QuaraZo.Api.DataContract
{
    [DataContract(Name = "DatasetCollection", Namespace = "")]
    public class DatasetCollection : DatasetAttribute
    {
        [DataMember(Order = 0, Name = "parentCollectionId", EmitDefaultValue = false)]
        public int? ParentCollectionId { get; set; }

        public DatasetCollection()
        {
        }

        public void GetDataFromDb(cf_bp_dataset_collections cf_datasetcol)
        {
            if (HasParameterOptions && (parameterOptions as Models.ParameterOptions.FieldDefinitionOptions).ElementSelected != null)
            {
                GetAllDataFromDb(cf_datasetcol, (parameterOptions as Models.ParameterOptions.FieldDefinitionOptions).ElementSelected);
                return;
            }
            GetAllDataFromDb(cf_datasetcol);
        }

        public void GetAllDataFromDb(cf_bp_dataset_collections cf_datasetcol, string[] elementsSelected = null)
        {
            // The base overload for cf_bp_dataset accepts this row, so the shared columns are
            // filled the same way as for plain attributes.
            base.GetAllDataFromDb(cf_datasetcol, elementsSelected);
            ParentCollectionId = elementsSelected != null ? PropertyHelper.IsSelected<DatasetCollection, int?>(this, f => f.ParentCollectionId, elementsSelected) ? cf_datasetcol.parent_collection_id : 0 : cf_datasetcol.parent_collection_id;
        }

        public void WriteDataToDb(cf_bp_dataset_collections cf_datasetcol)
        {
            base.WriteDataToDb(cf_datasetcol);
            // Apart from the shared columns, this parent link is the only value written back.
            cf_datasetcol.parent_collection_id = ParentCollectionId;
        }
    }
}
