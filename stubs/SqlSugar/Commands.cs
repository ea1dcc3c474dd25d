// Stand-in for SqlSugarCore (not served here): inserts, updates and deletes on the in-memory tables,
// each recording how to undo what it changed for the client's transaction.
using System.Linq.Expressions;
using System.Reflection;

namespace SqlSugar;

public class InsertableProvider<T>
{
    private readonly AdoProvider _ado;
    private readonly Type _type;
    private readonly List<T> _rows;

    internal InsertableProvider(AdoProvider ado, Type type, List<T> rows)
    {
        _ado = ado;
        _type = type;
        _rows = rows;
    }

    /// <summary>
    /// Refuses a row whose primary key is already stored.
    /// </summary>
    public int ExecuteCommand() => _ado.Write(_type, (rows, undo) =>
    {
        var key = MemoryDatabase.PrimaryKey(_type);
        foreach (var row in _rows)
        {
            // A key already stored throws InvalidOperationException here, whereas a database
            // server enforcing the primary key rejects the row with its own driver's exception.
            if (key != null && rows.Any(x => Equals(key.GetValue(x), key.GetValue(row))))
                throw new InvalidOperationException($"Duplicate primary key {key.GetValue(row)} in {_type.Name}.");
            var stored = MemoryDatabase.Copy(row!);
            rows.Add(stored);
            undo.Add(() => rows.Remove(stored));
        }

        return _rows.Count;
    });

    /// <summary>
    /// The task is already complete when returned, because the insert runs before this method
    /// returns.
    /// </summary>
    public Task<int> ExecuteCommandAsync() => Task.FromResult(ExecuteCommand());
}

public interface IUpdateable<T> where T : class, new()
{
    /// <summary>
    /// One column a call: x => x.Column == value.
    /// </summary>
    IUpdateable<T> SetColumns(Expression<Func<T, bool>> columns);

    /// <summary>
    /// x => new T { Column = value, ... }, each value computed from the row being updated.
    /// </summary>
    IUpdateable<T> SetColumns(Expression<Func<T, T>> columns);

    /// <summary>
    /// Leaves a column as it is where its new value is null.
    /// </summary>
    IUpdateable<T> IgnoreNullColumns(bool isIgnoreNull = true);

    IUpdateable<T> Where(Expression<Func<T, bool>> expression);

    /// <summary>
    /// Returns the number of rows changed.
    /// </summary>
    Task<int> ExecuteCommandAsync(CancellationToken token = default);
}

internal sealed class UpdateableProvider<T> : IUpdateable<T> where T : class, new()
{
    private readonly AdoProvider _ado;
    private readonly List<(PropertyInfo Column, Func<T, object?> Value)> _columns = new();
    private readonly List<Func<T, bool>> _where = new();
    private bool _ignoreNull;

    public UpdateableProvider(AdoProvider ado)
    {
        _ado = ado;
    }

    public IUpdateable<T> SetColumns(Expression<Func<T, bool>> columns)
    {
        var equal = (BinaryExpression)columns.Body;
        var column = equal.Left is UnaryExpression { NodeType: ExpressionType.Convert } convert
            ? convert.Operand
            : equal.Left;
        return Set(((MemberExpression)column).Member, equal.Right, columns.Parameters[0]);
    }

    public IUpdateable<T> SetColumns(Expression<Func<T, T>> columns)
    {
        foreach (var binding in ((MemberInitExpression)columns.Body).Bindings.Cast<MemberAssignment>())
            Set(binding.Member, binding.Expression, columns.Parameters[0]);
        return this;
    }

    public IUpdateable<T> IgnoreNullColumns(bool isIgnoreNull = true)
    {
        _ignoreNull = isIgnoreNull;
        return this;
    }

    public IUpdateable<T> Where(Expression<Func<T, bool>> expression)
    {
        _where.Add(expression.Compile());
        return this;
    }

    public Task<int> ExecuteCommandAsync(CancellationToken token = default)
    {
        // The token is checked only once, before the update starts. No row is checked against it
        // after that.
        token.ThrowIfCancellationRequested();
        return Task.FromResult(_ado.Write(typeof(T), (rows, undo) =>
        {
            var count = 0;
            for (var i = 0; i < rows.Count; i++)
            {
                var row = (T)rows[i];
                if (!_where.All(x => x(row))) continue;
                var updated = (T)MemoryDatabase.Copy(row);
                foreach (var (column, value) in _columns)
                {
                    var newValue = value(row);
                    if (newValue != null || !_ignoreNull) column.SetValue(updated, newValue);
                }

                rows[i] = updated;
                count++;
                undo.Add(() =>
                {
                    var index = rows.IndexOf(updated);
                    if (index >= 0) rows[index] = row;
                });
            }

            return count;
        }));
    }

    private UpdateableProvider<T> Set(MemberInfo column, Expression value, ParameterExpression row)
    {
        _columns.Add(((PropertyInfo)column,
            Expression.Lambda<Func<T, object?>>(Expression.Convert(value, typeof(object)), row).Compile()));
        return this;
    }
}

public interface IDeleteable<T> where T : class, new()
{
    IDeleteable<T> Where(Expression<Func<T, bool>> expression);

    /// <summary>
    /// Splits a server's delete into batches; in memory the rows go at once.
    /// </summary>
    IDeleteable<T> PageSize(int pageSize);

    /// <summary>
    /// Returns the number of rows deleted.
    /// </summary>
    Task<int> ExecuteCommandAsync();
}

internal sealed class DeleteableProvider<T> : IDeleteable<T> where T : class, new()
{
    private readonly AdoProvider _ado;
    private readonly List<Func<T, bool>> _where = new();

    public DeleteableProvider(AdoProvider ado)
    {
        _ado = ado;
    }

    public IDeleteable<T> Where(Expression<Func<T, bool>> expression)
    {
        _where.Add(expression.Compile());
        return this;
    }

    public IDeleteable<T> PageSize(int pageSize) => this;

    public Task<int> ExecuteCommandAsync() => Task.FromResult(_ado.Write(typeof(T), (rows, undo) =>
    {
        var deleted = rows.Where(x => _where.All(where => where((T)x))).ToList();
        foreach (var row in deleted)
        {
            rows.Remove(row);
            undo.Add(() => rows.Add(row));
        }

        return deleted.Count;
    }));
}
