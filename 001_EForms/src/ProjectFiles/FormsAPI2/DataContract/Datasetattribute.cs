/*
 * Holds one data set attribute of a process, with its name, type and XPath, plus a collection id
 * when read from a collection row. It maps these to and from the entity rows. Each GetDataFromDb
 * overload reads the caller's selected element names and passes them to GetAllDataFromDb, which
 * then fills only those properties. WriteDataToDb copies the editable columns back. Two empty
 * subclasses reuse the whole mapping under other contract names.
 */
using QuaraZo.EntityModels;
using QuaraZo.Api.InternalObject;
using System;
using System.Runtime.Serialization;

namespace QuaraZo.Api.DataContract
{
    [DataContract(Name = "Dataset", Namespace = "")]
    public class DatasetAttribute : BaseModel
    {
        [DataMember(Order = 0, Name = "attributeId", EmitDefaultValue = false)]
        public int AttributeId { get; set; }

        /// <summary>
        /// Unlike the other members, ProcessId and AttributeName emit defaults. They are serialized
        /// even when they hold 0 or null, including when the selection left them unset.
        /// </summary>
        [DataMember(Order = 1, Name = "processId", EmitDefaultValue = true)]
        public int ProcessId { get; set; }

        [DataMember(Order = 2, Name = "attributeName", EmitDefaultValue = true)]
        public String AttributeName { get; set; }

        [DataMember(Order = 3, Name = "attributeType", EmitDefaultValue = false)]
        public String AttributeType { get; set; }

        [DataMember(Order = 4, Name = "xPath", EmitDefaultValue = false)]
        public String XPath { get; set; }

        [DataMember(Order = 5, Name = "collectionId", EmitDefaultValue = false)]
        public int? CollectionId { get; set; }
        public DatasetAttribute()
        {
        }

        /// <summary>
        /// With no selection list, every column is copied. With a list, unselected properties get
        /// their type's default.
        /// </summary>
        public void GetDataFromDb(cf_bp_dataset cf_dataset)
        {
            if (HasParameterOptions && (parameterOptions as Models.ParameterOptions.FieldDefinitionOptions).ElementSelected != null)
            {
                GetAllDataFromDb(cf_dataset, (parameterOptions as Models.ParameterOptions.FieldDefinitionOptions).ElementSelected);
                return;
            }
            GetAllDataFromDb(cf_dataset);
        }

        /// <summary>
        /// Both overloads end in the cf_bp_dataset version of GetAllDataFromDb, so this row type is
        /// accepted there as a cf_bp_dataset.
        /// </summary>
        public void GetDataFromDb(cf_bp_collection_attributes cf_dataset)
        {
            if (HasParameterOptions && (parameterOptions as Models.ParameterOptions.FieldDefinitionOptions).ElementSelected != null)
            {
                GetAllDataFromDb(cf_dataset, (parameterOptions as Models.ParameterOptions.FieldDefinitionOptions).ElementSelected);
                return;
            }
            GetAllDataFromDb(cf_dataset);
        }

        /// <summary>
        /// Same pattern throughout: without a selection list each column is copied, and with one
        /// only properties that PropertyHelper.IsSelected reports are taken from the row.
        /// </summary>
        public void GetAllDataFromDb(cf_bp_dataset cf_dataset, string[] elementsSelected = null)
        {
            AttributeId = elementsSelected != null ? PropertyHelper.IsSelected<DatasetAttribute, int>(this, f => f.AttributeId, elementsSelected) ? cf_dataset.attribute_id : 0 : cf_dataset.attribute_id;
            ProcessId = elementsSelected != null ? PropertyHelper.IsSelected<DatasetAttribute, int>(this, f => f.ProcessId, elementsSelected) ? cf_dataset.process_id : 0 : cf_dataset.process_id;
            AttributeName = elementsSelected != null ? PropertyHelper.IsSelected<DatasetAttribute, string>(this, f => f.AttributeName, elementsSelected) ? cf_dataset.attribute_name : null : cf_dataset.attribute_name;
            AttributeType = elementsSelected != null ? PropertyHelper.IsSelected<DatasetAttribute, string>(this, f => f.AttributeType, elementsSelected) ? cf_dataset.attribute_type : null : cf_dataset.attribute_type;
            XPath = elementsSelected != null ? PropertyHelper.IsSelected<DatasetAttribute, string>(this, f => f.XPath, elementsSelected) ? cf_dataset.x_path : null : cf_dataset.x_path;
            // This is an exact runtime type check, so CollectionId is read only for rows whose
            // type is precisely cf_bp_collection_attributes. For any other row it keeps its
            // current value.
            if (cf_dataset.GetType() == typeof(cf_bp_collection_attributes))
                CollectionId = elementsSelected != null ? PropertyHelper.IsSelected<DatasetAttribute, int?>(this, f => f.CollectionId, elementsSelected) ? (cf_dataset as cf_bp_collection_attributes).collection_id : 0 : (cf_dataset as cf_bp_collection_attributes).collection_id;
        }

        /// <summary>
        /// Copies only the process id, name, type and XPath. The row's attribute_id is left
        /// untouched.
        /// </summary>
        public void WriteDataToDb(cf_bp_dataset cf_dataset) {
            cf_dataset.process_id = ProcessId;
            cf_dataset.attribute_name = AttributeName;
            cf_dataset.attribute_type = AttributeType;
            cf_dataset.x_path = XPath;
        }
    }

    /// <summary>
    /// This subclass and the next one add no members. They only give the same fields different data
    /// contract names.
    /// </summary>
    [DataContract(Name = "DatasetCollectionAttribute", Namespace = "")]
    public class DatasetCollectionAttribute : DatasetAttribute
    {
        public DatasetCollectionAttribute()
        {
        }
    }

    [DataContract(Name = "DatasetSectionAttribute", Namespace = "")]
    public class DatasetSectionAttribute : DatasetAttribute
    {
        public DatasetSectionAttribute()
        {
        }
    }
}
