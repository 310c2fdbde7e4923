using QuaraZo.CommonUtils.Exceptions;
using QuaraZo.EntityModels;
using QuaraZo.EntityModels.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace QuaraZo.FormulaParser
{
    /// <summary>
    /// Parses a formula's expression, resolves the variables it names against the process's variables, and writes
    /// its parsed expression: the same formula as JavaScript over the form's function library <c>LF.f</c>, every
    /// operator a function ("a+b" is <c>LF.f._ADD(a,b)</c>), every number <c>LF.f._BN(n)</c>, and every variable by
    /// its id: <c>LF.f._FLD(field id)</c> for a variable that a field of the form holds, <c>LF.f._MEMB(member id)</c>
    /// for another variable of the process, <c>LF.f._CBMEM(member id,'choice')</c> (<c>_CCBM</c> inside a group) for
    /// a choice of a checkbox variable ("Colors.red"). The form fills in <c>_MEMB</c> and <c>_CBMEM</c> from the
    /// process's data; <see cref="FormulaEvaluatorVisitor"/> evaluates the parsed expression on the server.
    /// </summary>
    public class FormulaGeneratorVisitor : IFormulaVisitor<string>, IFormulaParsingService
    {
        internal const string Library = "LF.f.";

        private int _FormId;
        private List<member> _Members;
        private string _Expression;
        private Dictionary<int, member> _Referenced;

        /// <summary>
        /// Parses the field-typed formula: sets its parsed expression (null while it does not parse), adds the
        /// variables it references to its operands, and returns their ids (the caller deletes the other operands).
        /// Throws <see cref="LFFormsException"/>: <see cref="FormsErrorCode.FormulaSyntaxError"/> or
        /// <see cref="FormsErrorCode.VARIABLE_NOT_EXIST"/>.
        /// </summary>
        public HashSet<int> ParseFieldTyped(int formId, List<member> memberList, field_typed_formula formula)
        {
            formula.parsed_expression = null;
            formula.parsed_expression = Generate(formId, memberList, formula.expression);
            foreach (member operand in _Referenced.Values.Where(m => !formula.operands.Any(o => o.id == m.id)))
            {
                formula.operands.Add(operand);
            }
            return new HashSet<int>(_Referenced.Keys);
        }

        /// <summary>
        /// Parses the dataset-typed formula (over the process's data only, as a transition's condition): sets its
        /// parsed expression, null while it does not parse.
        /// </summary>
        public void ParseDatasetTyped(List<member> memberList, dataset_typed_formula formula)
        {
            formula.parsed_expression = null;
            formula.parsed_expression = Generate(0, memberList, formula.expression);
        }

        private string Generate(int formId, List<member> memberList, string expression)
        {
            _FormId = formId;
            _Members = (memberList ?? new List<member>()).Where(m => !m.is_deleted).ToList();
            _Expression = expression;
            _Referenced = new Dictionary<int, member>();
            return FormulaExpressionParser.Parse(expression).Accept(this);
        }

        public string VisitLiteral(LiteralNode node)
        {
            if (node.Value is double)
            {
                return Library + "_BN(" + ((double)node.Value).ToString("R", CultureInfo.InvariantCulture) + ")";
            }
            if (node.Value is bool)
            {
                return (bool)node.Value ? "true" : "false";
            }
            return Quote((string)node.Value);
        }

        public string VisitReference(ReferenceNode node)
        {
            string[] names = node.Name.Split('.');
            member variable = null;
            for (int i = 0; i < names.Length; i++)
            {
                member next = FindMember(names[i], variable);
                if (next == null)
                {
                    // "Checkbox.choice": a choice of a variable that holds no variables of its own
                    if (variable != null && i == names.Length - 1 && variable.entity_associated_id == null)
                    {
                        _Referenced[variable.id] = variable;
                        return Library + (IsNested(variable) ? "_CCBM(" : "_CBMEM(") + variable.id + "," + Quote(names[i]) + ")";
                    }
                    throw LFFormsExceptionFactory.Current.NewException(FormsErrorCode.VARIABLE_NOT_EXIST, node.Name)
                        .AddDataToError("Variable", node.Name, "Formula", _Expression);
                }
                variable = next;
            }
            _Referenced[variable.id] = variable;
            cf_fields field = _FormId == 0 ? null
                : variable.cf_bp_dataset.SelectMany(d => d.cf_fields).FirstOrDefault(f => f.form_id == _FormId);
            return field != null ? Library + "_FLD(" + field.field_id + ")" : Library + "_MEMB(" + variable.id + ")";
        }

        public string VisitFunction(FunctionNode node)
        {
            string name = node.Name.ToUpperInvariant();
            FunctionLibrary.Current.CheckCall(name, node.Arguments.Count, _Expression);
            return Library + name + "(" + string.Join(",", node.Arguments.Select(a => a.Accept(this))) + ")";
        }

        public string VisitUnary(UnaryNode node)
        {
            string operand = node.Operand.Accept(this);
            return node.Operator == "+" ? operand : Library + (node.Operator == "-" ? "_NEG(" : "_PCT(") + operand + ")";
        }

        public string VisitBinary(BinaryNode node)
        {
            return Library + FunctionLibrary.OperatorFunctions[node.Operator] + "(" + node.Left.Accept(this) + "," + node.Right.Accept(this) + ")";
        }

        // The variable named so inside the group variable parent; at the top, a top-level variable first. Case is ignored where no name matches exactly.
        private member FindMember(string name, member parent)
        {
            IEnumerable<member> candidates = _Members.Where(m => string.Equals(m.name, name, StringComparison.OrdinalIgnoreCase));
            if (parent != null)
            {
                candidates = candidates.Where(m => parent.entity_associated_id != null && m.parent_entity_id == parent.entity_associated_id);
            }
            return candidates.OrderBy(m => m.name == name ? 0 : 1).ThenBy(m => IsNested(m) ? 1 : 0).FirstOrDefault();
        }

        // Whether the variable is inside a group variable (a group or a table) of the process.
        private bool IsNested(member variable)
        {
            return _Members.Any(g => g.entity_associated_id != null && g.entity_associated_id == variable.parent_entity_id);
        }

        private static string Quote(string text)
        {
            StringBuilder sb = new StringBuilder("'");
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': sb.Append(@"\\"); break;
                    case '\'': sb.Append(@"\'"); break;
                    case '\n': sb.Append(@"\n"); break;
                    case '\r': sb.Append(@"\r"); break;
                    case '\t': sb.Append(@"\t"); break;
                    default:
                        if (c < ' ' || c == '<' || c == '"')
                        {
                            sb.Append(@"\u").Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            return sb.Append('\'').ToString();
        }
    }
}
