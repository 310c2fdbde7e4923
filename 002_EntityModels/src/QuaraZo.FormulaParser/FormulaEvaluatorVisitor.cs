using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace QuaraZo.FormulaParser
{
    /// <summary>
    /// Evaluates a field's formula (its parsed expression, as <see cref="FormulaGeneratorVisitor"/> writes it) over the
    /// data of a submission: the XML "dataset" whose elements carry their variable's id (m_id), a type, and for the rows
    /// of a repeating group or table, the row's repeat_id. A variable of the calling field's own repeating group is
    /// taken at the calling row; another repeating variable gives the values of all its rows (for SUM and the like).
    /// </summary>
    public class FormulaEvaluatorVisitor : IFormulaVisitor<object>, IFormulaEvaluationService
    {
        private static readonly HashSet<string> Arithmetic = new HashSet<string> { "_ADD", "_SUB", "_MUL", "_DIV", "_POW", "_NEG", "_PCT" };
        private static readonly Regex PlainNumber = new Regex(@"^-?\d+(\.\d+)?$");

        private readonly XmlDocument _Data;
        private int _RepeatId;
        private HashSet<int> _CallingGroups;
        private IEnumerable<cf_fields> _Fields;
        private bool _BlankTakenAsZero;

        /// <summary>
        /// An evaluator over the submission data <paramref name="data"/>.
        /// </summary>
        public FormulaEvaluatorVisitor(XmlDocument data)
        {
            _Data = data;
        }

        /// <summary>
        /// Evaluates the formula of <paramref name="callingField"/> for its row <paramref name="callingRepeatId"/>
        /// (0 outside repeating groups). Throws <see cref="LFFormsException"/> where it cannot.
        /// </summary>
        public EvaluationResult Evaluate(cf_fields callingField, int callingRepeatId, IEnumerable<cf_fields> fieldListOfForm)
        {
            field_typed_formula formula = callingField.field_typed_formula;
            if (formula == null || string.IsNullOrEmpty(formula.parsed_expression))
            {
                throw FormulaExpressionParser.SyntaxError(formula?.expression, 0).AddDataToError("Field", callingField.field_id);
            }
            _RepeatId = callingRepeatId;
            _Fields = fieldListOfForm ?? Enumerable.Empty<cf_fields>();
            _BlankTakenAsZero = false;
            // the groups the calling field is in: the member ids of its member path ("12_.34.56")
            _CallingGroups = new HashSet<int>();
            foreach (string part in (callingField.cf_bp_dataset?.member_path ?? callingField.MemberPath ?? "").Split('.'))
            {
                int id;
                if (int.TryParse(part.Split('_')[0], out id))
                {
                    _CallingGroups.Add(id);
                }
            }
            EvaluationResult result = FunctionLibrary.Current.ToResult(FormulaExpressionParser.Parse(formula.parsed_expression).Accept(this));
            result.ConvertedBlanktoZero = _BlankTakenAsZero && result.Type == EvalType.DOUBLE;
            return result;
        }

        /// <summary>
        /// The error as a formula field shows it, Excel's way: #DIV/0!, #VALUE!, #N/A, #REF!, #NAME? or #ERROR!.
        /// </summary>
        public string ConvertBackendErrorToFrontendError(LFFormsException backendError)
        {
            switch (backendError.GetErrorCode())
            {
                case FormsErrorCode.FormulaDivideByZero: return "#DIV/0!";
                case FormsErrorCode.FormulaInvalidValue: return "#VALUE!";
                case FormsErrorCode.FormulaEvalAggregateDenominatorNotMatch: return "#N/A";
                case FormsErrorCode.VARIABLE_NOT_EXIST: return "#REF!";
                case FormsErrorCode.FormulaSyntaxError: return "#NAME?";
                default: return "#ERROR!";
            }
        }

        public object VisitLiteral(LiteralNode node)
        {
            return node.Value;
        }

        public object VisitReference(ReferenceNode node)
        {
            // a parsed expression names variables by id only
            throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.VARIABLE_NOT_EXIST, node.Name).AddDataToError("Variable", node.Name);
        }

        public object VisitFunction(FunctionNode node)
        {
            string name = (node.Name.StartsWith(FormulaGeneratorVisitor.Library, StringComparison.Ordinal)
                ? node.Name.Substring(FormulaGeneratorVisitor.Library.Length) : node.Name).ToUpperInvariant();
            switch (name)
            {
                case "_FLD":
                    int fieldId = Convert.ToInt32(node.Arguments[0].Accept(this), CultureInfo.InvariantCulture);
                    cf_fields field = _Fields.FirstOrDefault(f => f.field_id == fieldId);
                    if (field?.cf_bp_dataset == null)
                    {
                        throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.VARIABLE_NOT_EXIST, fieldId).AddDataToError("Field", fieldId);
                    }
                    return VariableValue(field.cf_bp_dataset.member_id, null);
                case "_MEMB":
                    return VariableValue(Convert.ToInt32(node.Arguments[0].Accept(this), CultureInfo.InvariantCulture), null);
                case "_CBMEM":
                case "_CCBM":
                    return VariableValue(Convert.ToInt32(node.Arguments[0].Accept(this), CultureInfo.InvariantCulture), (string)node.Arguments[1].Accept(this));
                case "ROW":
                    return (double)(_RepeatId + 1);
                case "IF":
                    FunctionLibrary.Current.CheckCall(name, node.Arguments.Count, node.Name);
                    if (FunctionLibrary.ToBool(node.Arguments[0].Accept(this)))
                    {
                        return node.Arguments[1].Accept(this);
                    }
                    return node.Arguments.Count > 2 ? node.Arguments[2].Accept(this) : false;
            }
            object[] args = node.Arguments.Select(a => a.Accept(this)).ToArray();
            if (Arithmetic.Contains(name) && args.Contains(null))
            {
                _BlankTakenAsZero = true;
            }
            return FunctionLibrary.Current.Call(name, args);
        }

        public object VisitUnary(UnaryNode node)
        {
            object operand = node.Operand.Accept(this);
            return node.Operator == "+" ? operand : FunctionLibrary.Current.Call(node.Operator == "-" ? "_NEG" : "_PCT", new[] { operand });
        }

        public object VisitBinary(BinaryNode node)
        {
            return FunctionLibrary.Current.Call(FunctionLibrary.OperatorFunctions[node.Operator], new[] { node.Left.Accept(this), node.Right.Accept(this) });
        }

        // The value of the variable (or whether its choice is checked): at the calling row inside the calling field's
        // repeating group, the values of all rows of another repeating group, blank when the data has none.
        private object VariableValue(int memberId, string choice)
        {
            List<object> values = new List<object>();
            bool repeating = false;
            foreach (XmlElement element in _Data.SelectNodes("//*[@m_id='" + memberId + "']"))
            {
                XmlElement row = element.SelectSingleNode("ancestor-or-self::*[@repeat_id][1]") as XmlElement;
                if (row != null)
                {
                    int groupId, repeatId;
                    int.TryParse(row.GetAttribute("m_id"), out groupId);
                    int.TryParse(row.GetAttribute("repeat_id"), out repeatId);
                    if (_CallingGroups.Contains(groupId))
                    {
                        if (repeatId != _RepeatId)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        repeating = true;
                    }
                }
                values.Add(choice == null ? ElementValue(element) : ChoiceValue(element, choice));
            }
            return repeating || values.Count > 1 ? (object)values : values.FirstOrDefault();
        }

        private static object ChoiceValue(XmlElement element, string choice)
        {
            XmlElement choiceElement = element[choice];
            return choiceElement != null ? choiceElement.InnerText == "checked" : element.InnerText == choice;
        }

        // A value as its element's type says: numbers, dates and times; texts that are plain numbers count as numbers;
        // a checkbox gives its checked choices.
        private static object ElementValue(XmlElement element)
        {
            string type = element.GetAttribute("type");
            if (type == "list" && element.ChildNodes.OfType<XmlElement>().Any())
            {
                return string.Join(", ", element.ChildNodes.OfType<XmlElement>().Where(c => c.InnerText == "checked")
                    .Select(c => c.Name == "_other" ? element["_other_data"]?.InnerText : c.Name));
            }
            string text = element.InnerText;
            double number;
            DateTime date;
            if (text.Length == 0)
            {
                return null;
            }
            switch (type)
            {
                case "float":
                case "currency":
                case "number":
                case "int":
                    return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? (object)number : text;
                case "datetime":
                case "date":
                    return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date) ? (object)date : text;
                case "time":
                    TimeSpan time;
                    return TimeSpan.TryParse(text, CultureInfo.InvariantCulture, out time) ? (object)new DateTime(1899, 12, 30).Add(time) : text;
                default:
                    return PlainNumber.IsMatch(text) ? (object)double.Parse(text, CultureInfo.InvariantCulture) : text;
            }
        }
    }
}
