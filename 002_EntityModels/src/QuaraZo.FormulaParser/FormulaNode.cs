using System.Collections.Generic;

namespace QuaraZo.FormulaParser
{
    /// <summary>
    /// A node of a parsed formula. <see cref="FormulaExpressionParser"/> makes the tree; the generator
    /// (<see cref="FormulaGeneratorVisitor"/>) and the evaluator (<see cref="FormulaEvaluatorVisitor"/>) walk it.
    /// </summary>
    public abstract class FormulaNode
    {
        public abstract T Accept<T>(IFormulaVisitor<T> visitor);
    }

    /// <summary>
    /// Walks a formula tree, one method per kind of node.
    /// </summary>
    public interface IFormulaVisitor<T>
    {
        T VisitLiteral(LiteralNode node);
        T VisitReference(ReferenceNode node);
        T VisitFunction(FunctionNode node);
        T VisitUnary(UnaryNode node);
        T VisitBinary(BinaryNode node);
    }

    /// <summary>
    /// A number (<see cref="double"/>), a text (<see cref="string"/>) or TRUE/FALSE (<see cref="bool"/>).
    /// </summary>
    public class LiteralNode : FormulaNode
    {
        public object Value { get; set; }

        public override T Accept<T>(IFormulaVisitor<T> visitor) { return visitor.VisitLiteral(this); }
    }

    /// <summary>
    /// A variable by its name; a variable inside a group or table is named after it: "Table.Column".
    /// </summary>
    public class ReferenceNode : FormulaNode
    {
        public string Name { get; set; }

        public override T Accept<T>(IFormulaVisitor<T> visitor) { return visitor.VisitReference(this); }
    }

    /// <summary>
    /// A function call: "SUM(a, b)".
    /// </summary>
    public class FunctionNode : FormulaNode
    {
        public string Name { get; set; }
        public List<FormulaNode> Arguments { get; set; }

        public override T Accept<T>(IFormulaVisitor<T> visitor) { return visitor.VisitFunction(this); }
    }

    /// <summary>
    /// A sign ("-", "+") before its operand, or a percent ("%") after it.
    /// </summary>
    public class UnaryNode : FormulaNode
    {
        public string Operator { get; set; }
        public FormulaNode Operand { get; set; }

        public override T Accept<T>(IFormulaVisitor<T> visitor) { return visitor.VisitUnary(this); }
    }

    /// <summary>
    /// An operator between two operands: + - * / ^ &amp; = &lt;&gt; &lt; &lt;= &gt; &gt;=.
    /// </summary>
    public class BinaryNode : FormulaNode
    {
        public string Operator { get; set; }
        public FormulaNode Left { get; set; }
        public FormulaNode Right { get; set; }

        public override T Accept<T>(IFormulaVisitor<T> visitor) { return visitor.VisitBinary(this); }
    }
}
