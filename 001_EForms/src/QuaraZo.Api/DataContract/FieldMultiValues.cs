/*
 * Holds a list of strings that serializes as a values element with one value child per item; the
 * one-string constructor starts the list with that item.
 */
using QuaraZo.Api.DataContract.Status;
using QuaraZo.Api.InternalObject;
using QuaraZo.Api.Models;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Web;

namespace QuaraZo.Api.DataContract
{
    [CollectionDataContract(Name = "values", Namespace = "", ItemName = "value")]
    public class FieldMultiValues : List<string>
    {
        public FieldMultiValues()
            : base()
        { }

        public FieldMultiValues(int capacity)
            : base(capacity)
        { }

        public FieldMultiValues(string firstItem)
            : base()
        {
            Add(firstItem);
        }
    }
}
