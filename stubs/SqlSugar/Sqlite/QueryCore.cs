// Stand-in for SqlSugar (SqlSugarCore): a query over loaded table rows; the callers' lambdas run in memory with SQL-like
// null handling (members of a missing left-joined row read as default, a predicate that meets a null is false).
using System.Linq.Expressions;
using System.Reflection;

namespace SqlSugar.Sqlite;

internal sealed class QueryCore
{
    private readonly SqliteSugarClient _client;
    private readonly Func<IEnumerable<object?[]>> _source;
    private readonly Type[] _types;
    private readonly string?[] _aliases;
    private List<Func<object?[], bool>> _wheres = [];
    private List<(Func<object?[], object?> Key, bool Desc)> _orders = [];
    private Func<object?[], object?>? _groupKey;
    private bool _distinct;
    private int? _take;

    private QueryCore(SqliteSugarClient client, Func<IEnumerable<object?[]>> source, Type[] types, string?[] aliases)
    {
        _client = client;
        _source = source;
        _types = types;
        _aliases = aliases;
    }

    public static QueryCore Table(SqliteSugarClient client, Type type) =>
        new(client, () => client.Load(EntityMap.Of(type)).Select(r => new object?[] { r.Entity }), [type], [null]);

    // Inner joins of all the lambda's tables; each part of an && chain is checked as soon as its tables are present.
    public static QueryCore InnerJoins(SqliteSugarClient client, LambdaExpression on)
    {
        var parts = new List<Expression>();
        void Split(Expression e)
        {
            if (e is BinaryExpression { NodeType: ExpressionType.AndAlso } and)
            {
                Split(and.Left);
                Split(and.Right);
            }
            else
            {
                parts.Add(e);
            }
        }
        Split(on.Body);
        var ps = on.Parameters;
        var core = Table(client, ps[0].Type);
        for (var i = 1; i < ps.Count; i++)
        {
            var step = parts.Where(p => Math.Max(1, Params(p).Select(ps.IndexOf).DefaultIfEmpty(0).Max()) == i)
                .DefaultIfEmpty(Expression.Constant(true)).Aggregate(Expression.AndAlso);
            core = core.Join(Expression.Lambda(step, ps), ps[i].Type, false);
        }
        return core;
    }

    public void Where(LambdaExpression e) => _wheres.Add(Predicate(e));
    public void OrderBy(LambdaExpression e, bool desc) => _orders.Add((Compile<object?>(e), desc));
    public void GroupBy(LambdaExpression e) => _groupKey = Compile<object?>(e);
    public void Distinct() => _distinct = true;
    public void Take(int count) => _take = count;

    // Sorting text such as "Name desc, p.Code": names are property or column names, aliases the lambdas' parameter names.
    public void OrderBy(string text)
    {
        foreach (var segment in text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var tokens = segment.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            var desc = tokens.Length > 1 && tokens[1].Equals("desc", StringComparison.OrdinalIgnoreCase);
            // SqlSugar puts order text into the SQL as written, so functions and raw SQL work
            // there; this stub accepts only a column name, optionally with an alias prefix and asc
            // or desc, and throws ArgumentException on anything else.
            if (tokens.Length > 2 || tokens.Length > 1 && !desc && !tokens[1].Equals("asc", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException($"Invalid sorting: {segment}");
            }
            var path = tokens[0].Split('.');
            var name = path[^1].Trim('"', '`', '[', ']');
            var alias = path.Length > 1 ? path[^2] : null;
            var candidates = Enumerable.Range(0, _types.Length)
                .OrderBy(i => alias != null && string.Equals(_aliases[i], alias, StringComparison.OrdinalIgnoreCase) ? 0 : 1);
            var (index, prop) = candidates.Select(i => (i, Property(_types[i], name))).FirstOrDefault(x => x.Item2 != null);
            if (prop == null)
            {
                throw new ArgumentException($"No such column: {tokens[0]}");
            }
            _orders.Add((r => r[index] == null ? null : prop.GetValue(r[index]), desc));
        }
    }

    public QueryCore Join(LambdaExpression on, Type type, bool left)
    {
        var snap = Snapshot();
        var match = Predicate(on);
        return new QueryCore(_client, Rows, [.. _types, type], on.Parameters.Select(p => p.Name).ToArray());

        IEnumerable<object?[]> Rows()
        {
            var right = _client.Load(EntityMap.Of(type));
            foreach (var row in snap.Rows())
            {
                var found = false;
                foreach (var (_, entity) in right)
                {
                    var joined = (object?[])[.. row, entity];
                    if (!match(joined))
                    {
                        continue;
                    }
                    found = true;
                    yield return joined;
                }
                if (!found && left)
                {
                    yield return [.. row, null];
                }
            }
        }
    }

    // After GroupBy (or with SqlFunc.AggregateCount), the lambda runs on each group's first row with the group's counts.
    public QueryCore Select(LambdaExpression e)
    {
        var snap = Snapshot();
        var aliases = new[] { e.Parameters.Count == 1 ? e.Parameters[0].Name : null };
        var counts = Expression.Parameter(typeof(int[]), "counts");
        var visitor = new SqlSemantics(e.Parameters, counts);
        var body = Expression.Convert(visitor.Visit(e.Body), typeof(object));
        if (visitor.CountArgs.Count == 0 && _groupKey == null)
        {
            var select = Expression.Lambda<Func<object?[], object?>>(body, visitor.Row).Compile();
            return new QueryCore(_client, () => snap.Rows().Select(r => new[] { select(r) }), [e.ReturnType], aliases);
        }
        var project = Expression.Lambda<Func<object?[], int[], object?>>(body, visitor.Row, counts).Compile();
        var args = visitor.CountArgs.Select(a =>
            Expression.Lambda<Func<object?[], object?>>(Expression.Convert(a, typeof(object)), visitor.Row).Compile()).ToList();
        var key = _groupKey;
        return new QueryCore(_client, () => Groups().Select(g =>
            new[] { project(g[0], args.Select(a => g.Count(r => a(r) != null)).ToArray()) }), [e.ReturnType], aliases);

        IEnumerable<List<object?[]>> Groups()
        {
            var rows = snap.Rows();
            return key == null ? [rows.ToList()] : rows.GroupBy(key).Select(g => g.ToList());
        }
    }

    public IEnumerable<object?[]> Rows()
    {
        var rows = _source().Where(r => _wheres.All(w => w(r)));
        if (_orders.Count > 0)
        {
            var ordered = _orders[0].Desc ? rows.OrderByDescending(_orders[0].Key, SqlComparer.Instance) : rows.OrderBy(_orders[0].Key, SqlComparer.Instance);
            foreach (var (key, desc) in _orders.Skip(1))
            {
                ordered = desc ? ordered.ThenByDescending(key, SqlComparer.Instance) : ordered.ThenBy(key, SqlComparer.Instance);
            }
            rows = ordered;
        }
        if (_distinct)
        {
            // Rows are deduplicated on the first slot's Equals, so selected class instances with
            // equal fields remain separate rows, whereas SQL DISTINCT compares column values.
            rows = rows.DistinctBy(r => r[0]);
        }
        return _take is int take ? rows.Take(take) : rows;
    }

    public List<T> ToList<T>() => Rows().Select(Cast<T>).ToList();

    public List<T> ToPage<T>(int pageIndex, int pageSize, RefAsync<int>? total)
    {
        var all = Rows().ToList();
        if (total != null)
        {
            total.Value = all.Count;
        }
        var page = pageSize > 0 ? all.Skip((Math.Max(pageIndex, 1) - 1) * pageSize).Take(pageSize) : all;
        return page.Select(Cast<T>).ToList();
    }

    public IEnumerable<object?[]> Rows(LambdaExpression? e) => e == null ? Rows() : Rows().Where(Predicate(e));

    public static T Cast<T>(object?[] row) => row[0] is T value ? value : default!;

    public static Func<object?[], bool> Predicate(LambdaExpression e)
    {
        var test = Compile<bool>(e);
        return row =>
        {
            try { return test(row); }
            catch (NullReferenceException) { return false; }
        };
    }

    private static Func<object?[], TResult> Compile<TResult>(LambdaExpression e)
    {
        var visitor = new SqlSemantics(e.Parameters, null);
        var body = Expression.Convert(visitor.Visit(e.Body), typeof(TResult));
        return Expression.Lambda<Func<object?[], TResult>>(body, visitor.Row).Compile();
    }

    private static IEnumerable<ParameterExpression> Params(Expression e)
    {
        var found = new List<ParameterExpression>();
        new ParamFinder(found).Visit(e);
        return found;
    }

    private static PropertyInfo? Property(Type type, string name) =>
        EntityMap.Of(type).Find(name)?.Property
        ?? type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

    private QueryCore Snapshot()
    {
        var copy = (QueryCore)MemberwiseClone();
        copy._wheres = [.. _wheres];
        copy._orders = [.. _orders];
        return copy;
    }

    private sealed class ParamFinder(List<ParameterExpression> found) : ExpressionVisitor
    {
        protected override Expression VisitParameter(ParameterExpression node)
        {
            found.Add(node);
            return node;
        }
    }
}

// Rewrites a lambda over table parameters into one over the row array, with null-safe member reads and calls.
internal sealed class SqlSemantics(IList<ParameterExpression> parameters, ParameterExpression? counts) : ExpressionVisitor
{
    private static readonly MethodInfo StringContains = typeof(string).GetMethod(nameof(string.Contains), [typeof(string)])!;
    private static readonly MethodInfo LikeMethod = typeof(SqlSemantics).GetMethod(nameof(Like), BindingFlags.NonPublic | BindingFlags.Static)!;

    public ParameterExpression Row { get; } = Expression.Parameter(typeof(object?[]), "row");
    public List<Expression> CountArgs { get; } = [];

    protected override Expression VisitParameter(ParameterExpression node)
    {
        var index = parameters.IndexOf(node);
        return index < 0 ? node : Expression.Convert(Expression.ArrayIndex(Row, Expression.Constant(index)), node.Type);
    }

    protected override Expression VisitMember(MemberExpression node)
    {
        var inner = Visit(node.Expression);
        if (inner == null)
        {
            return node;
        }
        if (Nullable.GetUnderlyingType(inner.Type) != null && node.Member.Name == "Value")
        {
            return Expression.Call(inner, inner.Type.GetMethod("GetValueOrDefault", Type.EmptyTypes)!);
        }
        return NullSafe(inner, x => node.Update(x));
    }

    protected override Expression VisitMethodCall(MethodCallExpression node)
    {
        if (node.Method.DeclaringType == typeof(SqlFunc) && node.Method.Name == nameof(SqlFunc.AggregateCount))
        {
            if (counts == null)
            {
                throw new NotSupportedException("SqlFunc.AggregateCount is only valid in Select.");
            }
            CountArgs.Add(Visit(node.Arguments[0]));
            return Expression.ArrayIndex(counts, Expression.Constant(CountArgs.Count - 1));
        }
        var target = Visit(node.Object);
        var args = Visit(node.Arguments);
        // Contains becomes Like, which folds case for all letters; SQLite's own LIKE ignores case
        // only for ASCII letters.
        if (node.Method == StringContains)
        {
            return Expression.Call(LikeMethod, target!, args[0]);
        }
        return target == null || node.Type == typeof(void) ? node.Update(target, args) : NullSafe(target, x => node.Update(x, args));
    }

    // inner == null ? default : read(inner), for reference-typed inner values other than captured constants.
    private static Expression NullSafe(Expression inner, Func<Expression, Expression> read)
    {
        if (inner.Type.IsValueType || inner is ConstantExpression)
        {
            return read(inner);
        }
        var v = Expression.Variable(inner.Type);
        var result = read(v);
        return Expression.Block(result.Type, [v], Expression.Assign(v, inner),
            Expression.Condition(Expression.ReferenceEqual(v, Expression.Constant(null)), Expression.Default(result.Type), result));
    }

    // string.Contains as SQL LIKE '%value%': case-insensitive, false when either side is null.
    private static bool Like(string? text, string? value) =>
        text != null && value != null && text.Contains(value, StringComparison.OrdinalIgnoreCase);
}

internal sealed class SqlComparer : IComparer<object?>
{
    public static readonly SqlComparer Instance = new();

    public int Compare(object? a, object? b)
    {
        if (a == null || b == null)
        {
            return a == null ? (b == null ? 0 : -1) : 1;
        }
        if (a is string sa && b is string sb)
        {
            return string.CompareOrdinal(sa, sb);
        }
        if (a.GetType() == b.GetType() && a is IComparable c && a is not Guid)
        {
            return c.CompareTo(b);
        }
        if (a is IConvertible && b is IConvertible && a is not string && b is not string && a is not DateTime && b is not DateTime)
        {
            return Convert.ToDecimal(a).CompareTo(Convert.ToDecimal(b));
        }
        // Values of different kinds fall back to comparing their text here, whereas SQLite orders
        // any number before any text.
        return string.CompareOrdinal(SugarValues.ToText(a), SugarValues.ToText(b));
    }
}
