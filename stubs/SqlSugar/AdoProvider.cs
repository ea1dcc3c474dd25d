// Stand-in for SqlSugarCore (not served here): the database server is replaced by tables kept in memory,
// one database per connection config, and a transaction by an undo log kept on one client.
using System.Reflection;

namespace SqlSugar;

/// <summary>
/// The tables of one connection; every client made for that connection shares them.
/// </summary>
internal sealed class MemoryDatabase
{
    private static readonly MethodInfo CloneMethod =
        typeof(object).GetMethod(nameof(MemberwiseClone), BindingFlags.Instance | BindingFlags.NonPublic)!;

    private readonly Dictionary<Type, List<object>> _tables = new();

    public void CreateTable(Type type)
    {
        lock (this) _tables.TryAdd(type, new List<object>());
    }

    /// <summary>
    /// Runs work on a table under the database lock; a table that was never created fails, as on a server.
    /// </summary>
    public TResult Use<TResult>(Type type, Func<List<object>, TResult> work)
    {
        lock (this)
        {
            if (!_tables.TryGetValue(type, out var rows))
                throw new InvalidOperationException(
                    $"Table '{type.GetCustomAttribute<SugarTable>()?.TableName ?? type.Name}' does not exist.");
            return work(rows);
        }
    }

    /// <summary>
    /// Rows go in and come out as copies, so no object outside changes a table.
    /// </summary>
    public static object Copy(object row) => CloneMethod.Invoke(row, null)!;

    public static PropertyInfo? PrimaryKey(Type type) =>
        type.GetProperties().FirstOrDefault(p => p.GetCustomAttribute<SugarColumn>()?.IsPrimaryKey == true);
}

public class AdoProvider
{
    private readonly MemoryDatabase _database;
    private List<Action>? _undo;

    internal AdoProvider(MemoryDatabase database)
    {
        _database = database;
    }

    /// <summary>
    /// Checked before each write.
    /// </summary>
    public CancellationToken CancellationToken { get; set; }

    public void BeginTran() => _undo ??= new List<Action>();

    public void CommitTran() => _undo = null;

    /// <summary>
    /// Undoes this client's writes since BeginTran, newest first; with no transaction begun it does nothing.
    /// </summary>
    public void RollbackTran()
    {
        var undo = _undo;
        _undo = null;
        if (undo == null) return;
        lock (_database)
        {
            for (var i = undo.Count - 1; i >= 0; i--) undo[i]();
        }
    }

    internal List<object> Read(Type type) => _database.Use(type, rows => rows.Select(MemoryDatabase.Copy).ToList());

    internal List<T> Read<T>() => Read(typeof(T)).Cast<T>().ToList();

    /// <summary>
    /// Runs a write that records how to undo each change it makes, and keeps that record while a
    /// transaction is open.
    /// </summary>
    internal int Write(Type type, Func<List<object>, List<Action>, int> command)
    {
        CancellationToken.ThrowIfCancellationRequested();
        var undo = new List<Action>();
        var count = _database.Use(type, rows => command(rows, undo));
        _undo?.AddRange(undo);
        return count;
    }
}
