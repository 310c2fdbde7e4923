using System;
using System.Collections.Generic;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.EntityViewModel;

namespace QuaraZo.CommonUtils.DataFilter
{
    /// <summary>
    /// How a report reads one column out of an instance row: the row's value, or a value of each of the row's worker
    /// instances, or of the row's user; for a variable column, the attributes it shows and how a list value splits.
    /// </summary>
    public class Column
    {
        public string id;
        public Func<BPInstanceView_New, object> bpInstanceViewPath;
        public Func<WorkerInstanceViewForInstanceTable, object> workerInstancePath;
        public Func<UserStubDC, object> userStubPath;
        public Guid? attributeGroupId;
        public List<int> attributeList;
        public AttributeType? attributeType;
        public Func<string, List<string>> listVariableProcessor;

        public Column(string id, Func<BPInstanceView_New, object> bpInstanceViewPath,
            Func<WorkerInstanceViewForInstanceTable, object> workerInstancePath = null, Func<UserStubDC, object> userStubPath = null)
        {
            this.id = id;
            this.bpInstanceViewPath = bpInstanceViewPath;
            this.workerInstancePath = workerInstancePath;
            this.userStubPath = userStubPath;
        }

        public Column(string id, Func<BPInstanceView_New, object> bpInstanceViewPath, Guid? attributeGroupId, List<int> attributeList, AttributeType? attributeType)
            : this(id, bpInstanceViewPath)
        {
            this.attributeGroupId = attributeGroupId;
            this.attributeList = attributeList;
            this.attributeType = attributeType;
        }
    }
}
