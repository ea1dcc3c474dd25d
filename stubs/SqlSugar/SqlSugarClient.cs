// Stand-in for SqlSugarCore (not served here): connections, clients and code-first table creation,
// over the in-memory databases of AdoProvider.cs.
using System.Collections;

namespace SqlSugar;

public class ConnectionConfig
{
    public object? ConfigId { get; set; }

    /// <summary>
    /// Stands in for the server that a connection string would name.
    /// </summary>
    internal MemoryDatabase Database { get; } = new();
}

public interface ISqlSugarClient : IDisposable
{
    AdoProvider Ado { get; }

    CodeFirstProvider CodeFirst { get; }

    ISugarQueryable<T> Queryable<T>();

    InsertableProvider<T> Insertable<T>(T insertObj) where T : class, new();

    IUpdateable<T> Updateable<T>() where T : class, new();

    IDeleteable<T> Deleteable<T>() where T : class, new();

    StorageableMethodInfo StorageableByObject(object singleEntityObjectOrListObject);
}

public class SqlSugarClient : ISqlSugarClient
{
    public SqlSugarClient(ConnectionConfig config)
    {
        Ado = new AdoProvider(config.Database);
        CodeFirst = new CodeFirstProvider(config.Database);
    }

    public AdoProvider Ado { get; }

    public CodeFirstProvider CodeFirst { get; }

    public ISugarQueryable<T> Queryable<T>() => new QueryableProvider<T>(Ado.Read<T>);

    public InsertableProvider<T> Insertable<T>(T insertObj) where T : class, new() =>
        new(Ado, typeof(T), new List<T> { insertObj });

    public IUpdateable<T> Updateable<T>() where T : class, new() => new UpdateableProvider<T>(Ado);

    public IDeleteable<T> Deleteable<T>() where T : class, new() => new DeleteableProvider<T>(Ado);

    /// <summary>
    /// Takes a list of entities.
    /// </summary>
    public StorageableMethodInfo StorageableByObject(object singleEntityObjectOrListObject) =>
        new(Ado, singleEntityObjectOrListObject.GetType().GetGenericArguments()[0],
            ((IEnumerable)singleEntityObjectOrListObject).Cast<object>().ToList());

    /// <summary>
    /// Closing a connection rolls back what it has not committed.
    /// </summary>
    public void Dispose() => Ado.RollbackTran();
}

/// <summary>
/// Works on the first connection, and hands out a client for any of them.
/// </summary>
public class SqlSugarScope : SqlSugarClient
{
    private readonly List<ConnectionConfig> _configs;

    public SqlSugarScope(List<ConnectionConfig> configs) : base(configs[0])
    {
        _configs = configs;
    }

    public ISqlSugarClient GetConnectionScope(object? configId) =>
        new SqlSugarClient(_configs.First(x => Equals(x.ConfigId, configId)));
}

public class CodeFirstProvider
{
    private readonly MemoryDatabase _database;

    internal CodeFirstProvider(MemoryDatabase database)
    {
        _database = database;
    }

    /// <summary>
    /// Creates the tables that do not exist yet; the columns come from the entity types themselves.
    /// </summary>
    public void InitTables(params Type[] entityTypes)
    {
        foreach (var type in entityTypes) _database.CreateTable(type);
    }
}

public class StorageableMethodInfo
{
    private readonly AdoProvider _ado;
    private readonly Type _type;
    private readonly List<object> _rows;

    internal StorageableMethodInfo(AdoProvider ado, Type type, List<object> rows)
    {
        _ado = ado;
        _type = type;
        _rows = rows;
    }

    /// <summary>
    /// Splits the rows by primary key: AsInsertable holds those whose key is not stored yet.
    /// </summary>
    public StorageableResult ToStorage()
    {
        var key = MemoryDatabase.PrimaryKey(_type)!;
        var stored = _ado.Read(_type).Select(key.GetValue).ToHashSet();
        return new StorageableResult(new InsertableProvider<object>(_ado, _type,
            _rows.Where(x => !stored.Contains(key.GetValue(x))).ToList()));
    }
}

public class StorageableResult
{
    internal StorageableResult(InsertableProvider<object> asInsertable)
    {
        AsInsertable = asInsertable;
    }

    public InsertableProvider<object> AsInsertable { get; }
}
