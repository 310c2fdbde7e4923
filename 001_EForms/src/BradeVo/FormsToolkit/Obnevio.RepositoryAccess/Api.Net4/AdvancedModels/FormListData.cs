/*
 * Loads every row of the forms table into a serializable list of form objects for API responses. A
 * caller uses either GetMinimumDataFromDb, which asks the query for only each form's id and name,
 * or GetDataFromDb, which fetches whole rows, records how many there are, and has each Form fill
 * itself from its row. Both loaders append to FormList without clearing it, so calling them twice
 * adds the forms twice.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Runtime.Serialization;
using System.Web;
using QuaraZo.Api.Models.ParameterOptions;


namespace QuaraZo.Api.DataContract
{
    /// <summary>
    /// A class to represent form data for API calls.
    /// </summary>
    [DataContract(Namespace = "", Name = "formData")]
    public class FormListData : BaseModel
    {
        #region PROPERTIES

        /// <summary>
        /// Class constructor
        /// </summary>
        public FormListData()
        {
            // Both members start non-null, so the loaders can add to FormList straight away.
            parameterOptions = new FormOptions();
            this.FormList = new FormList();
        }

        /// <summary>
        /// Count of forms.
        /// </summary>
        [DataMember(Order = 0, Name = "count", EmitDefaultValue = false)]
        public int Count { get; set; }

        /// <summary>
        /// List of forms.
        /// </summary>
        [DataMember(Order = 0, Name = "forms", EmitDefaultValue = false)]
        public FormList FormList { get; set; }

        #endregion

        #region METHODS

        #region  GetDataFromDb

        /// <summary>
        /// Retrieve forms from database with minimum parameters.
        /// </summary>
        public void GetMinimumDataFromDb()
        {
            // The inherited context field is set here and disposed when the using block ends, so
            // it must not be used after a loader returns.
            using (_DB = new QuaraZo.EntityModels.FormsEntities())
            {
                // The projection is part of the query, so only two columns are read.
                var FormsList = from f in _DB.cf_forms
                                select new Form()
                                {
                                    FormId = f.form_id,
                                    Name = f.name
                                };
                this.FormList.AddRange(FormsList.ToList());
            }
        }

        /// <summary>
        /// Retrieve forms from database.
        /// </summary>
        public void GetDataFromDb()
        {
            using (_DB = new QuaraZo.EntityModels.FormsEntities())
            {
                var cfFormList = (from f in _DB.cf_forms
                                  select f).ToList();
                // Count is the number of rows in the table; GetMinimumDataFromDb leaves Count
                // unchanged.
                Count = cfFormList.Count;
                if (cfFormList != null)
                {
                    // Options are passed on only when this list has them enabled; otherwise each
                    // form loads with its defaults.
                    if (this.HasParameterOptions)
                        GetFormsViaDbListWithOptions(cfFormList);
                    else
                        GetFormsViaDbList(cfFormList);
                }
            }
        }

        private void GetFormsViaDbListWithOptions(List<QuaraZo.EntityModels.cf_forms> cfformList)
        {
            cfformList.ForEach(
                f =>
                {
                    var aForm = new Form(f.form_id);
                    aForm.HasParameterOptions = true;
                    // Every form gets this list's options, so each one loads with the same
                    // parameters.
                    aForm.parameterOptions = this.parameterOptions;
                    aForm.GetDataFromDb(f, false);
                    FormList.Add(aForm);
                });
        }
        private void GetFormsViaDbList(List<QuaraZo.EntityModels.cf_forms> cfformList)
        {
            cfformList.ForEach(
                f =>
                {
                    var aForm = new Form(f.form_id);
                    aForm.GetDataFromDb(f, false);
                    FormList.Add(aForm);
                });
        }


        #endregion

        #endregion
    }
}
