/*
 * Keeps one AddressTracker per address dataset and answers id lookups across all of them. Callers
 * first Add each address dataset. They then call Update once the datasets carry their new
 * attribute ids. After that, Convert or ConvertOldAttrToNewAgk maps an old attribute id to its new
 * id or grouping key. Trackers are searched in the order they were added, and the first match
 * wins. Every tracker shares one Random and the same upgrade step.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace E_Forms.Handlers
{
    public class AddressListTracker
    {
        private List<AddressTracker> _trackers;
        private Random _randomGen;
        private int _upgradeStep;

        public AddressListTracker(int upgradeStep)
        {
            _trackers = new List<AddressTracker>();
            _randomGen = new Random();
            _upgradeStep = upgradeStep;
        }

        public void Add(QuaraZo.EntityModels.cf_bp_dataset addressDataSet, List<int> childrenList)
        {
            // A dataset is skipped when an existing tracker already reports its attribute_id as
            // MainAttrId, so adding the same address twice keeps only the first tracker.
            if (!_trackers.Any(t => t.MainAttrId == addressDataSet.attribute_id))
            {
                _trackers.Add(new AddressTracker(addressDataSet, _randomGen, _upgradeStep, childrenList));
            }
        }

        public void Update()
        {
            foreach (AddressTracker tracker in _trackers)
            {
                tracker.Update();
            }
        }

        /// <summary>
        /// Returns null only when no tracker knows the old id.
        /// </summary>
        public int? Convert(int oldAttributeId)
        {
            foreach (AddressTracker tracker in _trackers)
            {
                int? result = tracker.Convert(oldAttributeId);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }

        public Guid? ConvertOldAttrToNewAgk(int oldAttributeId)
        {
            foreach (AddressTracker tracker in _trackers)
            {
                Guid? agk = tracker.ConvertAttrToAgk(oldAttributeId);
                if (agk != null)
                {
                    return agk;
                }
            }
            return null;
        }
    }
}
