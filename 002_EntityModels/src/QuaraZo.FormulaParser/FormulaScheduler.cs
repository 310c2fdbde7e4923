using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Services;
using System.Collections.Generic;
using System.Linq;

namespace QuaraZo.FormulaParser
{
    /// <summary>
    /// Orders the formulas of a form so that a formula comes after those that fill in the variables it references
    /// (its operands), and sets each formula's order ("0000", "0001"..., as the submission sorts them).
    /// Formulas that depend on each other in a circle come last, and <see cref="CycleExists"/> says so.
    /// </summary>
    public class FormulaScheduler : IFormulaSchedulingService
    {
        private bool _CycleExists;

        public List<field_typed_formula> ScheduleFieldTypedFormulas(int formId, List<field_typed_formula> formulaList)
        {
            // the variables each formula fills in: those of its fields on the form
            Dictionary<field_typed_formula, HashSet<int>> populates = formulaList.ToDictionary(f => f,
                f => new HashSet<int>(f.populated_fields.Where(p => p.form_id == formId && p.cf_bp_dataset != null).Select(p => p.cf_bp_dataset.member_id)));
            Dictionary<field_typed_formula, List<field_typed_formula>> dependsOn = formulaList.ToDictionary(f => f,
                f => formulaList.Where(other => other != f && f.operands.Any(o => populates[other].Contains(o.id))).ToList());

            List<field_typed_formula> scheduled = new List<field_typed_formula>();
            List<field_typed_formula> waiting = new List<field_typed_formula>(formulaList);
            while (waiting.Count > 0)
            {
                List<field_typed_formula> ready = waiting.Where(f => dependsOn[f].All(scheduled.Contains)).ToList();
                if (ready.Count == 0)
                {
                    _CycleExists = true;
                    ready = waiting;
                }
                scheduled.AddRange(ready);
                waiting = waiting.Except(ready).ToList();
            }
            for (int i = 0; i < scheduled.Count; i++)
            {
                scheduled[i].order = i.ToString("D4");
            }
            return scheduled;
        }

        public bool CycleExists()
        {
            return _CycleExists;
        }
    }
}
