using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Repositories;
using QuaraZo.EntityModels.Services;
using QuaraZo.CommonUtils;
using QuaraZo.CommonUtils.Exceptions;
using System.Collections.Generic;
using System.Linq;
using E_Forms.Infrastructure;
using WebCommonCtrls;

namespace E_Forms.Models.ViewModels.Design
{
    internal class FieldFormulaMapping
    {
        /// <summary>
        /// The field that we are going to create a field typed formula for
        /// </summary>
        private cf_fields _Field { get; set; }

        /// <summary>
        /// The expression associated with the field 
        /// </summary>
        private string _FormulaExpression { get; set; }

        /// <summary>
        /// The field typed formula the populated field would have after the blueprint is imported
        /// </summary>
        public field_typed_formula Formula { get; set; }

        /// <summary>
        /// Given the field we want to put the formula into, and the formula expression, we generate a field-typed formula object
        /// </summary>
        public FieldFormulaMapping(cf_fields field, string formulaExpression)
        {
            _Field = field;
            _FormulaExpression = formulaExpression;
            // Expressions are stored with a leading '=', so "A+B" becomes "=A+B" while "=A+B" is
            // kept as is. Null and empty expressions are left untouched.
            if (_FormulaExpression != null && _FormulaExpression.Length > 0 && _FormulaExpression[0] != '=')
                _FormulaExpression = '=' + _FormulaExpression;
        }

        /// <summary>
        /// Write the field-typed formula we want to insert 
        /// </summary>
        /// <param name="formulaRepository">The repository where we currently access formulas from the database</param>
        /// <param name="currentForm">The form that the field belongs to</param>
        /// <param name="memberList">The members available to the formula</param>
        /// <returns>The newly created field-typed formula</returns>
        public field_typed_formula WriteFormulaToDatabase(IFormulaRepository formulaRepository, cf_forms currentForm, List<member> memberList)
        {
            // The form id is set on the field first because parsing and the error details below
            // both read _Field.form_id.
            _Field.form_id = currentForm.form_id;

            IFormulaParsingService formulaParsingService = new QuaraZo.FormulaParser.FormulaGeneratorVisitor();

            // The first call creates the formula. Later calls reuse the same object and only
            // replace its expression, so writing again updates the formula instead of creating
            // another.
            if (Formula == null)
            {
                Formula = formula.CreateFieldTypedFormula(_FormulaExpression, _Field);
            }
            else
            {
                Formula.expression = _FormulaExpression;
            }
            try
            {
                // Operands are only deleted once parsing has succeeded, and they are deleted
                // against the member set it returned.
                HashSet<int> currentFieldMembers = formulaParsingService.ParseFieldTyped(_Field.form_id, memberList, Formula);
                formulaRepository.DeleteFormulaOperands(Formula, currentFieldMembers);
            }
            catch (LFFormsException e)
            {
                // This is null when the field has no dataset or member, so the error can still be
                // logged.
                var populatedField = _Field.cf_bp_dataset?.member?.name;
                var exception = e.AddDataToError("Formula Expression", _FormulaExpression,
                                                 "Form ID", _Field.form_id,
                                                 "Populated Field", populatedField);
                FormsLoggingService.Current.HandleError(FormsAppContext.Current, exception);
            }

            return Formula;
        }
    }
}
