// Stand-in for SqlSugarCore (not served here): queries run as compiled expressions on copies of the
// stored rows, so each one gives what its C# says.
using System.Linq.Expressions;

namespace SqlSugar;

public interface ISugarQueryable<T>
{
    ISugarQueryable<T> Where(Expression<Func<T, bool>> expression);

    ISugarQueryable<T> WhereIF(bool isWhere, Expression<Func<T, bool>> expression);

    ISugarQueryable<T> GroupBy(Expression<Func<T, object>> expression);

    ISugarQueryable<T> Skip(int num);

    ISugarQueryable<T> Take(int num);

    /// <summary>
    /// After GroupBy, gives one row per group, read from its first row; SqlFunc aggregates count the group.
    /// </summary>
    ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, TResult>> expression);

    /// <summary>
    /// Fills the properties of TResult from the row's properties of the same name, converting the value.
    /// </summary>
    ISugarQueryable<TResult> Select<TResult>();

    Task<int> CountAsync();

    Task<List<T>> ToListAsync();

    Task<List<T>> ToListAsync(CancellationToken token);

    /// <summary>
    /// Null when no row matches.
    /// </summary>
    Task<T> FirstAsync();
}

internal sealed class QueryableProvider<T> : ISugarQueryable<T>
{
    private readonly Func<IEnumerable<T>> _rows;
    private readonly Func<T, object>? _groupBy;

    public QueryableProvider(Func<IEnumerable<T>> rows, Func<T, object>? groupBy = null)
    {
        _rows = rows;
        _groupBy = groupBy;
    }

    public ISugarQueryable<T> Where(Expression<Func<T, bool>> expression)
    {
        var predicate = expression.Compile();
        return new QueryableProvider<T>(() => _rows().Where(predicate), _groupBy);
    }

    public ISugarQueryable<T> WhereIF(bool isWhere, Expression<Func<T, bool>> expression) =>
        isWhere ? Where(expression) : this;

    public ISugarQueryable<T> GroupBy(Expression<Func<T, object>> expression) =>
        new QueryableProvider<T>(_rows, expression.Compile());

    /// <summary>
    /// Skip, Take and Where act here in the order they are called, each on the rows left so far.
    /// SqlSugar keeps skip and take as settings of the single SQL query it builds, so there the
    /// order of these calls does not change the result.
    /// </summary>
    public ISugarQueryable<T> Skip(int num) => new QueryableProvider<T>(() => _rows().Skip(num), _groupBy);

    public ISugarQueryable<T> Take(int num) => new QueryableProvider<T>(() => _rows().Take(num), _groupBy);

    public ISugarQueryable<TResult> Select<TResult>(Expression<Func<T, TResult>> expression)
    {
        if (_groupBy == null)
        {
            var select = expression.Compile();
            return new QueryableProvider<TResult>(() => _rows().Select(select));
        }

        var group = Expression.Parameter(typeof(IEnumerable<T>), "group");
        var body = new AggregateRewriter(group, expression.Parameters[0]).Visit(expression.Body);
        var selectGroup = Expression.Lambda<Func<T, IEnumerable<T>, TResult>>(body, expression.Parameters[0], group)
            .Compile();
        var groupBy = _groupBy;
        return new QueryableProvider<TResult>(() => _rows().GroupBy(groupBy).Select(x => selectGroup(x.First(), x)));
    }

    public ISugarQueryable<TResult> Select<TResult>()
    {
        var columns = typeof(TResult).GetProperties().Where(x => x.CanWrite)
            .Select(x => (To: x, From: typeof(T).GetProperty(x.Name))).Where(x => x.From != null).ToList();
        return new QueryableProvider<TResult>(() => _rows().Select(row =>
        {
            var result = Activator.CreateInstance<TResult>();
            foreach (var (to, from) in columns)
            {
                var value = from!.GetValue(row);
                if (value == null) continue;
                to.SetValue(result, to.PropertyType.IsInstanceOfType(value)
                    ? value
                    : Convert.ChangeType(value, Nullable.GetUnderlyingType(to.PropertyType) ?? to.PropertyType));
            }

            return result;
        }));
    }

    public Task<int> CountAsync() => Task.FromResult(_rows().Count());

    public Task<List<T>> ToListAsync() => Task.FromResult(_rows().ToList());

    public Task<List<T>> ToListAsync(CancellationToken token)
    {
        // The token is checked once, before the rows are read, and is not passed on to the read.
        token.ThrowIfCancellationRequested();
        return ToListAsync();
    }

    public Task<T> FirstAsync() => Task.FromResult(_rows().FirstOrDefault()!);

    /// <summary>
    /// Turns SqlFunc.AggregateCount(column) into the count of the group's rows whose column is not null.
    /// </summary>
    private sealed class AggregateRewriter : ExpressionVisitor
    {
        private readonly ParameterExpression _group;
        private readonly ParameterExpression _row;

        public AggregateRewriter(ParameterExpression group, ParameterExpression row)
        {
            _group = group;
            _row = row;
        }

        protected override Expression VisitMethodCall(MethodCallExpression node) =>
            node.Method.DeclaringType == typeof(SqlFunc) && node.Method.Name == nameof(SqlFunc.AggregateCount)
                ? Expression.Call(typeof(Enumerable), nameof(Enumerable.Count), new[] { typeof(T) }, _group,
                    Expression.Lambda<Func<T, bool>>(Expression.NotEqual(
                        Expression.Convert(node.Arguments[0], typeof(object)), Expression.Constant(null)), _row))
                : base.VisitMethodCall(node);
    }
}

public static class SqlFunc
{
    /// <summary>
    /// COUNT(column) of a group; only a query expression can evaluate it.
    /// </summary>
    public static int AggregateCount<TResult>(TResult thisValue) =>
        throw new NotSupportedException("SqlFunc.AggregateCount can only be used in a query expression.");
}
