using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.EntityModels.Services;
using System.Collections.Generic;
using System.Linq;

namespace Forms.Persistence.EntityFramework.Repositories
{
    /// <summary>
    /// The formulas: those that fill a form's fields (field-typed, parsed against the variables of the form's process).
    /// </summary>
    public class FormulaRepository : BaseRepository<formula>, IFormulaRepository
    {
        public FormulaRepository(IEntityContext appContext) : base(appContext)
        {
        }

        /// <summary>The formulas that fill fields of the form.</summary>
        public List<int> ObtainFieldFormulaIds(int formId)
        {
            return Context.cf_fields.Where(f => f.form_id == formId && f.field_typed_formula_id != null).Select(f => f.field_typed_formula_id.Value).Distinct().ToList();
        }

        /// <summary>The formulas that fill the fields, with the variables they read.</summary>
        public List<field_typed_formula> ObtainFieldFormula(IEnumerable<cf_fields> fieldList)
        {
            List<int> ids = fieldList.Where(f => f.field_typed_formula_id != null).Select(f => f.field_typed_formula_id.Value).Distinct().ToList();
            return Context.field_typed_formula.Include("operands").Where(f => ids.Contains(f.id)).ToList();
        }

        /// <summary>Deletes the field formulas; the fields they filled keep no formula.</summary>
        public void DeleteFieldFormulas(List<int> formulaIdList)
        {
            foreach (var field in Context.cf_fields.Where(f => f.field_typed_formula_id != null && formulaIdList.Contains(f.field_typed_formula_id.Value)).ToList())
            {
                field.field_typed_formula = null;
                field.field_typed_formula_id = null;
            }
            foreach (var formula in Context.field_typed_formula.Where(f => formulaIdList.Contains(f.id)).ToList())
            {
                formula.operands.Clear();
                Context.field_typed_formula.Remove(formula);
            }
        }

        /// <summary>Drops from the formula's operands the variables it no longer references (after it was parsed again).</summary>
        public void DeleteFormulaOperands(field_typed_formula formula, HashSet<int> referencedMemberIds)
        {
            foreach (var operand in formula.operands.Where(m => !referencedMemberIds.Contains(m.id)).ToList())
            {
                formula.operands.Remove(operand);
            }
        }

        /// <summary>
        /// Parses again the field formulas that have no parsed form (their variables changed), against the variables
        /// of their form's process, and saves them.
        /// </summary>
        public void UpdateDBFormulas()
        {
            IFormulaParsingService parser = new QuaraZo.FormulaParser.FormulaGeneratorVisitor();
            var processes = new BusinessProcessRepository(AppContext);
            foreach (var formula in Context.field_typed_formula.Where(f => f.parsed_expression == null && f.populated_fields.Any()).ToList())
            {
                var formId = formula.populated_fields.First().form_id;
                var process = processes.GetProcessByFormId(formId);
                if (process == null)
                {
                    continue;
                }
                var rootId = process.root_process_id ?? process.process_id;
                var members = Context.member.Where(m => !m.is_deleted && m.parent_entity.top_level_process.process_id == rootId).ToList();
                parser.ParseFieldTyped(formId, members, formula);
            }
            Save();
        }
    }
}
