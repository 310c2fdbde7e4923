/*
 * Turns a formula's text into a FormulaNode tree by recursive descent, keeping exactly one token
 * of lookahead in _Token and _Kind. Next reads that token from _Pos, and every parse method looks
 * at the current token and calls Next to consume it. Each level of precedence parses the level
 * above it, then loops over its own operators, so every binary operator groups to the left. A
 * syntax error reports the start of the token where parsing failed.
 */
using QuaraZo.CommonUtils.Exceptions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace QuaraZo.FormulaParser
{
    /// <summary>
    /// Reads a formula into a tree of <see cref="FormulaNode"/>: an Excel-like expression that may start with
    /// '=' ("=SUM(Table.Amount) * 1.1", "=IF(Total &gt; 100, \"big\", \"small\")"), or a parsed expression as
    /// the generator writes it ("LF.f._MUL(LF.f.SUM(LF.f._MEMB(12)),LF.f._BN(1.1))"). Texts are written in
    /// double quotes (a quote doubled inside) or in single quotes (with backslash escapes).
    /// Precedence, lowest first: comparisons, &amp;, + -, * /, ^, sign, %.
    /// </summary>
    public class FormulaExpressionParser
    {
        /// <summary>
        /// \G anchors the match at the given start position, so this reads "12", "12.", ".5" or
        /// "1e3" there and nothing further on; a sign is never part of a number because signs are
        /// unary operators.
        /// </summary>
        private static readonly Regex NumberPattern = new Regex(@"\G(\d+(\.\d*)?|\.\d+)([eE][-+]?\d+)?", RegexOptions.Compiled);
        /// <summary>
        /// Two-character operators come first: the scan takes the first match, so "&lt;=" must be
        /// tried before "&lt;" and "=" would split it.
        /// </summary>
        private static readonly string[] Operators = { "<=", ">=", "<>", "<", ">", "=", "+", "-", "*", "/", "^", "&", "%", "(", ")", "," };

        private readonly string _Text;
        private int _Pos;
        private int _TokenStart;
        /// <summary>
        /// Stays on the previous token's value once the kind is End, so it is read only together
        /// with _Kind.
        /// </summary>
        private object _Token;      // a number (double); a text, a name or an operator (string)
        private TokenKind _Kind;

        private enum TokenKind { End, Number, Text, Name, Operator }

        private FormulaExpressionParser(string text)
        {
            _Text = text;
        }

        /// <summary>
        /// Parses <paramref name="expression"/>; throws <see cref="LFFormsException"/> with
        /// <see cref="FormsErrorCode.FormulaSyntaxError"/> where it is not a well-formed formula.
        /// </summary>
        public static FormulaNode Parse(string expression)
        {
            // A null or blank expression becomes "", so the first token is End and ParsePrimary
            // throws at position 0.
            string text = (expression ?? "").Trim();
            FormulaExpressionParser parser = new FormulaExpressionParser(text);
            if (text.StartsWith("=", StringComparison.Ordinal))
            {
                parser._Pos = 1;
            }
            // Primes the lookahead; the parse methods below expect the current token to be loaded
            // already.
            parser.Next();
            FormulaNode node = parser.ParseComparison();
            // Leftover input is an error, so "1 2" fails at the position of "2".
            if (parser._Kind != TokenKind.End)
            {
                throw parser.Error();
            }
            return node;
        }

        internal static LFFormsException SyntaxError(string expression, int position)
        {
            return LFFormsExceptionFactory.Current.NewException(FormsErrorCode.FormulaSyntaxError, expression, position)
                .AddDataToError("Formula", expression, "Position", position);
        }

        private LFFormsException Error()
        {
            return SyntaxError(_Text, _TokenStart);
        }

        private bool IsOperator(string op)
        {
            return _Kind == TokenKind.Operator && (string)_Token == op;
        }

        private FormulaNode ParseComparison()
        {
            FormulaNode left = ParseConcatenation();
            // Comparisons chain left to right: "1<2=TRUE" is (1<2)=TRUE.
            while (IsOperator("=") || IsOperator("<>") || IsOperator("<") || IsOperator("<=") || IsOperator(">") || IsOperator(">="))
            {
                string op = (string)_Token;
                Next();
                left = new BinaryNode { Operator = op, Left = left, Right = ParseConcatenation() };
            }
            return left;
        }

        private FormulaNode ParseConcatenation()
        {
            FormulaNode left = ParseAdditive();
            while (IsOperator("&"))
            {
                Next();
                left = new BinaryNode { Operator = "&", Left = left, Right = ParseAdditive() };
            }
            return left;
        }

        private FormulaNode ParseAdditive()
        {
            FormulaNode left = ParseTerm();
            while (IsOperator("+") || IsOperator("-"))
            {
                string op = (string)_Token;
                Next();
                left = new BinaryNode { Operator = op, Left = left, Right = ParseTerm() };
            }
            return left;
        }

        private FormulaNode ParseTerm()
        {
            FormulaNode left = ParsePower();
            while (IsOperator("*") || IsOperator("/"))
            {
                string op = (string)_Token;
                Next();
                left = new BinaryNode { Operator = op, Left = left, Right = ParsePower() };
            }
            return left;
        }

        private FormulaNode ParsePower()
        {
            FormulaNode left = ParseUnary();
            // Power sits above the sign, so "-2^2" is (-2)^2 = 4, and "2^3^2" groups to the left
            // as (2^3)^2 = 64.
            while (IsOperator("^"))
            {
                Next();
                left = new BinaryNode { Operator = "^", Left = left, Right = ParseUnary() };
            }
            return left;
        }

        private FormulaNode ParseUnary()
        {
            // Signs nest by recursion ("--5" is -(-5)), and the operand is parsed first, including
            // any percent, so "-50%" is -(50%).
            if (IsOperator("-") || IsOperator("+"))
            {
                string op = (string)_Token;
                Next();
                return new UnaryNode { Operator = op, Operand = ParseUnary() };
            }
            FormulaNode node = ParsePrimary();
            // Percent is postfix and may repeat: "50%%" is (50%)%.
            while (IsOperator("%"))
            {
                Next();
                node = new UnaryNode { Operator = "%", Operand = node };
            }
            return node;
        }

        private FormulaNode ParsePrimary()
        {
            FormulaNode node;
            switch (_Kind)
            {
                case TokenKind.Number:
                case TokenKind.Text:
                    node = new LiteralNode { Value = _Token };
                    Next();
                    return node;
                case TokenKind.Name:
                    string name = (string)_Token;
                    Next();
                    // A name directly followed by "(" is a call; "NOW()" gives an empty argument
                    // list, and each argument is parsed from the lowest level, so comparisons are
                    // allowed inside.
                    if (IsOperator("("))
                    {
                        Next();
                        List<FormulaNode> args = new List<FormulaNode>();
                        if (!IsOperator(")"))
                        {
                            args.Add(ParseComparison());
                            while (IsOperator(","))
                            {
                                Next();
                                args.Add(ParseComparison());
                            }
                        }
                        Expect(")");
                        return new FunctionNode { Name = name, Arguments = args };
                    }
                    // TRUE and FALSE are literals in any case only when no "(" follows, so
                    // "true()" is still a function call.
                    if (string.Equals(name, "TRUE", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "FALSE", StringComparison.OrdinalIgnoreCase))
                    {
                        return new LiteralNode { Value = string.Equals(name, "TRUE", StringComparison.OrdinalIgnoreCase) };
                    }
                    // A dotted name stays whole here, as "Table.Amount".
                    return new ReferenceNode { Name = name };
                default:
                    // Only a parenthesized expression is left; an operator or the end in this
                    // place fails at its position.
                    if (IsOperator("("))
                    {
                        Next();
                        node = ParseComparison();
                        Expect(")");
                        return node;
                    }
                    throw Error();
            }
        }

        private void Expect(string op)
        {
            if (!IsOperator(op))
            {
                throw Error();
            }
            Next();
        }

        private void Next()
        {
            while (_Pos < _Text.Length && char.IsWhiteSpace(_Text[_Pos]))
            {
                _Pos++;
            }
            // Marks the token's start after the whitespace, so an error points at the token
            // itself.
            _TokenStart = _Pos;
            if (_Pos >= _Text.Length)
            {
                _Kind = TokenKind.End;
                return;
            }
            char c = _Text[_Pos];
            Match number = NumberPattern.Match(_Text, _Pos);
            if (number.Success && (char.IsDigit(c) || c == '.'))
            {
                _Kind = TokenKind.Number;
                // The invariant culture makes "." the decimal point whatever the server's locale.
                _Token = double.Parse(number.Value, CultureInfo.InvariantCulture);
                _Pos += number.Length;
            }
            else if (c == '"' || c == '\'')
            {
                _Kind = TokenKind.Text;
                _Token = ReadText(c);
            }
            else if (char.IsLetter(c) || c == '_')
            {
                int start = _Pos;
                // Dots and digits continue a name, so "Table.Amount2" is one token.
                while (_Pos < _Text.Length && (char.IsLetterOrDigit(_Text[_Pos]) || _Text[_Pos] == '_' || _Text[_Pos] == '.'))
                {
                    _Pos++;
                }
                _Kind = TokenKind.Name;
                // Trailing dots are dropped and _Pos moves back to just after the kept text, so
                // the dots are read again: "Total." gives the name "Total", then "." matches
                // nothing and fails at position 5.
                _Token = _Text.Substring(start, _Pos - start).TrimEnd('.');
                _Pos = start + ((string)_Token).Length;
            }
            else
            {
                foreach (string op in Operators)
                {
                    // This compares at most op.Length characters, and fewer remain at the end of
                    // the text, so a final "<" never matches "<=".
                    if (string.CompareOrdinal(_Text, _Pos, op, 0, op.Length) == 0)
                    {
                        _Kind = TokenKind.Operator;
                        _Token = op;
                        _Pos += op.Length;
                        return;
                    }
                }
                // A character that starts no token, such as "#", fails here.
                throw Error();
            }
        }

        // A text in double quotes ("" is a quote) or in single quotes (backslash escapes, as the generator writes them).
        private string ReadText(char quote)
        {
            StringBuilder sb = new StringBuilder();
            // Skips the opening quote; _TokenStart still points at it, so an unclosed text is
            // reported at its opening quote.
            _Pos++;
            while (_Pos < _Text.Length)
            {
                char c = _Text[_Pos++];
                if (c == quote)
                {
                    // Inside double quotes a doubled quote is one quote: "say ""hi""" reads as say
                    // "hi".
                    if (quote == '"' && _Pos < _Text.Length && _Text[_Pos] == '"')
                    {
                        sb.Append('"');
                        _Pos++;
                        continue;
                    }
                    return sb.ToString();
                }
                if (quote == '\'' && c == '\\' && _Pos < _Text.Length)
                {
                    char e = _Text[_Pos++];
                    if (e == 'u' && _Pos + 4 <= _Text.Length)
                    {
                        sb.Append((char)Convert.ToInt32(_Text.Substring(_Pos, 4), 16));
                        _Pos += 4;
                    }
                    else
                    {
                        // Any other escaped character stands for itself, so \' gives ' and \\
                        // gives \.
                        sb.Append(e == 'n' ? '\n' : e == 'r' ? '\r' : e == 't' ? '\t' : e);
                    }
                    continue;
                }
                sb.Append(c);
            }
            // The text ended before the closing quote.
            throw Error();
        }
    }
}
