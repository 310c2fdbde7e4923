// Stand-in for SQL Server: no SQL Server can be had on these machines, and no Entity Framework 6 provider
// exists for a database that loads on both x86 and Arm here, so EF's command trees are evaluated over
// in-memory tables. This file evaluates the raw T-SQL text that the code sends (ExecuteStoreQuery,
// ExecuteStoreCommand) over the same tables, parsed with T-SQL's own parser (ScriptDom): the forms those
// statements use: SELECT with a select list of columns (aliased by name or string), *, literals, CAST/CONVERT/
// TRY_CONVERT, and aggregates over all the rows (no GROUP BY); FROM
// tables, inner and left joins and subqueries; WHERE with comparisons, AND, OR, NOT, IS NULL, IN lists and
// @name parameters; TOP, DISTINCT, ORDER BY, UNION [ALL]; and UPDATE ... SET ... WHERE. Columns are returned
// by name, as EF's materializer reads them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    internal sealed class SqlText
    {
        private readonly InMemoryDatabase _db;
        private readonly IDictionary<string, object> _parameters;
        private readonly UndoLog _undo;

        /// <summary>The rows an aggregate of the select list being evaluated runs over.</summary>
        private List<Frame[]> _group;

        public SqlText(InMemoryDatabase db, IDictionary<string, object> parameters, UndoLog undo)
        {
            _db = db;
            _parameters = parameters;
            _undo = undo;
        }

        /// <summary>The one statement of a command's text.</summary>
        public static TSqlStatement Parse(string text)
        {
            var fragment = new TSql160Parser(true).Parse(new StringReader(text), out var errors);
            if (errors.Count > 0) throw new StandInException($"Incorrect syntax: {errors[0].Message} (line {errors[0].Line}).");
            var statements = ((TSqlScript)fragment).Batches.SelectMany(b => b.Statements).ToList();
            // SQL Server runs a batch of many statements in one command; this stub throws unless
            // the text holds exactly one statement.
            if (statements.Count != 1) throw new NotSupportedException("SQL Server stand-in: a command of one statement is evaluated, not " + statements.Count + ".");
            return statements[0];
        }

        public static bool Writes(TSqlStatement statement) => statement is UpdateStatement;

        public Result Execute(TSqlStatement statement)
        {
            // Only SELECT without INTO and UPDATE are evaluated here. SELECT ... INTO, INSERT,
            // DELETE and every other statement throw, though SQL Server runs them.
            switch (statement)
            {
                case SelectStatement select when select.Into == null:
                    var query = Query(select.QueryExpression);
                    return new Result(query.Names, query.Types, query.Rows, -1);
                case UpdateStatement update: return Update(update.UpdateSpecification);
                default: throw Unsupported(statement);
            }
        }

        private static NotSupportedException Unsupported(TSqlFragment fragment) =>
            new NotSupportedException($"SQL Server stand-in: {fragment.GetType().Name} is not evaluated in raw SQL.");

        // ---- Sources: a row of a FROM clause is a frame for each table (or subquery) it joins ----------------

        private sealed class Frame
        {
            public string Alias;
            public string[] Names;
            public object[] Values;
        }

        private sealed class Source
        {
            public string Alias;
            public string[] Names;
            public List<object[]> Rows;
        }

        private sealed class Relation
        {
            public string[] Names;
            public Type[] Types;
            public List<object[]> Rows;
        }

        private Table TableOf(SchemaObjectName name) =>
            _db.TableNamed((name.SchemaIdentifier?.Value ?? "dbo") + "." + name.BaseIdentifier.Value);

        private Source SourceOf(TableReference reference)
        {
            switch (reference)
            {
                case NamedTableReference named:
                    var table = TableOf(named.SchemaObject);
                    return new Source { Alias = named.Alias?.Value ?? named.SchemaObject.BaseIdentifier.Value, Names = table.Shape.Names, Rows = table.Rows.Select(r => r.Values).ToList() };
                case QueryDerivedTable derived:
                    var result = Query(derived.QueryExpression);
                    return new Source { Alias = derived.Alias?.Value, Names = result.Names, Rows = result.Rows };
                default: throw Unsupported(reference);
            }
        }

        private static List<Frame[]> Scan(Source source) =>
            source.Rows.Select(r => new[] { new Frame { Alias = source.Alias, Names = source.Names, Values = r } }).ToList();

        private List<Frame[]> From(TableReference reference)
        {
            switch (reference)
            {
                case QualifiedJoin join:
                    var left = From(join.FirstTableReference);
                    var right = From(join.SecondTableReference);
                    var rows = new List<Frame[]>();
                    foreach (var l in left)
                    {
                        var matched = false;
                        foreach (var r in right)
                        {
                            var joined = l.Concat(r).ToArray();
                            if (!Test(join.SearchCondition, joined)) continue;
                            rows.Add(joined);
                            matched = true;
                        }
                        if (!matched && join.QualifiedJoinType == QualifiedJoinType.LeftOuter)
                            rows.Add(l.Concat(right.FirstOrDefault()?.Select(f => new Frame { Alias = f.Alias, Names = f.Names, Values = new object[f.Names.Length] })
                                ?? Enumerable.Empty<Frame>()).ToArray());
                        else if (join.QualifiedJoinType != QualifiedJoinType.Inner && join.QualifiedJoinType != QualifiedJoinType.LeftOuter)
                            throw Unsupported(join);
                    }
                    return rows;
                // Only CROSS JOIN is taken among the unqualified joins; CROSS APPLY and OUTER
                // APPLY, which SQL Server supports, throw here.
                case UnqualifiedJoin cross when cross.UnqualifiedJoinType == UnqualifiedJoinType.CrossJoin:
                    var second = From(cross.SecondTableReference);
                    return From(cross.FirstTableReference).SelectMany(l => second.Select(r => l.Concat(r).ToArray())).ToList();
                case JoinParenthesisTableReference parenthesis: return From(parenthesis.Join);
                default: return Scan(SourceOf(reference));
            }
        }

        // ---- Queries ---------------------------------------------------------------------------------------

        private Relation Query(QueryExpression query)
        {
            switch (query)
            {
                case QuerySpecification specification: return Select(specification);
                case QueryParenthesisExpression parenthesis: return Query(parenthesis.QueryExpression);
                // Only UNION and UNION ALL are combined; EXCEPT and INTERSECT, which SQL Server
                // supports, throw here.
                case BinaryQueryExpression union when union.BinaryQueryExpressionType == BinaryQueryExpressionType.Union:
                    var first = Query(union.FirstQueryExpression);
                    var rows = first.Rows.Concat(Query(union.SecondQueryExpression).Rows);
                    if (!union.All) rows = Distinct(rows);
                    var result = new Relation { Names = first.Names, Rows = rows.ToList() };
                    if (union.OrderByClause != null)
                    {
                        var output = result.Rows.Select(r => new[] { new Frame { Names = result.Names, Values = r } }).ToList();
                        result.Rows = Order(union.OrderByClause, output, output).Select(o => o[0].Values).ToList();
                    }
                    // Column types come from the first non-null value in each column, so a column
                    // that holds only nulls is typed object. SQL Server instead types each column
                    // from its declared or derived type.
                    result.Types = TypesOf(result.Names, result.Rows);
                    return result;
                default: throw Unsupported(query);
            }
        }

        private static IEnumerable<object[]> Distinct(IEnumerable<object[]> rows) =>
            rows.Distinct(new RowComparer());

        private Relation Select(QuerySpecification query)
        {
            // SQL Server evaluates GROUP BY and HAVING; this stub throws on either, so aggregates
            // only ever run over all the rows as one group.
            if (query.GroupByClause != null || query.HavingClause != null) throw Unsupported(query.GroupByClause ?? (TSqlFragment)query.HavingClause);
            var sources = query.FromClause == null ? new List<Frame[]> { new Frame[0] }
                : query.FromClause.TableReferences.Select(From).Aggregate((a, b) => a.SelectMany(l => b.Select(r => l.Concat(r).ToArray())).ToList());
            if (query.WhereClause != null) sources = sources.Where(s => Test(query.WhereClause.SearchCondition, s)).ToList();

            var names = new List<string>();
            var columns = new List<Func<Frame[], object>>();
            var sample = sources.FirstOrDefault();
            foreach (var element in query.SelectElements)
            {
                switch (element)
                {
                    case SelectStarExpression star:
                        var qualifier = star.Qualifier?.Identifiers.Last().Value;
                        var frames = sample ?? StarFrames(query);
                        for (var f = 0; f < frames.Length; f++)
                        {
                            if (qualifier != null && !string.Equals(frames[f].Alias, qualifier, StringComparison.OrdinalIgnoreCase)) continue;
                            for (var c = 0; c < frames[f].Names.Length; c++)
                            {
                                int frame = f, column = c;
                                names.Add(frames[f].Names[c]);
                                columns.Add(s => s[frame].Values[column]);
                            }
                        }
                        break;
                    case SelectScalarExpression scalar:
                        names.Add(scalar.ColumnName?.Identifier?.Value ?? (scalar.ColumnName?.ValueExpression as StringLiteral)?.Value
                            ?? (scalar.Expression as ColumnReferenceExpression)?.MultiPartIdentifier.Identifiers.Last().Value ?? "");
                        columns.Add(s => Eval(scalar.Expression, s));
                        break;
                    default: throw Unsupported(element);
                }
            }

            // A select list of aggregates (COUNT, SUM, MIN, MAX, AVG) without GROUP BY: one row over all the rows.
            if (query.SelectElements.OfType<SelectScalarExpression>().Any(e => IsAggregate(e.Expression)))
            {
                _group = sources;
                var values = columns.Select(c => c(sources.FirstOrDefault() ?? new Frame[0])).ToArray();
                _group = null;
                return new Relation { Names = names.ToArray(), Rows = new List<object[]> { values }, Types = TypesOf(names.ToArray(), new List<object[]> { values }) };
            }
            var output = sources.Select(s => new[] { new Frame { Names = names.ToArray(), Values = columns.Select(c => c(s)).ToArray() } }).ToList();
            var pairs = sources.Zip(output, (s, o) => new { s, o }).ToList();
            if (query.UniqueRowFilter == UniqueRowFilter.Distinct)
                pairs = pairs.GroupBy(p => p.o[0].Values, new RowComparer()).Select(g => g.First()).ToList();
            if (query.OrderByClause != null)
            {
                var ordered = Order(query.OrderByClause, pairs.Select(p => p.s).ToList(), pairs.Select(p => p.o).ToList());
                pairs = ordered.Select(o => pairs.First(p => p.o == o)).ToList();
            }
            if (query.TopRowFilter != null)
            {
                // TOP ... PERCENT and TOP ... WITH TIES throw here, though SQL Server supports
                // both.
                if (query.TopRowFilter.Percent || query.TopRowFilter.WithTies) throw Unsupported(query.TopRowFilter);
                pairs = pairs.Take(Convert.ToInt32(Eval(query.TopRowFilter.Expression, new Frame[0]))).ToList();
            }
            var rows = pairs.Select(p => p.o[0].Values).ToList();
            return new Relation { Names = names.ToArray(), Rows = rows, Types = TypesOf(names.ToArray(), rows) };
        }

        /// <summary>The frames of the FROM clause with no row, to name the columns of * over no rows.</summary>
        private Frame[] StarFrames(QuerySpecification query) =>
            query.FromClause.TableReferences.SelectMany(Leaves).Select(SourceOf)
                .Select(s => new Frame { Alias = s.Alias, Names = s.Names, Values = new object[s.Names.Length] }).ToArray();

        private static IEnumerable<TableReference> Leaves(TableReference reference) =>
            reference is JoinTableReference join ? Leaves(join.FirstTableReference).Concat(Leaves(join.SecondTableReference))
            : reference is JoinParenthesisTableReference parenthesis ? Leaves(parenthesis.Join)
            : new[] { reference };

        /// <summary>The CLR type of each output column, as its values have it.</summary>
        private static Type[] TypesOf(string[] names, List<object[]> rows) =>
            names.Select((_, i) => rows.Select(r => r[i]).FirstOrDefault(v => v != null)?.GetType() ?? typeof(object)).ToArray();

        /// <summary>ORDER BY over the rows: a name of the select list orders by that output column, else the
        /// expression is evaluated over the source row.</summary>
        private List<Frame[]> Order(OrderByClause orderBy, List<Frame[]> sources, List<Frame[]> outputs)
        {
            var keys = outputs.Select((o, i) => orderBy.OrderByElements.Select(e =>
                e.Expression is ColumnReferenceExpression c && c.MultiPartIdentifier.Count == 1 && TryColumn(o, null, c.MultiPartIdentifier.Identifiers[0].Value, out var value)
                    ? value : Eval(e.Expression, sources[i])).ToArray()).ToList();
            var indexes = Enumerable.Range(0, outputs.Count).ToList();
            indexes.Sort((a, b) =>
            {
                for (var k = 0; k < orderBy.OrderByElements.Count; k++)
                {
                    var c = Values.Compare(keys[a][k], keys[b][k]);
                    if (c != 0) return orderBy.OrderByElements[k].SortOrder == SortOrder.Descending ? -c : c;
                }
                // Rows with equal keys keep their input order here, while SQL Server leaves the
                // order of ties undefined.
                return a.CompareTo(b);
            });
            return indexes.Select(i => outputs[i]).ToList();
        }

        // ---- UPDATE ----------------------------------------------------------------------------------------

        private Result Update(UpdateSpecification update)
        {
            // UPDATE with FROM, TOP or OUTPUT throws here, though SQL Server accepts all three.
            if (update.FromClause != null || update.TopRowFilter != null || update.OutputClause != null || !(update.Target is NamedTableReference target))
                throw Unsupported(update);
            var table = TableOf(target.SchemaObject);
            var alias = target.Alias?.Value ?? target.SchemaObject.BaseIdentifier.Value;
            var matching = table.Rows.Where(r => update.WhereClause == null
                || Test(update.WhereClause.SearchCondition, new[] { new Frame { Alias = alias, Names = table.Shape.Names, Values = r.Values } })).ToList();
            foreach (var old in matching)
            {
                var frames = new[] { new Frame { Alias = alias, Names = table.Shape.Names, Values = old.Values } };
                var values = (object[])old.Values.Clone();
                foreach (var clause in update.SetClauses)
                {
                    // Compound assignments such as SET x += 1 throw here, though SQL Server
                    // accepts them.
                    if (!(clause is AssignmentSetClause set) || set.Column == null || set.AssignmentKind != AssignmentKind.Equals) throw Unsupported(clause);
                    var i = table.Shape.Ordinal(set.Column.MultiPartIdentifier.Identifiers.Last().Value);
                    values[i] = table.Columns[i].Store(Eval(set.NewValue, frames));
                }
                for (var i = 0; i < values.Length; i++)
                    if (table.Columns[i].IsRowVersion) values[i] = _db.NextRowVersion();
                var row = new Row(table.Shape, values);
                table.Replace(old, row);
                _undo?.Updated(table, old, row);
            }
            return new Result(new string[0], new Type[0], new List<object[]>(), matching.Count);
        }

        // ---- Expressions -----------------------------------------------------------------------------------

        private static bool TryColumn(Frame[] frames, string alias, string name, out object value)
        {
            foreach (var frame in frames)
            {
                if (alias != null && !string.Equals(frame.Alias, alias, StringComparison.OrdinalIgnoreCase)) continue;
                var i = Array.FindIndex(frame.Names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
                if (i < 0) continue;
                value = frame.Values[i];
                return true;
            }
            value = null;
            return false;
        }

        private object Eval(ScalarExpression expression, Frame[] frames)
        {
            switch (expression)
            {
                case ColumnReferenceExpression column when column.ColumnType == ColumnType.Regular:
                    var parts = column.MultiPartIdentifier.Identifiers;
                    var alias = parts.Count > 1 ? parts[parts.Count - 2].Value : null;
                    return TryColumn(frames, alias, parts.Last().Value, out var value) ? value
                        : throw new StandInException($"Invalid column name '{string.Join(".", parts.Select(p => p.Value))}'.");
                case VariableReference variable:
                    return _parameters.TryGetValue(variable.Name.TrimStart('@'), out var parameter) ? parameter
                        : throw new StandInException($"Must declare the scalar variable \"{variable.Name}\".");
                case NullLiteral _: return null;
                // An integer literal outside the int range becomes a long here, whereas SQL Server
                // types it as numeric (decimal).
                case IntegerLiteral integer: return long.TryParse(integer.Value, out var n) && n <= int.MaxValue && n >= int.MinValue ? (object)(int)n : n;
                case NumericLiteral numeric: return decimal.Parse(numeric.Value, System.Globalization.CultureInfo.InvariantCulture);
                case StringLiteral text: return text.Value;
                case ParenthesisExpression parenthesis: return Eval(parenthesis.Expression, frames);
                case UnaryExpression unary when unary.UnaryExpressionType == UnaryExpressionType.Negative:
                    var operand = Eval(unary.Expression, frames);
                    // Negation always yields a decimal here, so -5 is a decimal rather than the
                    // int that SQL Server gives.
                    return operand == null ? null : (object)(-Convert.ToDecimal(operand));
                case FunctionCall aggregate when IsAggregate(aggregate):
                    if (_group == null) throw new StandInException($"An aggregate ({aggregate.FunctionName.Value}) is evaluated only in a select list.");
                    var group = _group;
                    _group = null;
                    var counted = aggregate.Parameters.Count == 1 && aggregate.Parameters[0] is ColumnReferenceExpression star && star.ColumnType == ColumnType.Wildcard
                        ? group.Select(_ => (object)1).ToList()
                        : group.Select(f => Eval(aggregate.Parameters[0], f)).Where(v => v != null).ToList();
                    _group = group;
                    if (aggregate.UniqueRowFilter == UniqueRowFilter.Distinct) counted = counted.Distinct(Values.Comparer).ToList();
                    switch (aggregate.FunctionName.Value.ToUpperInvariant())
                    {
                        case "COUNT": return counted.Count;
                        case "MIN": return counted.OrderBy(v => v, Comparer<object>.Create(Values.Compare)).FirstOrDefault();
                        case "MAX": return counted.OrderByDescending(v => v, Comparer<object>.Create(Values.Compare)).FirstOrDefault();
                        default:
                            if (counted.Count == 0) return null;
                            var sum = counted.Sum(v => Convert.ToDecimal(v));
                            var total = aggregate.FunctionName.Value.ToUpperInvariant() == "AVG" ? sum / counted.Count : sum;
                            // The result takes the CLR type of the first value here. SQL Server
                            // widens SUM and AVG over tinyint and smallint to int, and over
                            // decimal it raises the precision.
                            return Values.Convert(total, counted[0].GetType());
                    }
                case TryConvertCall tryConvert:
                    try
                    {
                        return Values.Convert(Eval(tryConvert.Parameter, frames), ClrTypeOf(tryConvert.DataType));
                    }
                    catch (Exception e) when (e is FormatException || e is OverflowException || e is InvalidCastException)
                    {
                        return null;
                    }
                case ConvertCall convert: return Values.Convert(Eval(convert.Parameter, frames), ClrTypeOf(convert.DataType));
                case CastCall cast: return Values.Convert(Eval(cast.Parameter, frames), ClrTypeOf(cast.DataType));
                case ScalarSubquery subquery:
                    var result = Query(subquery.QueryExpression);
                    // A scalar subquery that returns more than one row makes SQL Server raise an
                    // error; this stub takes the first column of the first row instead.
                    return result.Rows.Count == 0 ? null : result.Rows[0][0];
                default: throw Unsupported(expression);
            }
        }

        private static readonly string[] Aggregates = { "COUNT", "SUM", "MIN", "MAX", "AVG" };

        private static bool IsAggregate(ScalarExpression expression) =>
            expression is FunctionCall call ? Aggregates.Contains(call.FunctionName.Value.ToUpperInvariant())
            : expression is ParenthesisExpression parenthesis && IsAggregate(parenthesis.Expression);

        /// <summary>The CLR type of a T-SQL data type (CAST, CONVERT, TRY_CONVERT).</summary>
        private static Type ClrTypeOf(DataTypeReference type)
        {
            switch ((type as SqlDataTypeReference)?.SqlDataTypeOption)
            {
                case SqlDataTypeOption.BigInt: return typeof(long);
                case SqlDataTypeOption.Int: return typeof(int);
                case SqlDataTypeOption.SmallInt: return typeof(short);
                case SqlDataTypeOption.TinyInt: return typeof(byte);
                case SqlDataTypeOption.Bit: return typeof(bool);
                case SqlDataTypeOption.Decimal: case SqlDataTypeOption.Numeric: case SqlDataTypeOption.Money: return typeof(decimal);
                case SqlDataTypeOption.Float: return typeof(double);
                case SqlDataTypeOption.Real: return typeof(float);
                case SqlDataTypeOption.Char: case SqlDataTypeOption.VarChar: case SqlDataTypeOption.NChar: case SqlDataTypeOption.NVarChar: return typeof(string);
                case SqlDataTypeOption.Date: case SqlDataTypeOption.DateTime: case SqlDataTypeOption.DateTime2: case SqlDataTypeOption.SmallDateTime: return typeof(DateTime);
                case SqlDataTypeOption.UniqueIdentifier: return typeof(Guid);
                default: throw new NotSupportedException($"SQL Server stand-in: conversion to {type.Name.BaseIdentifier.Value} is not evaluated in raw SQL.");
            }
        }

        /// <summary>A search condition: true only where it holds (not where it is false or unknown).</summary>
        private bool Test(BooleanExpression condition, Frame[] frames) => Truth(condition, frames) == true;

        private bool? Truth(BooleanExpression condition, Frame[] frames)
        {
            switch (condition)
            {
                case BooleanParenthesisExpression parenthesis: return Truth(parenthesis.Expression, frames);
                case BooleanNotExpression negation: return !Truth(negation.Expression, frames);
                case BooleanBinaryExpression both when both.BinaryExpressionType == BooleanBinaryExpressionType.And:
                    var first = Truth(both.FirstExpression, frames);
                    if (first == false) return false;
                    var second = Truth(both.SecondExpression, frames);
                    return second == false ? false : first == true && second == true ? true : (bool?)null;
                case BooleanBinaryExpression anyOf:
                    var either = Truth(anyOf.FirstExpression, frames);
                    if (either == true) return true;
                    var other = Truth(anyOf.SecondExpression, frames);
                    return other == true ? true : either == false && other == false ? false : (bool?)null;
                case BooleanIsNullExpression isNull: return (Eval(isNull.Expression, frames) == null) != isNull.IsNot;
                case BooleanComparisonExpression comparison:
                    var x = Eval(comparison.FirstExpression, frames);
                    var y = Eval(comparison.SecondExpression, frames);
                    switch (comparison.ComparisonType)
                    {
                        case BooleanComparisonType.Equals: return (bool?)Values.Equal(x, y);
                        case BooleanComparisonType.NotEqualToBrackets:
                        case BooleanComparisonType.NotEqualToExclamation: return !(bool?)Values.Equal(x, y);
                        case BooleanComparisonType.LessThan: return (bool?)Values.Order(x, y, c => c < 0);
                        case BooleanComparisonType.LessThanOrEqualTo: return (bool?)Values.Order(x, y, c => c <= 0);
                        case BooleanComparisonType.GreaterThan: return (bool?)Values.Order(x, y, c => c > 0);
                        case BooleanComparisonType.GreaterThanOrEqualTo: return (bool?)Values.Order(x, y, c => c >= 0);
                        default: throw Unsupported(comparison);
                    }
                case InPredicate inPredicate:
                    var v = Eval(inPredicate.Expression, frames);
                    var candidates = inPredicate.Subquery != null
                        ? Query(inPredicate.Subquery.QueryExpression).Rows.Select(r => r[0])
                        : inPredicate.Values.Select(e => Eval(e, frames));
                    var found = candidates.Select(c => (bool?)Values.Equal(v, c)).ToList();
                    bool? isIn = found.Contains(true) ? true : found.Contains(null) ? (bool?)null : false;
                    return inPredicate.NotDefined ? !isIn : isIn;
                default: throw Unsupported(condition);
            }
        }

        private sealed class RowComparer : IEqualityComparer<object[]>
        {
            public bool Equals(object[] x, object[] y) => x.Length == y.Length && x.Zip(y, Values.SameValue).All(same => same);
            public int GetHashCode(object[] row) => row.Aggregate(17, (h, v) => h * 31 + Values.Hash(v));
        }
    }
}
