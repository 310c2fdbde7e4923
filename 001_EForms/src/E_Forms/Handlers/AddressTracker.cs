/*
 * Maps the old and new ids of one address attribute and its six child attributes. The constructor
 * fills the old ids according to the upgrade step. Update fills the new ids from the entity's
 * current state. Convert and ConvertAttrToAgk then find a row by its old id. Update has to run
 * before any conversion, because until then every new id is still zero.
 */
using QuaraZo.CommonUtils.Exceptions;
using System.Collections.Generic;
using System.Linq;
using System;
using WebCommonCtrls;

namespace E_Forms.Handlers
{
    public class AddressTracker
    {
        public int MainAttrId
        {
            get { return _ids[0, 0]; }
        }
        /// <summary>
        /// Seven rows: row 0 is the address parent and rows 1 to 6 are its children. Column 0 holds
        /// the old id and column 1 the new id.
        /// </summary>
        private int[,] _ids = new int[7, 2];
        private QuaraZo.EntityModels.cf_bp_dataset _addressEntity;
        private int _upgradeStep;

        public AddressTracker(QuaraZo.EntityModels.cf_bp_dataset addressDataSet, Random randomGen, int upgradeStep, List<int> childrenList)
        {
            _upgradeStep = upgradeStep;

            // A step of -1 counts as neither pre-109 nor pre-400, so it takes the childrenList
            // branch. For example, step 108 sets both flags and takes the first branch, step 200
            // sets only pre_400, and steps 400 and -1 take the last branch.
            bool pre_109 = _upgradeStep < 109 && _upgradeStep != -1;
            bool pre_400 = _upgradeStep < 400 && _upgradeStep != -1;

            // Only takes in the address* parent for initialization
            if (addressDataSet.attribute_type != "address")
            {
                throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.FORM_ADDRESS_LIST_TRACKER_WRONG_PARENT_ATTRIBUTE).AddDataToError("AddressTracker constructor only takes address dataset as parameter.");
            }

            _addressEntity = addressDataSet;

            // Prior to the AGK rework, we need to generate new attribute ids for the address and its children. The new attribute ids are randomly generated to not overlap with others in the database.
            if (pre_109) 
            {
                _ids[0, 0] = randomGen.Next();
                _ids[1, 0] = addressDataSet.attribute_id;
                for (int i = 2; i <= 6; i++)
                {
                    // With attribute_id 50, rows 1 to 6 become 50 to 55, while the parent row gets
                    // a random id.
                    _ids[i, 0] = _ids[1, 0] + (i - 1);
                }
            } // In the upgrade to 1.0.9, the ids were set to match with the agks, which are the member names for the children. The addresses parent id remains the same. 
            else if (pre_400)
            {
                _ids[0, 0] = addressDataSet.attribute_id;
                for (int i = 1; i <= 6; i++)
                {
                    // With attribute_id 50, the parent row is 50 and rows 1 to 6 are 51 to 56.
                    _ids[i, 0] = _ids[0, 0] + (i);
                }
            } 
            else if (!pre_400)
            {
                _ids[0, 0] = addressDataSet.attribute_id;
                for (int i = 1; i <= 6; i++)
                {
                    // childrenList must hold at least six ids; they are taken in order as rows 1
                    // to 6.
                    _ids[i, 0] = childrenList[i - 1];
                }
            }
        }

        public void Update()
        {
            _ids[0, 1] = _addressEntity.attribute_id;

            //Map children's ids
            int i = 1;
            // Children are matched to rows by their position in members. A member with no dataset
            // whose member_path contains the address's path leaves that row's new id at zero, but
            // i still advances.
            if (_addressEntity.member.entity_associated != null)
            {
                foreach (var child in _addressEntity.member.entity_associated.members)
                {
                    QuaraZo.EntityModels.cf_bp_dataset newChildRow = child.cf_bp_dataset.FirstOrDefault(d => d.member_path.Contains(_addressEntity.member_path));
                    if (newChildRow != null)
                    {
                        _ids[i, 1] = newChildRow.attribute_id;
                    }
                    i++;
                }
            }
        }

        /// <summary>
        /// Returns the new id of the first row whose old id matches. Before Update that new id is
        /// 0, not null.
        /// </summary>
        public int? Convert(int oldAttributeId)
        {
            for (int i = 0; i < 7; i++)
            {
                if (_ids[i, 0] == oldAttributeId)
                {
                    return _ids[i, 1];
                }
            }
            return null;
        }

        public Guid? ConvertAttrToAgk(int oldAttributeId)
        {
            for (int i = 0; i < 7; i++)
            {
                int newAttributeId = _ids[i, 1];
                if (_ids[i, 0] == oldAttributeId)
                {
                    // The parent row resolves to the address's own grouping key. Child rows search
                    // every dataset of the associated members for the new id and yield null if the
                    // id or its grouping map is missing.
                    if (_addressEntity.attribute_id == newAttributeId)
                    {
                        return _addressEntity.attributes_grouping_map?.FirstOrDefault()?.attributes_grouping_key_guid;
                    }
                    else
                    {
                        var attribute = _addressEntity.member.entity_associated.members.SelectMany(m => m.cf_bp_dataset)?.Where(d => d.attribute_id == newAttributeId).FirstOrDefault();
                        return attribute?.attributes_grouping_map?.FirstOrDefault()?.attributes_grouping_key_guid;
                    }
                }
            }
            return null;
        }
    }
}
