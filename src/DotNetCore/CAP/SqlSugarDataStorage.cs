/*
 * Persists CAP published (outgoing) and received (incoming) messages and named lock rows through
 * SqlSugar repositories, resolving them from a new DI scope on each call. Message state is stored
 * as a string ("Scheduled", "Delayed", "Queued", "Failed", "Succeeded"), and the retry, scheduling
 * and cleanup queries filter on these strings. Publish-side writes can join a caller's
 * SqlTransaction through its Client. The delayed-message scheduler opens its own transaction,
 * passes it to a callback and commits afterwards. Locks are conditional updates to existing rows
 * keyed by name, and ids are longs in the tables but strings in MediumMessage.DbId.
 */
using DotNetCore.CAP.Internal;
using DotNetCore.CAP.Messages;
using DotNetCore.CAP.Monitoring;
using DotNetCore.CAP.Persistence;
using DotNetCore.CAP.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Rendanix.CAP.SqlSugar;
using Rendanix.DataAccess.SqlSugar;
using SqlSugar;

namespace DotNetCore.CAP;



/// <summary>
/// CAP SqlSugar 消息存储持久化
/// </summary>
public class SqlSugarDataStorage : IDataStorage
{
    /// <summary>
    /// This type persists CAP published and received messages and the shared lock rows through
    /// scoped SqlSugar repositories.
    /// </summary>
    private readonly IOptions<CapOptions> _capOptions;
    /// <summary>
    /// Every operation creates its own scope from this factory, so each repository and its database
    /// context last only for that one call.
    /// </summary>
    private readonly IServiceScopeFactory _factory;
    private readonly ISerializer _serializer;
    /// <summary>
    /// Supplies the database ids for received rows; published rows take their id from the message
    /// itself.
    /// </summary>
    private readonly ISnowflakeId _snowflakeId;
    /// <summary>
    /// Its Version value is written into every stored row.
    /// </summary>
    private readonly IOptions<SqlSugarOptions> _options;

    public SqlSugarDataStorage(IServiceScopeFactory factory, IOptions<CapOptions> capOptions,
        ISerializer serializer, ISnowflakeId snowflakeId, IOptions<SqlSugarOptions> options)
    {
        _factory = factory;
        _capOptions = capOptions;
        _serializer = serializer;
        _snowflakeId = snowflakeId;
        _options = options;
    }

    public async Task<bool> AcquireLockAsync(string key, TimeSpan ttl, string instance,
       CancellationToken token = default)
    {
        //当前节点正常占用锁时锁时间会大于预期, 则无法获取锁,当前节点被占用锁时间长大于预期则获取锁成功
        using var scope = _factory.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapLock>>();
        // The update only matches a row whose LastLockTime is older than now minus ttl, and the
        // row must already exist because nothing is inserted. With ttl = 30s and a lock taken at
        // 10:00:00, an attempt at 10:00:20 uses the cutoff 09:59:50, so no row matches and the
        // lock is not acquired. At 10:00:40 the cutoff is 10:00:10, so the row matches and this
        // instance takes it over. The repository's result is returned as is.
        return await repository.UpdateAsync(x => new CapLock()
            {
                Key = x.Key,
                Instance = instance,
                LastLockTime = DateTime.Now
            }, y => y.Key == key && y.LastLockTime < DateTime.Now.Subtract(ttl), false, token)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Release matches on both key and instance, so an instance that no longer holds the lock
    /// changes nothing. LastLockTime goes back to the seeded minimum, so any instance can acquire
    /// at once.
    /// </summary>
    public async Task ReleaseLockAsync(string key, string instance, CancellationToken token = default)
    {
        using var scope = _factory.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapLock>>();
        await repository.UpdateAsync(x => new CapLock()
            {
                Key = x.Key,
                Instance = "",
                LastLockTime = System.Data.SqlTypes.SqlDateTime.MinValue.Value
            }, y => y.Key == key && y.Instance == instance, false, token)
            .ConfigureAwait(false);
    }

    public async Task RenewLockAsync(string key, TimeSpan ttl, string instance,
        CancellationToken token = default)
    {
        using var scope = _factory.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapLock>>();
        // The extension is added to the stored LastLockTime, not to now. A lock stamped 10:00:00
        // renewed with ttl = 30s becomes 10:00:30, so with the same ttl, other instances can only
        // acquire it after 10:01:00. The Instance condition means a renewal by a non-holder
        // changes nothing.
        await repository.UpdateAsync(x => new CapLock()
            {
                Key = x.Key,
                Instance = x.Instance,
                LastLockTime = x.LastLockTime.Add(ttl),
            }, y => y.Key == key && y.Instance == instance, false, token)
            .ConfigureAwait(false);
    }

    public async Task ChangePublishStateToDelayedAsync(string[] ids)
    {
        using var scope = _factory.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapPublished>>();

        // long.Parse throws on a non-numeric id before any database work is done, so none of the
        // rows is updated.
        var idArray = ids.Select(long.Parse).ToArray();

        // In SqlSugar, SetColumns with == assigns the column; it does not compare it.
        await repository.AsUpdateable().SetColumns(it => it.StatusName == "Delayed").Where(x => idArray.Contains(x.Id))
            .ExecuteCommandAsync().ConfigureAwait(false);

    }

    public async Task ChangePublishStateAsync(MediumMessage message, StatusName state, object transaction = null)
    {
        var id = message.DbId.ToLong();

        // The "G" format gives the enum member name, for example StatusName.Succeeded becomes
        // "Succeeded", which matches the strings the queries filter on.
        var statusName = state.ToString("G");
        // Origin is serialized again so that any header changes made while processing are stored
        // with the new state.
        var content = _serializer.Serialize(message.Origin);

        // An id of zero or less writes nothing.
        if (id > 0)
        {
            if (transaction == null)
            {
                using var scope = _factory.CreateScope();
                var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapPublished>>();
                await repository.AsUpdateable().SetColumns(x => x.Content == content)
                    .SetColumns(x => x.Retries == message.Retries)
                    .SetColumns(x => x.ExpiresAt == message.ExpiresAt)
                    .SetColumns(x => x.StatusName == statusName).Where(x => x.Id == id)
                    .ExecuteCommandAsync().ConfigureAwait(false);
            }
            else if (transaction is SqlTransaction dbTransaction)
            {
                // Running through the transaction's Client makes the update commit or roll back
                // together with the caller's work. A transaction object of any other type writes
                // nothing.
                await dbTransaction.Client.Updateable<CapPublished>().SetColumns(x => x.Content == content)
                    .SetColumns(x => x.Retries == message.Retries)
                    .SetColumns(x => x.ExpiresAt == message.ExpiresAt)
                    .SetColumns(x => x.StatusName == statusName).Where(x => x.Id == id)
                    .ExecuteCommandAsync().ConfigureAwait(false);
            }
        }
    }

    public async Task ChangeReceiveStateAsync(MediumMessage message, StatusName state)
    {
        // Same update as the publish path, but received rows are always written outside any
        // transaction.
        var id = message.DbId.ToLong();
        var statusName = state.ToString("G");
        var content = _serializer.Serialize(message.Origin);

        if (id > 0)
        {
            using var scope = _factory.CreateScope();
            var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapReceived>>();
            await repository.AsUpdateable().SetColumns(x => x.Content == content)
                .SetColumns(x => x.Retries == message.Retries)
                .SetColumns(x => x.ExpiresAt == message.ExpiresAt)
                .SetColumns(x => x.StatusName == statusName).Where(x => x.Id == id)
                .ExecuteCommandAsync().ConfigureAwait(false);
        }
    }

    public async Task<MediumMessage> StoreMessageAsync(string name, Message content, object? transaction = null)
    {
        // DbId comes from the message's own id, so the row and the broker message share one
        // identifier.
        var message = new MediumMessage
        {
            DbId = content.GetId(),
            Origin = content,
            Content = _serializer.Serialize(content),
            Added = DateTime.Now,
            ExpiresAt = null,
            Retries = 0
        };
        // New rows start as "Scheduled" with a null ExpiresAt and Retries 0. This state lets the
        // retry query pick them up once they are older than its lookback window.
        var msg = new CapPublished
        {
            Id = message.DbId.ToLong(),
            Name = name,
            Version = _options.Value.Version,
            Content = message.Content,
            Retries = message.Retries,
            Added = message.Added,
            ExpiresAt = message.ExpiresAt,
            StatusName = "Scheduled"
        };
        if (transaction == null)
        {
            using var scope = _factory.CreateScope();
            var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapPublished>>();
            await repository.InsertAsync(msg).ConfigureAwait(false);
        }
        else if (transaction is SqlTransaction dbTransaction)
        {
            // The insert joins the caller's transaction, so the message is stored only if the
            // caller's business data commits. A transaction of any other type inserts nothing, yet
            // the MediumMessage is still returned.
            await dbTransaction.Client.Insertable(msg).ExecuteCommandAsync().ConfigureAwait(false);
        }

        return message;
    }

    public async Task StoreReceivedExceptionMessageAsync(string name, string group, string content)
    {
        using var scope = _factory.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapReceived>>();

        // Retries is set to FailedRetryCount, so the retry query (Retries < FailedRetryCount)
        // never selects this row. Its "Failed" status and ExpiresAt of now plus
        // FailedMessageExpiredAfter seconds let DeleteExpiresAsync remove it after that time.
        await repository.InsertAsync(new CapReceived()
        {
            Id = _snowflakeId.NextId(),
            Name = name,
            Version = _options.Value.Version,
            Group = group,
            Content = content,
            Retries = _capOptions.Value.FailedRetryCount,
            Added = DateTime.Now,
            ExpiresAt = DateTime.Now.AddSeconds(_capOptions.Value.FailedMessageExpiredAfter),
            StatusName = "Failed"
        }).ConfigureAwait(false);
    }

    public async Task<MediumMessage> StoreReceivedMessageAsync(string name, string group, Message message)
    {
        using var scope = _factory.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapReceived>>();

        var mdMessage = new MediumMessage
        {
            DbId = _snowflakeId.NextId().ToString(),
            Origin = message,
            Added = DateTime.Now,
            ExpiresAt = null,
            Retries = 0
        };

        var received = new CapReceived
        {
            Id = mdMessage.DbId.ToLong(),
            Name = name,
            Version = _options.Value.Version,
            Group = group,
            Content = _serializer.Serialize(mdMessage.Origin),
            Retries = mdMessage.Retries,
            Added = mdMessage.Added,
            ExpiresAt = mdMessage.ExpiresAt,
            StatusName = "Scheduled"
        };

        await repository.InsertAsync(received).ConfigureAwait(false);

        return mdMessage;
    }

    public async Task<int> DeleteExpiresAsync(string table, DateTime timeout, int batchCount = 1000,
        CancellationToken token = default)
    {
        // Only finished rows are removed. Rows that are Scheduled, Delayed or Queued stay
        // regardless of their age.
        string[] statusNames = { "Succeeded", "Failed" };
        var result = 0;
        // The table is chosen by name suffix. A name that ends with neither "Published" nor
        // "Received" deletes nothing and returns 0.
        if (table.EndsWith("Published", StringComparison.OrdinalIgnoreCase))
        {
            using var scope = _factory.CreateScope();
            var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapPublished>>();
            // The token is set on the ADO context so that the delete command itself can be
            // cancelled.
            repository.Context.Ado.CancellationToken = token;
            // A row with a null ExpiresAt does not satisfy ExpiresAt < timeout in SQL, so new or
            // unexpired rows are kept. batchCount is passed as the page size.
            result += await repository.AsDeleteable().Where(x => x.ExpiresAt < timeout && statusNames.Contains(x.StatusName))
                .PageSize(batchCount).ExecuteCommandAsync().ConfigureAwait(false);
        }

        if (table.EndsWith("Received", StringComparison.OrdinalIgnoreCase))
        {
            using var scope = _factory.CreateScope();
            var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapReceived>>();
            repository.Context.Ado.CancellationToken = token;
            result += await repository.AsDeleteable().Where(x => x.ExpiresAt < timeout && statusNames.Contains(x.StatusName))
                .PageSize(batchCount).ExecuteCommandAsync().ConfigureAwait(false);
        }

        return result;
    }

    public async Task<IEnumerable<MediumMessage>> GetPublishedMessagesOfNeedRetry(TimeSpan lookbackSeconds)
    {
        using var scope = _factory.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapPublished>>();
        // For example, with a lookback of 4 minutes at 10:10, only rows added before 10:06
        // qualify, which leaves recent messages to their first attempt.
        var fourMinAgo = DateTime.Now.Subtract(lookbackSeconds);
        var statusNames = new[] { "Failed", "Scheduled" };

        // Only rows below the retry limit and matching CapOptions.Version are selected, at most
        // 200 per call. Only four columns are read, and deserialization runs in memory after
        // ToListAsync, so ExpiresAt stays null on the results.
        var messageList = (await repository.AsQueryable()
            .Where(x => x.Retries < _capOptions.Value.FailedRetryCount &&
                        x.Version == _capOptions.Value.Version &&
                        x.Added < fourMinAgo &&
                        statusNames.Contains(x.StatusName)).Select(x => new
            {
                x.Id,
                x.Content,
                x.Retries,
                x.Added
            }).Take(200).ToListAsync().ConfigureAwait(false)).Select(x => new MediumMessage
        {
            DbId = x.Id.ToString(),
            Origin = _serializer.Deserialize(x.Content),
            Retries = x.Retries,
            Added = x.Added
        }).ToList();

        return messageList;
    }

    public async Task<IEnumerable<MediumMessage>> GetReceivedMessagesOfNeedRetry(TimeSpan lookbackSeconds)
    {
        using var scope = _factory.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapReceived>>();
        var fourMinAgo = DateTime.Now.Subtract(lookbackSeconds);
        var statusNames = new[] { "Failed", "Scheduled" };
        // Mirrors the published query on the received table, with the same 200-row cap and the
        // same version and status filters.
        var messageList = (await repository.AsQueryable()
            .Where(x => x.Retries < _capOptions.Value.FailedRetryCount &&
                        x.Version == _capOptions.Value.Version &&
                        x.Added < fourMinAgo &&
                        statusNames.Contains(x.StatusName)).Select(x => new
            {
                x.Id,
                x.Content,
                x.Retries,
                x.Added
            }).Take(200).ToListAsync().ConfigureAwait(false))
        .Select(x => new MediumMessage
        {
            DbId = x.Id.ToString(),
            Origin = _serializer.Deserialize(x.Content),
            Retries = x.Retries,
            Added = x.Added
        }).ToList();
        return messageList;
    }
    /// <summary>
    /// 计划任务使用,用来投递消息发布到mq/当前实例延迟消息到期投递
    /// </summary>
    public async Task ScheduleMessagesOfDelayedAsync(Func<object, IEnumerable<MediumMessage>, Task> scheduleTask,
        CancellationToken token = default)
    {
        using var scope = _factory.CreateScope();

        // The transaction is opened before the reads, and the same object is passed to
        // scheduleTask, so the callback's state changes run inside it.
        using var trans = new SqlTransaction(scope.ServiceProvider);
        await trans.BeginTransactionAsync(token);

        var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapPublished>>();

        // 扫描所有当前开启延迟消息或者重试队列的消息
        var delayMessages =
            await repository.AsQueryable().Where(x => x.StatusName == "Delayed" && x.ExpiresAt < DateTime.Now.AddMinutes(2))
                .Select(x => new
                {
                    x.Id,
                    x.Content,
                    x.Retries,
                    x.Added,
                    x.ExpiresAt
                }).ToListAsync(token).ConfigureAwait(false);

        //异常导致消息长时间未发出的,另外一个实例取到了,在取消息集合中排除当前延迟的消息,避免重复投递
        var queueMessages =
            await repository.AsQueryable().Where(x => x.StatusName == "Queued" && x.ExpiresAt < DateTime.Now.AddMinutes(-1))
                .Select(x => new
                {
                    x.Id,
                    x.Content,
                    x.Retries,
                    x.Added,
                    x.ExpiresAt
                }).ToListAsync(token).ConfigureAwait(false);

        // Both projections have the same anonymous shape, so Union applies, and DistinctBy on Id
        // keeps one entry for a row that appears in both lists. If only one list has values, that
        // list is used alone.
        var repeatedMessages = (delayMessages.HasVal() && queueMessages.HasVal()) ? delayMessages.Union(queueMessages).DistinctBy(x => x.Id) : (delayMessages.HasVal() ? delayMessages : queueMessages);

        var messageList = new List<MediumMessage>();
        if (repeatedMessages.HasVal())
        {
            foreach (var message in repeatedMessages)
            {
                // Unlike the retry queries, ExpiresAt is carried over so the callback knows each
                // message's due time.
                messageList.Add(new MediumMessage
                {
                    DbId = message.Id.ToString(),
                    Origin = _serializer.Deserialize(message.Content),
                    Retries = message.Retries,
                    Added = message.Added,
                    ExpiresAt = message.ExpiresAt
                });
            }
        }

        // The commit below runs only after the callback finishes; if the callback throws,
        // CommitAsync is never reached.
        await scheduleTask(trans, messageList);

        await trans.CommitAsync(token);
    }

    public async Task<int> DeletePublishedMessageAsync(long id)
    {
        using var scope = _factory.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapPublished>>();
        // Returns the number of affected rows, which is 0 when no row has that id.
        return await repository.AsDeleteable().Where(x => x.Id == id).ExecuteCommandAsync().ConfigureAwait(false);
    }

    public async Task<int> DeleteReceivedMessageAsync(long id)
    {
        using var scope = _factory.CreateScope();
        var repository = scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapReceived>>();
        return await repository.AsDeleteable().Where(x => x.Id == id).ExecuteCommandAsync().ConfigureAwait(false);
    }

    public IMonitoringApi GetMonitoringApi()
    {
        // Each call builds a new monitoring API that shares this storage's scope factory and
        // serializer.
        return new SqlSugarMonitoringApi(_factory, _serializer);
    }
}
