// Stand-in for System.Data.SQLite.EF6's SQL generation: turns Entity Framework's command trees into SQLite statements; every value goes in as a parameter.
using System.Collections.Generic;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Linq;
using System.Text;

namespace System.Data.SQLite.EF6
{
    /// <summary>
    /// Each relational expression becomes a SELECT whose columns are the leaves of its element
    /// type, named by their path ("Extent1.Barcode" for a column of a join's row), so a variable's
    /// property is always [variable].[path].
    /// </summary>
    internal sealed class SqlGenerator
    {
        internal sealed class Statement
        {
            public string Sql;
            public List<SQLiteParameter> Parameters;
        }

        private readonly List<SQLiteParameter> _parameters = new List<SQLiteParameter>();
        private readonly Dictionary<string, string> _aliases = new Dictionary<string, string>();
        private int _next;

        public static Statement Generate(DbCommandTree tree)
        {
            var generator = new SqlGenerator();
            string sql;
            switch (tree)
            {
                case DbQueryCommandTree query:
                    sql = query.Query.ResultType.EdmType is CollectionType
                        ? generator.Query(query.Query)
                        : "SELECT " + generator.Select(query.Query);
                    break;
                case DbInsertCommandTree insert:
                    sql = generator.Insert(insert);
                    break;
                case DbUpdateCommandTree update:
                    sql = generator.Update(update);
                    break;
                case DbDeleteCommandTree delete:
                    sql = generator.Delete(delete);
                    break;
                default:
                    throw new NotSupportedException("The SQLite provider runs no " + tree.CommandTreeKind + " command.");
            }
            foreach (var parameter in tree.Parameters)
            {
                generator._parameters.Add(Parameter(parameter.Key, parameter.Value, null));
            }
            return new Statement { Sql = sql, Parameters = generator._parameters };
        }

        private string Insert(DbInsertCommandTree tree)
        {
            var table = Table(tree.Target);
            var sets = tree.SetClauses.Cast<DbSetClause>().ToList();
            var sql = new StringBuilder("INSERT INTO " + table);
            if (sets.Count == 0)
            {
                sql.Append(" DEFAULT VALUES");
            }
            else
            {
                sql.Append(" (" + string.Join(", ", sets.Select(s => Column(s.Property))) + ") VALUES (" +
                           string.Join(", ", sets.Select(s => Scalar(s.Value))) + ")");
            }
            if (tree.Returning != null)
            {
                sql.Append(";\nSELECT " + Select(tree.Returning) + " FROM " + table +
                           " WHERE changes() > 0 AND " + table + ".rowid = last_insert_rowid()");
            }
            return sql.ToString();
        }

        private string Update(DbUpdateCommandTree tree)
        {
            var table = Table(tree.Target);
            var sets = tree.SetClauses.Cast<DbSetClause>()
                .Select(s => Column(s.Property) + " = " + Scalar(s.Value)).ToList();
            if (sets.Count == 0)
            {
                // Nothing to change but the row must still count as updated.
                var key = Quote(((EntityType)tree.Target.VariableType.EdmType).KeyMembers[0].Name);
                sets.Add(key + " = " + key);
            }
            var sql = "UPDATE " + table + " SET " + string.Join(", ", sets) + " WHERE " + Scalar(tree.Predicate);
            if (tree.Returning != null)
            {
                sql += ";\nSELECT " + Select(tree.Returning) + " FROM " + table +
                       " WHERE changes() > 0 AND " + Scalar(tree.Predicate);
            }
            return sql;
        }

        private string Delete(DbDeleteCommandTree tree)
        {
            var table = Table(tree.Target);
            return "DELETE FROM " + table + " WHERE " + Scalar(tree.Predicate);
        }

        /// <summary>The target's table; the target variable stands for it in the statement.</summary>
        private string Table(DbExpressionBinding target)
        {
            var scan = (DbScanExpression)target.Expression;
            var table = Quote((scan.Target as EntitySet)?.Table ?? scan.Target.Name);
            _aliases[target.VariableName] = table;
            return table;
        }

        private static string Column(DbExpression property) => Quote(((DbPropertyExpression)property).Property.Name);

        /// <summary>
        /// Each relational node becomes its own SELECT over a subquery, so a query that is
        /// filtered, sorted and projected nests three levels deep; the real generator folds such
        /// steps into one SELECT where it can, so the SQL text differs.
        /// </summary>
        private string Query(DbExpression e)
        {
            switch (e)
            {
                case DbScanExpression scan:
                    var set = scan.Target as EntitySet;
                    var from = set?.DefiningQuery != null ? "(" + set.DefiningQuery + ")" : Quote(set?.Table ?? scan.Target.Name);
                    return "SELECT " + string.Join(", ", Leaves(Element(scan), "").Select(Quote)) + " FROM " + from;
                case DbFilterExpression filter:
                    return "SELECT * FROM " + From(filter.Input) + " WHERE " + Scalar(filter.Predicate);
                case DbProjectExpression project:
                    return "SELECT " + Select(project.Projection) + " FROM " + From(project.Input);
                case DbSortExpression sort:
                    return "SELECT * FROM " + From(sort.Input) + " ORDER BY " + Order(sort.SortOrder);
                case DbSkipExpression skip:
                    return "SELECT * FROM " + From(skip.Input) + " ORDER BY " + Order(skip.SortOrder) + " LIMIT -1 OFFSET " + Scalar(skip.Count);
                case DbLimitExpression limit:
                    return "SELECT * FROM (" + Query(limit.Argument) + ") AS " + NewAlias() + " LIMIT " + Scalar(limit.Limit);
                case DbDistinctExpression distinct:
                    return "SELECT DISTINCT * FROM (" + Query(distinct.Argument) + ") AS " + NewAlias();
                case DbJoinExpression join:
                    return "SELECT " + JoinColumns(new[] { join.Left, join.Right }) + " FROM " + From(join.Left) + " " +
                           JoinKind(join.ExpressionKind) + " " + From(join.Right) + " ON " + Scalar(join.JoinCondition);
                case DbCrossJoinExpression cross:
                    return "SELECT " + JoinColumns(cross.Inputs) + " FROM " + string.Join(" CROSS JOIN ", cross.Inputs.Select(From));
                case DbUnionAllExpression union:
                    return SetOperation(union, "UNION ALL");
                case DbIntersectExpression intersect:
                    return SetOperation(intersect, "INTERSECT");
                case DbExceptExpression except:
                    return SetOperation(except, "EXCEPT");
                case DbNewInstanceExpression rows when rows.Arguments.Count > 0:
                    return string.Join(" UNION ALL ", rows.Arguments.Select(a => "SELECT " + Select(a)));
                case DbNewInstanceExpression empty:
                    return "SELECT " + string.Join(", ", Leaves(Element(empty), "").Select(l => "NULL AS " + Quote(l))) + " WHERE 0";
                case DbGroupByExpression group:
                    return GroupBy(group);
                default:
                    throw new NotSupportedException("The SQLite provider turns no " + e.ExpressionKind + " into SQL.");
            }
        }

        private string GroupBy(DbGroupByExpression group)
        {
            // The group variable names the same rows as the input variable.
            _aliases[group.Input.GroupVariableName] = Quote(group.Input.VariableName);
            var properties = Properties(Element(group).EdmType).ToList();
            var columns = new List<string>();
            for (var i = 0; i < group.Keys.Count; i++)
            {
                columns.Add(Scalar(group.Keys[i]) + " AS " + Quote(properties[i].Name));
            }
            for (var i = 0; i < group.Aggregates.Count; i++)
            {
                var aggregate = group.Aggregates[i] as DbFunctionAggregate
                    ?? throw new NotSupportedException("The SQLite provider turns no group aggregate into SQL.");
                var name = aggregate.Function.Name.ToUpperInvariant();
                var argument = aggregate.Arguments.Count == 0 ? "*" : Scalar(aggregate.Arguments[0]);
                columns.Add((name == "BIGCOUNT" ? "COUNT" : name) + "(" + (aggregate.Distinct ? "DISTINCT " : "") + argument + ") AS " +
                            Quote(properties[group.Keys.Count + i].Name));
            }
            var sql = "SELECT " + string.Join(", ", columns) + " FROM (" + Query(group.Input.Expression) + ") AS " + Quote(group.Input.VariableName);
            return group.Keys.Count == 0 ? sql : sql + " GROUP BY " + string.Join(", ", group.Keys.Select(Scalar));
        }

        private string SetOperation(DbBinaryExpression e, string operation) =>
            "SELECT * FROM (" + Query(e.Left) + ") " + operation + " SELECT * FROM (" + Query(e.Right) + ")";

        private static string JoinKind(DbExpressionKind kind)
        {
            switch (kind)
            {
                case DbExpressionKind.InnerJoin: return "INNER JOIN";
                case DbExpressionKind.LeftOuterJoin: return "LEFT OUTER JOIN";
                case DbExpressionKind.FullOuterJoin: return "FULL OUTER JOIN";
                default: throw new NotSupportedException("The SQLite provider makes no " + kind + ".");
            }
        }

        private static string JoinColumns(IEnumerable<DbExpressionBinding> inputs) =>
            string.Join(", ", inputs.SelectMany(b => Leaves(b.VariableType, "").Zip(Leaves(b.VariableType, b.VariableName),
                (inner, outer) => Quote(b.VariableName) + "." + Quote(inner) + " AS " + Quote(outer))));

        private string From(DbExpressionBinding binding) => "(" + Query(binding.Expression) + ") AS " + Quote(binding.VariableName);

        private string Order(IEnumerable<DbSortClause> keys) =>
            string.Join(", ", keys.Select(k => Scalar(k.Expression) + (k.Ascending ? " ASC" : " DESC")));

        private string Select(DbExpression projection) =>
            string.Join(", ", Columns(projection, "").Select(c => c.Key + " AS " + Quote(c.Value)));

        /// <summary>The SQL of each leaf of a value, with the column name it gets under prefix.</summary>
        private IEnumerable<KeyValuePair<string, string>> Columns(DbExpression e, string prefix)
        {
            if (IsPrimitive(e.ResultType))
            {
                return new[] { new KeyValuePair<string, string>(Scalar(e), prefix.Length == 0 ? "X" : prefix) };
            }
            switch (e)
            {
                case DbNewInstanceExpression instance:
                    return Properties(instance.ResultType.EdmType)
                        .SelectMany((p, i) => Columns(instance.Arguments[i], Path(prefix, p.Name))).ToList();
                case DbNullExpression _:
                    return Leaves(e.ResultType, prefix).Select(l => new KeyValuePair<string, string>("NULL", l)).ToList();
                default:
                    var reference = Reference(e);
                    return Leaves(e.ResultType, reference.Value).Zip(Leaves(e.ResultType, prefix),
                        (inner, outer) => new KeyValuePair<string, string>(reference.Key + "." + Quote(inner), outer)).ToList();
            }
        }

        /// <summary>The alias and the column path that a variable or a chain of its properties stands for.</summary>
        private KeyValuePair<string, string> Reference(DbExpression e)
        {
            switch (e)
            {
                case DbVariableReferenceExpression variable:
                    return new KeyValuePair<string, string>(
                        _aliases.TryGetValue(variable.VariableName, out var alias) ? alias : Quote(variable.VariableName), "");
                case DbPropertyExpression property:
                    var instance = Reference(property.Instance);
                    return new KeyValuePair<string, string>(instance.Key, Path(instance.Value, property.Property.Name));
                default:
                    throw new NotSupportedException("The SQLite provider reads no " + e.ExpressionKind + " as a row.");
            }
        }

        private string Scalar(DbExpression e)
        {
            switch (e)
            {
                case DbConstantExpression constant:
                    return Constant(constant);
                case DbNullExpression _:
                    return "NULL";
                case DbParameterReferenceExpression parameter:
                    return "@" + parameter.ParameterName;
                case DbPropertyExpression _:
                case DbVariableReferenceExpression _:
                    var reference = Reference(e);
                    return reference.Key + "." + Quote(reference.Value.Length == 0 ? "X" : reference.Value);
                case DbComparisonExpression comparison:
                    return "(" + Scalar(comparison.Left) + Comparison(comparison.ExpressionKind) + Scalar(comparison.Right) + ")";
                case DbAndExpression and:
                    return "(" + Scalar(and.Left) + " AND " + Scalar(and.Right) + ")";
                case DbOrExpression or:
                    return "(" + Scalar(or.Left) + " OR " + Scalar(or.Right) + ")";
                case DbNotExpression not:
                    return "(NOT " + Scalar(not.Argument) + ")";
                case DbIsNullExpression isNull:
                    return "(" + string.Join(" AND ", Columns(isNull.Argument, "").Select(c => c.Key + " IS NULL")) + ")";
                case DbArithmeticExpression arithmetic:
                    return arithmetic.ExpressionKind == DbExpressionKind.UnaryMinus
                        ? "(-" + Scalar(arithmetic.Arguments[0]) + ")"
                        : "(" + Scalar(arithmetic.Arguments[0]) + Arithmetic(arithmetic.ExpressionKind) + Scalar(arithmetic.Arguments[1]) + ")";
                case DbLikeExpression like:
                    return "(" + Scalar(like.Argument) + " LIKE " + Scalar(like.Pattern) +
                           (like.Escape is DbNullExpression ? "" : " ESCAPE " + Scalar(like.Escape)) + ")";
                case DbCaseExpression @case:
                    return "(CASE " + string.Join(" ", @case.When.Select((w, i) => "WHEN " + Scalar(w) + " THEN " + Scalar(@case.Then[i]))) +
                           " ELSE " + Scalar(@case.Else) + " END)";
                case DbCastExpression cast:
                    var type = StoreAffinity(cast.ResultType);
                    return type == null ? Scalar(cast.Argument) : "CAST(" + Scalar(cast.Argument) + " AS " + type + ")";
                case DbIsEmptyExpression isEmpty:
                    return "(NOT EXISTS (" + Query(isEmpty.Argument) + "))";
                case DbElementExpression element:
                    return "(" + Query(element.Argument) + ")";
                case DbInExpression @in:
                    return "(" + Scalar(@in.Item) + " IN (" + string.Join(", ", @in.List.Select(Scalar)) + "))";
                case DbFunctionExpression function:
                    return Function(function);
                default:
                    throw new NotSupportedException("The SQLite provider turns no " + e.ExpressionKind + " into SQL.");
            }
        }

        /// <summary>Every value goes in as a parameter.</summary>
        private string Constant(DbConstantExpression constant)
        {
            var name = "cp" + _next++;
            _parameters.Add(Parameter(name, constant.ResultType, constant.Value));
            return "@" + name;
        }

        private string Function(DbFunctionExpression function)
        {
            var args = function.Arguments.Select(Scalar).ToList();
            if (function.Function.NamespaceName != "Edm")
            {
                return function.Function.Name + "(" + string.Join(", ", args) + ")";
            }
            // Only these canonical functions are mapped, and any other throws
            // NotSupportedException; the real provider maps many more, such as Substring, Replace
            // and Round.
            switch (function.Function.Name)
            {
                case "Length": return "length(" + args[0] + ")";
                case "ToLower": return "lower(" + args[0] + ")";
                case "ToUpper": return "upper(" + args[0] + ")";
                case "Trim": return "trim(" + args[0] + ")";
                case "Concat": return "(" + args[0] + " || " + args[1] + ")";
                case "Contains": return "(instr(" + args[0] + ", " + args[1] + ") > 0)";
                case "StartsWith": return "(substr(" + args[0] + ", 1, length(" + args[1] + ")) = " + args[1] + ")";
                case "EndsWith": return "(substr(" + args[0] + ", -length(" + args[1] + ")) = " + args[1] + ")";
                case "Abs": return "abs(" + args[0] + ")";
                default: throw new NotSupportedException("The SQLite provider has no function " + function.Function.Name + ".");
            }
        }

        private static string Comparison(DbExpressionKind kind)
        {
            switch (kind)
            {
                case DbExpressionKind.Equals: return " = ";
                case DbExpressionKind.NotEquals: return " <> ";
                case DbExpressionKind.LessThan: return " < ";
                case DbExpressionKind.LessThanOrEquals: return " <= ";
                case DbExpressionKind.GreaterThan: return " > ";
                case DbExpressionKind.GreaterThanOrEquals: return " >= ";
                default: throw new NotSupportedException(kind.ToString());
            }
        }

        private static string Arithmetic(DbExpressionKind kind)
        {
            switch (kind)
            {
                case DbExpressionKind.Plus: return " + ";
                case DbExpressionKind.Minus: return " - ";
                case DbExpressionKind.Multiply: return " * ";
                case DbExpressionKind.Divide: return " / ";
                case DbExpressionKind.Modulo: return " % ";
                default: throw new NotSupportedException(kind.ToString());
            }
        }

        /// <summary>The SQLite type a cast converts to; none for dates and identifiers, which are kept as stored.</summary>
        private static string StoreAffinity(TypeUsage type)
        {
            switch (Kind(type))
            {
                case PrimitiveTypeKind.Boolean:
                case PrimitiveTypeKind.Byte:
                case PrimitiveTypeKind.SByte:
                case PrimitiveTypeKind.Int16:
                case PrimitiveTypeKind.Int32:
                case PrimitiveTypeKind.Int64:
                    return "INTEGER";
                case PrimitiveTypeKind.Double:
                case PrimitiveTypeKind.Single:
                    return "REAL";
                case PrimitiveTypeKind.Decimal:
                    return "NUMERIC";
                case PrimitiveTypeKind.String:
                    return "TEXT";
                case PrimitiveTypeKind.Binary:
                    return "BLOB";
                default:
                    return null;
            }
        }

        private static SQLiteParameter Parameter(string name, TypeUsage type, object value)
        {
            var parameter = new SQLiteParameter(name, DbTypeOf(type));
            if (value != null)
            {
                parameter.Value = value;
            }
            return parameter;
        }

        private static DbType DbTypeOf(TypeUsage type)
        {
            switch (Kind(type))
            {
                case PrimitiveTypeKind.Binary: return DbType.Binary;
                case PrimitiveTypeKind.Boolean: return DbType.Boolean;
                case PrimitiveTypeKind.Byte: return DbType.Byte;
                case PrimitiveTypeKind.SByte: return DbType.SByte;
                case PrimitiveTypeKind.Int16: return DbType.Int16;
                case PrimitiveTypeKind.Int32: return DbType.Int32;
                case PrimitiveTypeKind.Int64: return DbType.Int64;
                case PrimitiveTypeKind.Double: return DbType.Double;
                case PrimitiveTypeKind.Single: return DbType.Single;
                case PrimitiveTypeKind.Decimal: return DbType.Decimal;
                case PrimitiveTypeKind.DateTime: return DbType.DateTime;
                case PrimitiveTypeKind.Guid: return DbType.Guid;
                default: return DbType.String;
            }
        }

        private static PrimitiveTypeKind Kind(TypeUsage type)
        {
            var primitive = type.EdmType is EnumType enumType ? enumType.UnderlyingType : type.EdmType as PrimitiveType;
            return primitive?.PrimitiveTypeKind ?? PrimitiveTypeKind.String;
        }

        private static bool IsPrimitive(TypeUsage type) => type.EdmType is PrimitiveType || type.EdmType is EnumType;

        private static TypeUsage Element(DbExpression e) => ((CollectionType)e.ResultType.EdmType).TypeUsage;

        private static IEnumerable<EdmProperty> Properties(EdmType type) =>
            ((StructuralType)type).Members.OfType<EdmProperty>();

        /// <summary>The column names of a value's leaves: its properties' paths under prefix; "X" for a lone value.</summary>
        private static IEnumerable<string> Leaves(TypeUsage type, string prefix)
        {
            if (IsPrimitive(type))
            {
                return new[] { prefix.Length == 0 ? "X" : prefix };
            }
            return Properties(type.EdmType).SelectMany(p => Leaves(p.TypeUsage, Path(prefix, p.Name)));
        }

        private static string Path(string prefix, string name) => prefix.Length == 0 ? name : prefix + "." + name;

        private string NewAlias() => Quote("t" + _next++);

        private static string Quote(string name) => "[" + name + "]";
    }
}
