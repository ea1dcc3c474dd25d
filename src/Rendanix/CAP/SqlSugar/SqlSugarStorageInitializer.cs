/*
 * Prepares CAP storage in each configured SqlSugar database at startup. For every connection
 * config, it creates the lock, published and received tables from their entity classes. It then
 * seeds two retry lock rows whose keys carry the CAP version. The table-name getters return fixed
 * strings that don't depend on any options. InitializeAsync does all of this synchronously and
 * returns an already completed task.
 */
using System.Data.SqlTypes;
using Rendanix.DataAccess.SqlSugar;
using Rendanix.DataAccess.SqlSugar.Configuration;
using DotNetCore.CAP;
using DotNetCore.CAP.Persistence;
using Furion;
using Microsoft.Extensions.Options;
using SqlSugar;

namespace Rendanix.CAP.SqlSugar;

/// <summary>
/// CAP存储实现
/// </summary>
public class SqlSugarStorageInitializer : IStorageInitializer
{
    private readonly IOptions<CapOptions> _capOptions;

    /// <summary>
    /// 构造
    /// </summary>
    public SqlSugarStorageInitializer(IOptions<CapOptions> capOptions)
    {
        _capOptions = capOptions;
    }

    /// <summary>
    /// 获取CAP锁定表名称
    /// </summary>
    /// <returns></returns>
    public string GetLockTableName() => "cap.Lock";

    /// <summary>
    /// 获取CAP发布消息表名称
    /// </summary>
    /// <returns></returns>
    public string GetPublishedTableName() => "cap.Published";

    /// <summary>
    /// 获取CAP接收消息表名称
    /// </summary>
    /// <returns></returns>
    public string GetReceivedTableName() => "cap.Received";

    /// <summary>
    /// 初始化
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Each config is handled in turn through the shared tenant scope, which selects the
        // database by the config's ConfigId.
        SqlSugarContext.DbConnectionOptions.ConnectionConfigs.ForEach(x =>
            InitDatabase(SqlSugarContext.Tenant as SqlSugarScope, x));
        return Task.CompletedTask;
    }

    private void InitDatabase(SqlSugarScope db, DbConnectionConfig config)
    {
        var connectionScope = db.GetConnectionScope(config.ConfigId);
        var types = new List<Type>
        {
            typeof(CapLock),
            typeof(CapPublished),
            typeof(CapReceived),
        };

        // Builds the three tables from the SugarTable, SugarColumn and SugarIndex attributes on
        // the entity classes.
        connectionScope.CodeFirst.InitTables(types.ToArray());
        
        // With Version "v1" the keys become publish_retry_v1 and received_retry_v1. LastLockTime
        // uses the earliest value a SQL datetime column accepts, because DateTime.MinValue lies
        // outside that range.
        var lockers = new List<CapLock>()
        {
            new()
            {
                // The retry processors suffix the key with the CAP version.
                Key = $"publish_retry_{_capOptions.Value.Version}", 
                Instance = "",
                LastLockTime = SqlDateTime.MinValue.Value
            },
            new()
            {
                Key = $"received_retry_{_capOptions.Value.Version}", 
                Instance = "",
                LastLockTime = SqlDateTime.MinValue.Value
            },
        };

        // Storageable sorts the rows by primary key and only the insertable ones are written, so
        // an existing lock row keeps its Instance and LastLockTime across restarts.
        connectionScope.StorageableByObject(lockers).ToStorage().AsInsertable.ExecuteCommand(); //不存在插入
    }
}
