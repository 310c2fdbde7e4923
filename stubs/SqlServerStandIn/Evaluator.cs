// Stand-in for SQL Server: no SQL Server can be had on these machines, and no Entity Framework 6 provider
// exists for a database that loads on both x86 and Arm here, so EF's command trees are evaluated over
// in-memory tables. This file evaluates the trees: queries (the plan compiler's flattened tree, evaluated
// as SQL Server would run the SQL made from it) and inserts, updates and deletes with their RETURNING rows.
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Linq;

namespace SqlServerStandIn
{
    /// <summary>
    /// Answers each EF command tree by walking it directly over the in-memory tables, where SQL
    /// Server would receive SQL text made from the tree and plan it. Execute sends the tree to the
    /// query, insert, update or delete path. Eval walks expressions recursively, with variables
    /// bound in an Env chain. Each write passes the table's own checks and is recorded in the undo
    /// log while a transaction is open. The comments below mark where this evaluation does less
    /// than, or other than, the real server.
    /// </summary>
    internal sealed class Evaluator
    {
        private readonly InMemoryDatabase _db;
        private readonly IDictionary<string, object> _parameters;
        private readonly UndoLog _undo;
        private readonly Dictionary<EdmType, RowShape> _shapes = new Dictionary<EdmType, RowShape>();

        public Evaluator(InMemoryDatabase db, IDictionary<string, object> parameters, UndoLog undo)
        {
            _db = db;
            _parameters = parameters;
            _undo = undo;
        }

        /// <summary>Variables in scope: an immutable chain, innermost first.</summary>
        private sealed class Env
        {
            public static readonly Env Empty = new Env(null, null, null);
            private readonly string _name;
            private readonly object _value;
            private readonly Env _next;

            private Env(string name, object value, Env next) { _name = name; _value = value; _next = next; }

            public Env Bind(string name, object value) => new Env(name, value, this);

            public object this[string name]
            {
                get
                {
                    for (var e = this; e != Empty; e = e._next)
                        if (e._name == name) return e._value;
                    throw new InvalidOperationException($"SQL Server stand-in: variable '{name}' is not bound.");
                }
            }
        }

        public Result Execute(DbCommandTree tree)
        {
            switch (tree)
            {
                case DbQueryCommandTree query: return Query(query);
                case DbInsertCommandTree insert: return Insert(insert);
                case DbUpdateCommandTree update: return Update(update);
                case DbDeleteCommandTree delete: return Delete(delete);
                // A stored procedure mapped in the model fails here with NotSupportedException,
                // whereas SQL Server would run it.
                case DbFunctionCommandTree function:
                    throw new NotSupportedException($"SQL Server stand-in: stored procedure {function.EdmFunction.FullName} is not evaluated.");
                default: throw new NotSupportedException($"SQL Server stand-in: {tree.CommandTreeKind} command trees are not evaluated.");
            }
        }

        // ---- Results ---------------------------------------------------------------------------------------

        private static Type ClrType(TypeUsage type) =>
            type.EdmType is PrimitiveType p ? p.ClrEquivalentType
            : throw new NotSupportedException($"SQL Server stand-in: a column of type {type.EdmType.FullName} cannot be returned.");

        /// <summary>Rows of a collection of records (or of scalars) laid out as the reader returns them.</summary>
        private static Result ResultOf(TypeUsage elementType, IEnumerable<object> elements, int recordsAffected)
        {
            var properties = elementType.EdmType is RowType row ? row.Properties.ToList() : null;
            var names = properties?.Select(p => p.Name).ToArray() ?? new[] { "C1" };
            var types = properties?.Select(p => ClrType(p.TypeUsage)).ToArray() ?? new[] { ClrType(elementType) };
            var rows = elements.Select(e => properties == null
                ? new[] { Values.Convert(e, types[0]) }
                : ((Row)e).Values.Select((v, i) => Values.Convert(v, types[i])).ToArray()).ToList();
            return new Result(names, types, rows, recordsAffected);
        }

        private Result Query(DbQueryCommandTree tree) =>
            ResultOf(((CollectionType)tree.Query.ResultType.EdmType).TypeUsage, List(tree.Query, Env.Empty), -1);

        // ---- Inserts, updates, deletes ----------------------------------------------------------------------

        private static EntitySetBase Target(DbModificationCommandTree tree) => ((DbScanExpression)tree.Target.Expression).Target;

        private static string ColumnName(DbSetClause clause) => ((DbPropertyExpression)clause.Property).Property.Name;

        /// <summary>The rows changed, as counted for EF's concurrency check, and the RETURNING values read back from them.</summary>
        private Result Returning(DbModificationCommandTree tree, DbExpression returning, List<Row> rows) =>
            returning == null
                ? new Result(new string[0], new Type[0], new List<object[]>(), rows.Count)
                : ResultOf(returning.ResultType, rows.Select(r => Eval(returning, Env.Empty.Bind(tree.Target.VariableName, r))), rows.Count);

        private Result Insert(DbInsertCommandTree tree)
        {
            var table = _db.TableFor(Target(tree));
            var values = new object[table.Columns.Length];
            foreach (DbSetClause clause in tree.SetClauses)
            {
                var i = table.Shape.Ordinal(ColumnName(clause));
                values[i] = table.Columns[i].Store(Eval(clause.Value, Env.Empty));
            }
            // A value that a set clause gave an identity column is overwritten without error by
            // the next identity here. SQL Server instead refuses an explicit value for an identity
            // column while IDENTITY_INSERT is off.
            for (var i = 0; i < values.Length; i++)
            {
                var column = table.Columns[i];
                if (column.IsRowVersion) values[i] = _db.NextRowVersion();
                else if (column.Identity) values[i] = table.NextIdentity(column);
            }
            var row = new Row(table.Shape, values);
            CheckReferences(Target(tree), row, "INSERT");
            table.Add(row);
            _undo?.Inserted(table, row);
            return Returning(tree, tree.Returning, new List<Row> { row });
        }

        private List<Row> Matching(DbModificationCommandTree tree, DbExpression predicate) =>
            Seek(Target(tree), tree.Target.VariableName, predicate, Env.Empty)
                .Where(r => IsTrue(Eval(predicate, Env.Empty.Bind(tree.Target.VariableName, r)))).Cast<Row>().ToList();

        private Result Update(DbUpdateCommandTree tree)
        {
            var table = _db.TableFor(Target(tree));
            var updated = new List<Row>();
            foreach (var old in Matching(tree, tree.Predicate))
            {
                var values = (object[])old.Values.Clone();
                var env = Env.Empty.Bind(tree.Target.VariableName, old);
                foreach (DbSetClause clause in tree.SetClauses)
                {
                    var i = table.Shape.Ordinal(ColumnName(clause));
                    values[i] = table.Columns[i].Store(Eval(clause.Value, env));
                }
                if (tree.SetClauses.Count > 0)
                    for (var i = 0; i < values.Length; i++)
                        if (table.Columns[i].IsRowVersion) values[i] = _db.NextRowVersion();
                var row = new Row(table.Shape, values);
                // Only the updated row's own foreign keys are checked. Unlike SQL Server, changing
                // the key columns of a row that other rows still refer to is neither refused nor
                // cascaded, so those dependents are left naming a row that no longer holds their
                // key.
                CheckReferences(Target(tree), row, "UPDATE");
                table.Replace(old, row);
                _undo?.Updated(table, old, row);
                updated.Add(row);
            }
            return Returning(tree, tree.Returning, updated);
        }

        /// <summary>DELETE: the rows that match, and with them their dependents under ON DELETE CASCADE;
        /// refused while other rows still refer to them.</summary>
        private Result Delete(DbDeleteCommandTree tree)
        {
            var deleted = Matching(tree, tree.Predicate);
            var doomed = new List<(EntitySetBase set, Row row)>();
            var seen = new HashSet<Row>();
            void Doom(EntitySetBase set, Row row)
            {
                if (!seen.Add(row)) return;
                doomed.Add((set, row));
                foreach (var fk in ForeignKey.Of(set.EntityContainer).Where(k => k.Principal == set && k.Cascade))
                    foreach (var dependent in Dependents(fk, row).ToList()) Doom(fk.Dependent, dependent);
            }
            foreach (var row in deleted) Doom(Target(tree), row);
            foreach (var (set, row) in doomed)
                foreach (var fk in ForeignKey.Of(set.EntityContainer).Where(k => k.Principal == set))
                    if (Dependents(fk, row).Any(d => !seen.Contains(d)))
                        throw new StandInException($"The DELETE statement conflicted with the REFERENCE constraint \"{fk.Name}\". The conflict occurred in table \"{_db.TableFor(fk.Dependent).Name}\".");
            foreach (var (set, row) in doomed)
            {
                var owner = _db.TableFor(set);
                owner.Remove(row);
                _undo?.Deleted(owner, row);
            }
            return Returning(tree, null, deleted);
        }

        private IEnumerable<Row> Dependents(ForeignKey fk, Row principal) =>
            _db.TableFor(fk.Dependent).Where(fk.DependentColumns, fk.PrincipalColumns.Select(c => principal[c]).ToArray());

        /// <summary>A row's foreign keys, when all their columns have values, name existing rows.</summary>
        private void CheckReferences(EntitySetBase set, Row row, string statement)
        {
            foreach (var fk in ForeignKey.Of(set.EntityContainer).Where(k => k.Dependent == set))
            {
                var key = fk.DependentColumns.Select(c => row[c]).ToArray();
                if (key.Contains(null) || _db.TableFor(fk.Principal).Where(fk.PrincipalColumns, key).Any()
                    || fk.Principal == set && fk.PrincipalColumns.Select(c => row[c]).SequenceEqual(key, Values.Comparer)) continue;
                throw new StandInException($"The {statement} statement conflicted with the FOREIGN KEY constraint \"{fk.Name}\". The conflict occurred in table \"{_db.TableFor(fk.Principal).Name}\".");
            }
        }

        // ---- Expressions ------------------------------------------------------------------------------------

        private static bool IsTrue(object predicate) => predicate is bool b && b;

        private List<object> List(DbExpression expression, Env env) => (List<object>)Eval(expression, env);

        private RowShape Shape(EdmType type)
        {
            if (!_shapes.TryGetValue(type, out var shape))
                _shapes[type] = shape = new RowShape(((StructuralType)type).Members.OfType<EdmProperty>().Select(p => p.Name));
            return shape;
        }

        /// <summary>The record type of a collection's elements (the rows a join, apply or group by yields).</summary>
        private RowShape ElementShape(DbExpression collection) => Shape(((CollectionType)collection.ResultType.EdmType).TypeUsage.EdmType);

        /// <summary>Evaluates an expression once for each element of a binding's input, the element bound to its variable.</summary>
        private IEnumerable<object> ForEach(DbExpressionBinding binding, DbExpression body, Env env) =>
            List(binding.Expression, env).Select(x => Eval(body, env.Bind(binding.VariableName, x)));

        private object Eval(DbExpression e, Env env)
        {
            switch (e.ExpressionKind)
            {
                case DbExpressionKind.Constant: return ((DbConstantExpression)e).Value;
                case DbExpressionKind.Null: return null;
                case DbExpressionKind.ParameterReference:
                    var name = ((DbParameterReferenceExpression)e).ParameterName;
                    return _parameters.TryGetValue(name, out var value) ? value
                        : throw new InvalidOperationException($"SQL Server stand-in: parameter '{name}' has no value.");
                case DbExpressionKind.VariableReference: return env[((DbVariableReferenceExpression)e).VariableName];
                case DbExpressionKind.Property:
                    var property = (DbPropertyExpression)e;
                    return Eval(property.Instance, env) is Row record ? record[property.Property.Name] : null;
                case DbExpressionKind.Scan: return _db.TableFor(((DbScanExpression)e).Target).Rows.Cast<object>().ToList();
                case DbExpressionKind.Filter:
                    var filter = (DbFilterExpression)e;
                    return FilterInput(filter, env).Where(x => IsTrue(Eval(filter.Predicate, env.Bind(filter.Input.VariableName, x)))).ToList();
                case DbExpressionKind.Project:
                    var project = (DbProjectExpression)e;
                    return ForEach(project.Input, project.Projection, env).ToList();
                case DbExpressionKind.NewInstance:
                    var arguments = ((DbNewInstanceExpression)e).Arguments.Select(a => Eval(a, env));
                    return e.ResultType.EdmType is CollectionType ? (object)arguments.ToList() : new Row(Shape(e.ResultType.EdmType), arguments.ToArray());

                case DbExpressionKind.Equals: return Values.Equal(Left(e, env), Right(e, env));
                case DbExpressionKind.NotEquals: return Not(Values.Equal(Left(e, env), Right(e, env)));
                case DbExpressionKind.LessThan: return Values.Order(Left(e, env), Right(e, env), c => c < 0);
                case DbExpressionKind.LessThanOrEquals: return Values.Order(Left(e, env), Right(e, env), c => c <= 0);
                case DbExpressionKind.GreaterThan: return Values.Order(Left(e, env), Right(e, env), c => c > 0);
                case DbExpressionKind.GreaterThanOrEquals: return Values.Order(Left(e, env), Right(e, env), c => c >= 0);
                case DbExpressionKind.And:
                    var and = Left(e, env);
                    if (and is false) return false;
                    var and2 = Right(e, env);
                    return and2 is false ? false : and == null || and2 == null ? null : (object)true;
                case DbExpressionKind.Or:
                    var or = Left(e, env);
                    if (or is true) return true;
                    var or2 = Right(e, env);
                    return or2 is true ? true : or == null || or2 == null ? null : (object)false;
                case DbExpressionKind.Not: return Not(Eval(((DbNotExpression)e).Argument, env));
                case DbExpressionKind.IsNull: return Eval(((DbIsNullExpression)e).Argument, env) == null;
                case DbExpressionKind.Like:
                    var like = (DbLikeExpression)e;
                    var text = Eval(like.Argument, env);
                    var pattern = Eval(like.Pattern, env);
                    return text == null || pattern == null ? null
                        : (object)Values.Like(Convert<string>(text), Convert<string>(pattern), (string)Eval(like.Escape, env));
                case DbExpressionKind.In:
                    var @in = (DbInExpression)e;
                    var item = Eval(@in.Item, env);
                    if (item == null) return null;
                    var list = @in.List.Select(x => Eval(x, env)).ToList();
                    return list.Any(x => Values.Equal(item, x) is true) ? true : list.Contains(null) ? null : (object)false;

                case DbExpressionKind.Plus:
                case DbExpressionKind.Minus:
                case DbExpressionKind.Multiply:
                case DbExpressionKind.Divide:
                case DbExpressionKind.Modulo:
                case DbExpressionKind.UnaryMinus:
                    var operands = ((DbArithmeticExpression)e).Arguments.Select(a => Eval(a, env)).ToList();
                    return Arithmetic(e.ExpressionKind, operands, ClrType(e.ResultType));
                case DbExpressionKind.Case:
                    var @case = (DbCaseExpression)e;
                    for (var i = 0; i < @case.When.Count; i++)
                        if (IsTrue(Eval(@case.When[i], env))) return Eval(@case.Then[i], env);
                    return Eval(@case.Else, env);
                case DbExpressionKind.Cast: return Values.Convert(Eval(((DbCastExpression)e).Argument, env), ClrType(e.ResultType));
                // TREAT yields its argument unchanged and never tests the type it names, whereas
                // the real operator gives NULL for an instance of another type.
                case DbExpressionKind.Treat: return Eval(((DbTreatExpression)e).Argument, env);
                // IS OF and IS OF ONLY ignore the type they name, so any non-NULL argument counts
                // as being of it. The real test is false for an instance of an unrelated type.
                case DbExpressionKind.IsOf:
                case DbExpressionKind.IsOfOnly: return Eval(((DbIsOfExpression)e).Argument, env) != null;
                // OfType ignores its type in the same way and keeps every non-NULL element, where
                // the real operator drops elements of other types.
                case DbExpressionKind.OfType:
                case DbExpressionKind.OfTypeOnly: return List(((DbOfTypeExpression)e).Argument, env).Where(x => x != null).ToList();
                case DbExpressionKind.Function: return Function((DbFunctionExpression)e, env);
                case DbExpressionKind.Lambda:
                    var lambda = (DbLambdaExpression)e;
                    var scope = env;
                    for (var i = 0; i < lambda.Arguments.Count; i++) scope = scope.Bind(lambda.Lambda.Variables[i].VariableName, Eval(lambda.Arguments[i], env));
                    return Eval(lambda.Lambda.Body, scope);

                case DbExpressionKind.InnerJoin:
                case DbExpressionKind.LeftOuterJoin:
                case DbExpressionKind.FullOuterJoin: return Join((DbJoinExpression)e, env);
                case DbExpressionKind.CrossJoin: return CrossJoin((DbCrossJoinExpression)e, env);
                case DbExpressionKind.CrossApply:
                case DbExpressionKind.OuterApply: return Apply((DbApplyExpression)e, env);
                case DbExpressionKind.GroupBy: return GroupBy((DbGroupByExpression)e, env);
                case DbExpressionKind.Sort:
                    var sort = (DbSortExpression)e;
                    return Sort(sort.Input, sort.SortOrder, env);
                case DbExpressionKind.Skip:
                    var skip = (DbSkipExpression)e;
                    return Sort(skip.Input, skip.SortOrder, env).Skip(Convert<int>(Eval(skip.Count, env))).ToList();
                case DbExpressionKind.Limit:
                    var limit = (DbLimitExpression)e;
                    var limited = List(limit.Argument, env);
                    var count = Convert<int>(Eval(limit.Limit, env));
                    // TOP n WITH TIES: rows that sort level with the last one taken come too.
                    if (limit.WithTies && limit.Argument is DbSortExpression sorted)
                        while (count > 0 && count < limited.Count && Level(sorted, limited[count - 1], limited[count], env)) count++;
                    return limited.Take(count).ToList();
                case DbExpressionKind.Distinct: return List(((DbDistinctExpression)e).Argument, env).Distinct(Values.Comparer).ToList();
                case DbExpressionKind.UnionAll: return Operands(e, env, out var right).Concat(right).ToList();
                case DbExpressionKind.Intersect: return Operands(e, env, out var inBoth).Intersect(inBoth, Values.Comparer).ToList();
                case DbExpressionKind.Except: return Operands(e, env, out var subtract).Except(subtract, Values.Comparer).ToList();
                case DbExpressionKind.Element:
                    // When the input holds several elements, the first one is taken without error.
                    // SQL Server raises an error when a scalar subquery returns more than one row.
                    var element = List(((DbElementExpression)e).Argument, env).FirstOrDefault();
                    // A single-column row read as a scalar (a scalar subquery).
                    return element is Row single && !(e.ResultType.EdmType is StructuralType) ? single.Values[0] : element;
                case DbExpressionKind.IsEmpty: return List(((DbIsEmptyExpression)e).Argument, env).Count == 0;
                case DbExpressionKind.Any:
                case DbExpressionKind.All:
                    var quantifier = (DbQuantifierExpression)e;
                    var outcomes = ForEach(quantifier.Input, quantifier.Predicate, env);
                    // ALL holds unless an element fails the predicate, as NOT EXISTS (... WHERE NOT p) does.
                    return e.ExpressionKind == DbExpressionKind.Any ? outcomes.Any(IsTrue) : !outcomes.Any(x => x is false);
                default:
                    throw new NotSupportedException($"SQL Server stand-in: expression kind {e.ExpressionKind} is not evaluated.");
            }
        }

        private static DbExpression Left(DbExpression e) => ((DbBinaryExpression)e).Left;
        private static DbExpression Right(DbExpression e) => ((DbBinaryExpression)e).Right;
        private object Left(DbExpression e, Env env) => Eval(Left(e), env);
        private object Right(DbExpression e, Env env) => Eval(Right(e), env);

        /// <summary>The two inputs of a set operation, their records renamed to the result's column names.</summary>
        private List<object> Operands(DbExpression e, Env env, out List<object> right)
        {
            var element = ((CollectionType)e.ResultType.EdmType).TypeUsage.EdmType;
            List<object> Rename(List<object> rows) =>
                element is RowType ? rows.Select(r => (object)new Row(Shape(element), ((Row)r).Values)).ToList() : rows;
            right = Rename(List(Right(e), env));
            return Rename(List(Left(e), env));
        }

        private static object Not(object predicate) => predicate == null ? null : (object)!(bool)predicate;
        private static T Convert<T>(object value) => (T)Values.Convert(value, typeof(T));

        private static object Arithmetic(DbExpressionKind kind, List<object> operands, Type type)
        {
            if (operands.Contains(null)) return null;
            if (kind == DbExpressionKind.UnaryMinus) operands.Insert(0, 0);
            object result;
            if (type == typeof(double) || type == typeof(float))
            {
                double a = System.Convert.ToDouble(operands[0]), b = System.Convert.ToDouble(operands[1]);
                if (b == 0 && (kind == DbExpressionKind.Divide || kind == DbExpressionKind.Modulo)) throw DivideByZero();
                result = Apply(kind, a, b, (x, y) => x + y, (x, y) => x - y, (x, y) => x * y, (x, y) => x / y, (x, y) => x % y);
            }
            else if (type == typeof(decimal))
            {
                // Decimal arithmetic uses .NET's decimal, so a result carries .NET's precision
                // rather than the precision and scale that SQL Server derives for the result of a
                // decimal operation.
                decimal a = System.Convert.ToDecimal(operands[0]), b = System.Convert.ToDecimal(operands[1]);
                if (b == 0 && (kind == DbExpressionKind.Divide || kind == DbExpressionKind.Modulo)) throw DivideByZero();
                result = Apply(kind, a, b, (x, y) => x + y, (x, y) => x - y, (x, y) => x * y, (x, y) => x / y, (x, y) => x % y);
            }
            else
            {
                long a = System.Convert.ToInt64(operands[0]), b = System.Convert.ToInt64(operands[1]);
                if (b == 0 && (kind == DbExpressionKind.Divide || kind == DbExpressionKind.Modulo)) throw DivideByZero();
                result = Apply(kind, a, b, (x, y) => checked(x + y), (x, y) => checked(x - y), (x, y) => checked(x * y), (x, y) => x / y, (x, y) => x % y);
            }
            return Values.Convert(result, type);
        }

        private static T Apply<T>(DbExpressionKind kind, T a, T b, Func<T, T, T> plus, Func<T, T, T> minus, Func<T, T, T> times, Func<T, T, T> divide, Func<T, T, T> modulo)
        {
            switch (kind)
            {
                case DbExpressionKind.Plus: return plus(a, b);
                case DbExpressionKind.Multiply: return times(a, b);
                case DbExpressionKind.Divide: return divide(a, b);
                case DbExpressionKind.Modulo: return modulo(a, b);
                default: return minus(a, b);
            }
        }

        private static Exception DivideByZero() => new StandInException("Divide by zero error encountered.");

        private object Function(DbFunctionExpression e, Env env)
        {
            if (e.Function.AggregateAttribute)
                return Functions.Aggregate(e.Function, List(e.Arguments[0], env), e.ResultType);
            return Functions.Call(e.Function, e.Arguments.Select(a => Eval(a, env)).ToArray(), e.ResultType);
        }

        // ---- Joins, grouping, ordering ----------------------------------------------------------------------

        private object Join(DbJoinExpression join, Env env)
        {
            var shape = ElementShape(join);
            var left = List(join.Left.Expression, env);
            var right = List(join.Right.Expression, env);
            var rightMatched = new bool[right.Count];
            var candidates = EquiJoin(join, right, env);
            var result = new List<object>();
            foreach (var l in left)
            {
                var leftEnv = env.Bind(join.Left.VariableName, l);
                var matched = false;
                foreach (var i in candidates(leftEnv))
                {
                    if (!IsTrue(Eval(join.JoinCondition, leftEnv.Bind(join.Right.VariableName, right[i])))) continue;
                    result.Add(new Row(shape, new[] { l, right[i] }));
                    matched = rightMatched[i] = true;
                }
                if (!matched && join.ExpressionKind != DbExpressionKind.InnerJoin) result.Add(new Row(shape, new[] { l, null }));
            }
            if (join.ExpressionKind == DbExpressionKind.FullOuterJoin)
                result.AddRange(right.Where((r, i) => !rightMatched[i]).Select(r => new Row(shape, new[] { null, r })));
            return result;
        }

        /// <summary>The right-hand rows a left-hand row may join: found through a hash of the right-hand keys
        /// when the condition holds an equality between the two sides, else all of them.</summary>
        private Func<Env, IEnumerable<int>> EquiJoin(DbJoinExpression join, List<object> right, Env env)
        {
            var all = Enumerable.Range(0, right.Count).ToList();
            var pairs = Conjuncts(join.JoinCondition).OfType<DbComparisonExpression>().Where(c => c.ExpressionKind == DbExpressionKind.Equals)
                .Select(c => Over(c.Left, join.Left.VariableName) && Over(c.Right, join.Right.VariableName) ? (c.Left, c.Right)
                    : Over(c.Right, join.Left.VariableName) && Over(c.Left, join.Right.VariableName) ? (c.Right, c.Left)
                    : (null, null))
                .Where(p => p.Item1 != null).ToList();
            if (pairs.Count == 0) return leftEnv => all;
            var index = new Dictionary<object, List<int>>(Values.Comparer);
            var keyShape = new RowShape(pairs.Select((p, i) => "K" + i));
            Row Key(Env scope, bool leftSide) => new Row(keyShape, pairs.Select(p => Eval(leftSide ? p.Item1 : p.Item2, scope)).ToArray());
            for (var i = 0; i < right.Count; i++)
            {
                var key = Key(env.Bind(join.Right.VariableName, right[i]), false);
                if (key.Values.Contains(null)) continue;
                if (!index.TryGetValue(key, out var rows)) index[key] = rows = new List<int>();
                rows.Add(i);
            }
            return leftEnv => index.TryGetValue(Key(leftEnv, true), out var rows) ? rows : Enumerable.Empty<int>();
        }

        private static IEnumerable<DbExpression> Conjuncts(DbExpression e) =>
            e is DbAndExpression and ? Conjuncts(and.Left).Concat(Conjuncts(and.Right)) : new[] { e };

        /// <summary>True for a chain of property accesses over the given variable.</summary>
        private static bool Over(DbExpression e, string variable)
        {
            while (e is DbPropertyExpression p) e = p.Instance;
            return e is DbVariableReferenceExpression v && v.VariableName == variable;
        }

        private IEnumerable<object> FilterInput(DbFilterExpression filter, Env env) =>
            filter.Input.Expression is DbScanExpression scan
                ? Seek(scan.Target, filter.Input.VariableName, filter.Predicate, env)
                : List(filter.Input.Expression, env);

        /// <summary>The rows of a table that a predicate over it is to test. An equality between one of its
        /// columns and a value from outside the predicate (a constant, parameter or outer column) seeks that
        /// value through an index, as SQL Server would; the predicate is still tested on each row found.</summary>
        private IEnumerable<object> Seek(EntitySetBase set, string variable, DbExpression predicate, Env env)
        {
            var table = _db.TableFor(set);
            foreach (var c in Conjuncts(predicate).OfType<DbComparisonExpression>().Where(c => c.ExpressionKind == DbExpressionKind.Equals))
            {
                var (column, probe) = Column(c.Left, variable) is string l && Outside(c.Right, variable) ? (l, c.Right)
                    : Column(c.Right, variable) is string r && Outside(c.Left, variable) ? (r, c.Left) : (null, null);
                if (column != null) return table.Lookup(table.Shape.Ordinal(column), Eval(probe, env));
            }
            return table.Rows;
        }

        private static string Column(DbExpression e, string variable) =>
            e is DbPropertyExpression p && p.Instance is DbVariableReferenceExpression v && v.VariableName == variable ? p.Property.Name : null;

        private static bool Outside(DbExpression e, string variable)
        {
            while (e is DbPropertyExpression p) e = p.Instance;
            return e is DbConstantExpression || e is DbParameterReferenceExpression || e is DbVariableReferenceExpression v && v.VariableName != variable;
        }

        private object Apply(DbApplyExpression apply, Env env)
        {
            var shape = ElementShape(apply);
            var result = new List<object>();
            foreach (var x in List(apply.Input.Expression, env))
            {
                var applied = List(apply.Apply.Expression, env.Bind(apply.Input.VariableName, x));
                if (applied.Count == 0 && apply.ExpressionKind == DbExpressionKind.OuterApply) result.Add(new Row(shape, new[] { x, null }));
                result.AddRange(applied.Select(y => new Row(shape, new[] { x, y })));
            }
            return result;
        }

        private object CrossJoin(DbCrossJoinExpression join, Env env)
        {
            var shape = ElementShape(join);
            IEnumerable<object[]> product = new[] { new object[0] };
            foreach (var input in join.Inputs)
            {
                var rows = List(input.Expression, env);
                product = product.SelectMany(p => rows.Select(r => p.Concat(new[] { r }).ToArray())).ToList();
            }
            return product.Select(values => (object)new Row(shape, values)).ToList();
        }

        private object GroupBy(DbGroupByExpression groupBy, Env env)
        {
            var shape = ElementShape(groupBy);
            var input = groupBy.Input;
            var groups = new Dictionary<object, List<object>>(Values.Comparer);
            var order = new List<Row>();
            var keyShape = new RowShape(groupBy.Keys.Select((k, i) => "K" + i));
            foreach (var x in List(input.Expression, env))
            {
                var scope = env.Bind(input.VariableName, x);
                var key = new Row(keyShape, groupBy.Keys.Select(k => Eval(k, scope)).ToArray());
                if (!groups.TryGetValue(key, out var members))
                {
                    groups[key] = members = new List<object>();
                    order.Add(key);
                }
                members.Add(x);
            }
            // Aggregates without grouping keys yield one row even over no input.
            if (groupBy.Keys.Count == 0 && order.Count == 0)
            {
                order.Add(new Row(keyShape, new object[0]));
                groups[order[0]] = new List<object>();
            }
            return order.Select(key => (object)new Row(shape,
                key.Values.Concat(groupBy.Aggregates.Select(a => Aggregate(a, groups[key], input, env))).ToArray())).ToList();
        }

        /// <summary>An aggregate over one group: its argument names each member through the group variable;
        /// a group aggregate yields the collection of those values, a function aggregate reduces them.</summary>
        private object Aggregate(DbAggregate aggregate, List<object> members, DbGroupExpressionBinding input, Env env)
        {
            var values = members.Select(x => Eval(aggregate.Arguments[0], env.Bind(input.VariableName, x).Bind(input.GroupVariableName, x)));
            if (!(aggregate is DbFunctionAggregate function)) return values.ToList();
            return Functions.Aggregate(function.Function, function.Distinct ? values.Distinct(Values.Comparer) : values, aggregate.ResultType);
        }

        private bool Level(DbSortExpression sort, object a, object b, Env env) =>
            sort.SortOrder.All(c => Values.Compare(Eval(c.Expression, env.Bind(sort.Input.VariableName, a)), Eval(c.Expression, env.Bind(sort.Input.VariableName, b))) == 0);

        /// <summary>ORDER BY: NULLs first ascending; stable, so ties keep their input order.</summary>
        private List<object> Sort(DbExpressionBinding input, IList<DbSortClause> clauses, Env env)
        {
            var rows = List(input.Expression, env);
            var keys = rows.Select(x => clauses.Select(c => Eval(c.Expression, env.Bind(input.VariableName, x))).ToArray()).ToList();
            var order = Comparer<object[]>.Create((a, b) =>
            {
                for (var i = 0; i < clauses.Count; i++)
                {
                    var c = Values.Compare(a[i], b[i]);
                    if (c != 0) return clauses[i].Ascending ? c : -c;
                }
                return 0;
            });
            return Enumerable.Range(0, rows.Count).OrderBy(i => keys[i], order).Select(i => rows[i]).ToList();
        }
    }
}
