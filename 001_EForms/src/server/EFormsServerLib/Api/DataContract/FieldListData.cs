using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using QuaraZo.EntityModels;
using QuaraZo.Api.Models.ParameterOptions;


namespace QuaraZo.Api.DataContract
{
    /// <summary>
    /// Dictionary stores Options for Dropdown, multiselect, and Radiobutton fields
    /// Positional index of Dictionary : option text
    /// Key : Option text, Value : Option Value
    /// </summary>
    [CollectionDataContract(ItemName = "option", KeyName = "text", ValueName = "value", Namespace = "")]
    public class OptionLabelDictionary : Dictionary<string, string>
    {
        /// <summary>
        /// Serialized as option elements holding text and value. Keys are unique, so two options
        /// cannot share the same text.
        /// </summary>
        public OptionLabelDictionary() { }

        public OptionLabelDictionary(IDictionary<string, string> options) : base(options) { }
    }

    /// <summary>
    /// Class stores the return data this this format
    ///     /api/Forms(formId)/Fields
    /// </summary>
    [DataContract(Name = "fieldData", Namespace = "")]
    public class FieldListData : BaseModel
    {

        /// <summary>
        /// Store the formId for current instance.
        /// </summary>
        public int FormId { get; set; }

        /// <summary>
        /// Return the number of fields in this FieldList
        /// </summary>
        [DataMember(Order = 0, Name = "count", EmitDefaultValue = false)]
        public int Count { get; set; }

        /// <summary>
        /// Store all the fields.
        /// </summary>
        [DataMember(Order = 1, Name = "fields", EmitDefaultValue = false)]
        public FieldList FieldList { get; set; }

        /// <summary>
        /// Empty constructor
        /// </summary>
        public FieldListData()
        {
            // FieldList starts non-null so callers can add to it directly. The default options
            // object makes the cast in GetFieldDefinitionData yield FieldDefinitionOptions unless
            // it is replaced.
            FieldList = new FieldList();
            this.parameterOptions = new FieldDefinitionOptions();
        }

        /// <summary>
        /// Constructor initialize FormId
        /// </summary>
        /// <param name="formId"></param>
        public FieldListData(int formId)
            : this()
        {
            FormId = formId; ;
        }

        /// <summary>
        /// Constructor for string formId
        /// </summary>
        /// <param name="formId"></param>
        public FieldListData(string formId)
            : this(Convert.ToInt32(formId))
        {
        }


        /// <summary>
        /// Interface to pull all necessary field information from database
        /// </summary>
        /// <param name="_db"></param>
        public void GetDataFromDb(FormsEntities _db = null)
        {


            // A context passed in is owned by the caller and is not disposed here. Otherwise a
            // private context lives only for this load.
            if (_db != null)
            {
                _DB = _db;
                this.GetFieldDefinitionData();
            }
            else
            {
                using (_DB = new FormsEntities())
                {
                    this.GetFieldDefinitionData();
                }
            }

        }

        private void GetFieldDefinitionData()
        {

            // Filters are added before ToList, so they run in the database query.
            var query = _DB.cf_fields.Include("cf_bp_dataset")
                .Where(f => f.form_id == FormId);


            if (HasParameterOptions)
            {

                var fieldDefinitionOptions = (this.parameterOptions as FieldDefinitionOptions);

                if (fieldDefinitionOptions.IncludeFilloutableFieldOnly)
                {
                    query = query.Where(field => 
                        field.type != "section" &&
                        field.type != "collection" &&
                        field.type != "table" &&
                        field.type != "collection-end" &&
                        field.type != "table-end" &&
                        field.type != "custom" &&
                        field.type != "pagebreak"                       
                        );
                }

                // Null means no id filter. An empty list matches no fields.
                if (fieldDefinitionOptions.FieldIdSelected != null)
                {
                    query = query.Where(f => fieldDefinitionOptions.FieldIdSelected.Contains(f.field_id));
                }
                var queryEnum = query.ToList();

                this.GetFieldDefinitionViaDbListWithOptions(queryEnum);


            }
            else
            {
                
                var queryEnum = query.ToList();
                this.GetFieldDefinitionViaDbList(queryEnum);

            }





        }

        	
        private void GetFieldDefinitionViaDbList(List<cf_fields> cffieldList)
        {
            // Count is reset on each load but FieldList is not, so a second load appends to the
            // existing list.
            Count = 0; 
            cffieldList.ForEach(q =>
                    {
                        var field = new Field();
                        field.GetDataFromDb(q);
                        FieldList.Add(field);
                        Count++;
                    });
        }

        private void GetFieldDefinitionViaDbListWithOptions(List<cf_fields> cffieldList)
        {
            Count = 0; 
            cffieldList.ForEach(q =>
            {
                var field = new Field();
                field.HasParameterOptions = true;
                // Every field shares this same options instance.
                field.parameterOptions = this.parameterOptions;
                field.GetDataFromDb(q);
                FieldList.Add(field);
                Count++;
            });
        }




        /// <summary>
        /// Create a collection of fields
        /// Note that this class does not control whether the field name is consistent with the field type
        /// Incorrect name but correct type will not return a error
        /// </summary>
        public void CreateDataInDb()
        {

            using (_DB = new FormsEntities())
            {

                FieldList.ForEach(field =>
                    {
                        var newField = new cf_fields();
                        newField.form_id = FormId;

                        field.WriteDataToDb(newField, null);
                        _DB.cf_fields.Add(newField);

                    });


                    // All new rows are saved in one SaveChanges call.
                    _DB.SaveChanges();

            }


            
        }

        /// <summary>
        /// Update a collection of fields with the same with the fieldId
        /// </summary>
        public void UpdateInDb()
        {

            // The merge below relies on this ascending order matching the order of oldFields.
            List<Field> fieldToUpdate = this.FieldList.OrderBy(f => f.FieldId).ToList();

            using (_DB = new FormsEntities())
            {
                var queryCurrentForm = _DB.cf_forms.Where(f => f.form_id.Equals(this.FormId)).FirstOrDefault();

                // Must use the same ordering key as fieldToUpdate, or the merge deletes and
                // re-adds rows that should be updated.
                List<cf_fields> oldFields = queryCurrentForm.cf_fields.OrderBy(f => f.field_id).ToList();

                int oldFieldIndex = 0;

                //update new field in db, add new field or delete field
                fieldToUpdate.ForEach(newField =>
                {
                    // Merge step. Both lists are sorted by id ascending, so any old field whose id
                    // is below the current incoming id has no incoming match and is removed. For
                    // example, old 3,5,8 and incoming 0,5,9 gives: 0 added, 3 removed, 5 updated,
                    // 8 removed, 9 added.
                    while (oldFieldIndex < oldFields.Count && newField.FieldId > oldFields[oldFieldIndex].field_id)
                    {
                        queryCurrentForm.cf_fields.Remove(oldFields[oldFieldIndex++]);
                    }
                    // An equal id updates the existing row in place. Any other id, including 0 or
                    // one not on this form, becomes a new row.
                    if (oldFieldIndex < oldFields.Count && newField.FieldId == oldFields[oldFieldIndex].field_id)
                    {
                        newField.WriteDataToDb(oldFields[oldFieldIndex++], null);
                    }
                    else
                    {
                        var newFieldData = new cf_fields();
                        newFieldData.form_id = this.FormId;
                        newField.WriteDataToDb(newFieldData, null);
                        queryCurrentForm.cf_fields.Add(newFieldData);
                    }
                });

                // Old fields beyond the last incoming id had no match and are deleted.
                while (oldFieldIndex < oldFields.Count)
                {
                    queryCurrentForm.cf_fields.Remove(oldFields[oldFieldIndex++]);
                }



                // Stores the current UTC time with its kind cleared to Unspecified, so readers
                // must treat this column as UTC.
                queryCurrentForm.date_updated = DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified); ;
                _DB.SaveChanges();

            }



        }

        /// <summary>
        /// Delete a collection of fields with the same with the fieldId
        /// </summary>
        public void DeleteInDb()
        {
            using (_DB = new FormsEntities())
            {

                var fields = _DB.cf_fields.Where(f => f.form_id.Equals(FormId))
                    .ToList();

                fields.ForEach(oldField =>
                {
                    _DB.cf_fields.Remove(oldField);
                });

                // Removes every field on the form in a single save.
                _DB.SaveChanges();

            }

        }



    }

    /// <summary>
    /// Collection of all fields:
    /// Might be mixed types
    /// </summary>
    [CollectionDataContract(Name = "fields", ItemName = "field", Namespace = "")]
    [KnownType(typeof(Field))]
    public partial class FieldList : BaseModelList<Field>
    {

        public FieldList()
        {

        }
    }
}
