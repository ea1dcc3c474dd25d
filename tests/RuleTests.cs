/*
 * Checks the storage contracts that CAP's background jobs depend on: lock leasing, retry
 * selection, expiry clean-up, delayed scheduling, monitoring queries, and a unit of work that runs
 * without CAP. Each test starts a host, resolves IDataStorage, seeds rows with Row<T> or typed
 * objects, calls one storage method, and reads the tables back to compare. The last test builds
 * its own provider with SqlSugar only, so no CAP transaction wraps its write.
 */
using DotNetCore.CAP;
using DotNetCore.CAP.Internal;
using DotNetCore.CAP.Messages;
using DotNetCore.CAP.Monitoring;
using DotNetCore.CAP.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Rendanix.CAP.SqlSugar;
using Rendanix.DataAccess.SqlSugar;
using Rendanix.DataAccess.SqlSugar.Configuration;
using Xunit;

namespace Tests;

/// <summary>
/// The rules the jobs rest on, called on the storage that CAP resolved; CAP's own processors are not
/// started, so they change no row under the test.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// Builds a message row that the retry queries would pick up by default: Failed, added ten
    /// minutes ago, version v1, no retries used. Each test overrides only the one field that should
    /// exclude a row.
    /// </summary>
    private static T Row<T>(long id, string status = "Failed", DateTime? added = null, DateTime? expiresAt = null,
        string name = "test.text", string version = "v1", int retries = 0) where T : BaseMessage, new() => new()
    {
        Id = id, StatusName = status, Added = added ?? DateTime.Now.AddMinutes(-10), ExpiresAt = expiresAt,
        Name = name, Version = version, Retries = retries, Content = "null"
    };

    [Fact]
    public async Task Lock_is_refused_until_ttl_passes_renewed_from_its_time_and_kept_from_other_instances()
    {
        using var host = await CapHost.StartAsync(start: false);
        var storage = host.Get<IDataStorage>();
        var ttl = TimeSpan.FromMilliseconds(300);
        const string key = "received_retry_v1";

        Assert.True(await storage.AcquireLockAsync(key, ttl, "a"));
        Assert.False(await storage.AcquireLockAsync(key, ttl, "b"));
        // Polls until b's acquire succeeds, which can only happen after a's 300 ms lease has
        // lapsed.
        await CapHost.Until(() => storage.AcquireLockAsync(key, ttl, "b"));

        // Holds the lock time stamped when b took over, so the renewal below can be checked
        // against it.
        var taken = (await host.Rows<CapLock>()).Single(x => x.Key == key);
        await storage.RenewLockAsync(key, TimeSpan.FromHours(1), "b");
        // a no longer holds the lock, so this renew and the release below must leave b's row
        // unchanged.
        await storage.RenewLockAsync(key, TimeSpan.FromHours(1), "a");
        await storage.ReleaseLockAsync(key, "a");
        var renewed = (await host.Rows<CapLock>()).Single(x => x.Key == key);
        // Renewal adds the new lease to the stored lock time, not to the current time: the taken
        // time plus one hour.
        Assert.Equal(("b", taken.LastLockTime.AddHours(1)), (renewed.Instance, renewed.LastLockTime));
    }

    [Fact]
    public async Task Retry_queries_take_failed_or_scheduled_rows_of_this_version_with_retries_left_before_the_look_back()
    {
        using var host = await CapHost.StartAsync(start: false);
        var storage = host.Get<IDataStorage>();
        // Seeds ids 1 to 6 and 11 to 16 in the two tables. Only the Failed and Scheduled rows meet
        // every condition.
        await Insert<CapPublished>(host, 0);
        await Insert<CapReceived>(host, 10);

        Assert.Equal(new[] { "1", "2" }, await Retried(storage.GetPublishedMessagesOfNeedRetry));
        Assert.Equal(new[] { "11", "12" }, await Retried(storage.GetReceivedMessagesOfNeedRetry));
        // Adds 250 more qualifying rows (ids 100 to 349), which makes 252 in each table.
        await host.Insert(Enumerable.Range(100, 250).Select(x => Row<CapPublished>(x)).ToArray());
        await host.Insert(Enumerable.Range(100, 250).Select(x => Row<CapReceived>(x)).ToArray());
        // Only 200 of the 252 qualifying rows come back, so each query has a cap on how many rows
        // it returns.
        Assert.Equal(200, (await storage.GetPublishedMessagesOfNeedRetry(TimeSpan.FromMinutes(4))).Count());
        Assert.Equal(200, (await storage.GetReceivedMessagesOfNeedRetry(TimeSpan.FromMinutes(4))).Count());

        // From the offset, row 3 is excluded by its Succeeded status, row 4 by version v2, row 5
        // by its 50 retries, and row 6 because it was added now, inside the four-minute look-back.
        static Task Insert<T>(IHost host, long id) where T : BaseMessage, new() => host.Insert(
            Row<T>(id + 1), Row<T>(id + 2, "Scheduled"), Row<T>(id + 3, "Succeeded"), Row<T>(id + 4, version: "v2"),
            Row<T>(id + 5, retries: 50), Row<T>(id + 6, added: DateTime.Now));

        // Sorts DbIds as strings so the check does not depend on the order the query returns rows.
        static async Task<IEnumerable<string>> Retried(Func<TimeSpan, Task<IEnumerable<MediumMessage>>> query) =>
            (await query(TimeSpan.FromMinutes(4))).Select(x => x.DbId).Order();
    }

    [Fact]
    public async Task Clean_up_removes_only_succeeded_and_failed_rows_past_expiry_from_the_named_table()
    {
        using var host = await CapHost.StartAsync(start: false);
        var storage = host.Get<IDataStorage>();
        var past = DateTime.Now.AddMinutes(-1);
        // Only rows 1 and 2 are both expired and Succeeded or Failed. Row 3 is Scheduled, row 4
        // expires later, and row 5 has no expiry.
        await host.Insert(Row<CapPublished>(1, "Succeeded", expiresAt: past), Row<CapPublished>(2, expiresAt: past),
            Row<CapPublished>(3, "Scheduled", expiresAt: past), Row<CapPublished>(4, "Succeeded", expiresAt: DateTime.Now.AddHours(1)),
            Row<CapPublished>(5));
        await host.Insert(Row<CapReceived>(6, "Succeeded", expiresAt: past));

        Assert.Equal(2, await storage.DeleteExpiresAsync("cap.Published", DateTime.Now));
        Assert.Equal(new long[] { 3, 4, 5 }, (await host.Rows<CapPublished>()).Select(x => x.Id).Order());
        // cap.Lock holds no message rows that could match, so nothing is deleted.
        Assert.Equal(0, await storage.DeleteExpiresAsync("cap.Lock", DateTime.Now));
        // The upper-case name still reaches the received table, so the table name is matched
        // without regard to case.
        Assert.Equal(1, await storage.DeleteExpiresAsync("CAP.RECEIVED", DateTime.Now));
        Assert.Empty(await host.Rows<CapReceived>());
    }

    [Fact]
    public async Task Delayed_schedule_picks_due_delayed_and_stale_queued_rows_in_one_transaction()
    {
        using var host = await CapHost.StartAsync(start: false);
        var storage = host.Get<IDataStorage>();
        var json = host.Content(0, "test.text", "later");
        // Row 1 is Delayed and due within a minute, while row 2 is not due for ten minutes. Row 3
        // has been Queued past its expiry for five minutes, while row 4 expires only now.
        await host.Insert(
            new CapPublished { Id = 1, StatusName = "Delayed", ExpiresAt = DateTime.Now.AddMinutes(1), Content = json },
            new CapPublished { Id = 2, StatusName = "Delayed", ExpiresAt = DateTime.Now.AddMinutes(10), Content = json },
            new CapPublished { Id = 3, StatusName = "Queued", ExpiresAt = DateTime.Now.AddMinutes(-5), Content = json },
            new CapPublished { Id = 4, StatusName = "Queued", ExpiresAt = DateTime.Now, Content = json });

        // The callback changes states inside the transaction and then throws. The unchanged rows
        // on the next line show the changes were rolled back.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Schedule(fail: true));
        Assert.Equal(new[] { "Delayed", "Delayed", "Queued", "Queued" }, (await host.Rows<CapPublished>()).OrderBy(x => x.Id).Select(x => x.StatusName));
        await Schedule(fail: false);
        Assert.Equal(new[] { "Succeeded", "Delayed", "Succeeded", "Queued" }, (await host.Rows<CapPublished>()).OrderBy(x => x.Id).Select(x => x.StatusName));

        Task Schedule(bool fail) => storage.ScheduleMessagesOfDelayedAsync(async (transaction, messages) =>
        {
            // Only the due Delayed row and the stale Queued row are handed over.
            Assert.Equal(new[] { "1", "3" }, messages.Select(x => x.DbId).Order());
            foreach (var message in messages) await storage.ChangePublishStateAsync(message, StatusName.Succeeded, transaction);
            if (fail) throw new InvalidOperationException();
        });
    }

    [Fact]
    public async Task Monitoring_filters_pages_from_zero_finds_by_id_and_counts_by_hour()
    {
        using var host = await CapHost.StartAsync(start: false);
        var api = host.Get<IDataStorage>().GetMonitoringApi();
        var threeHoursAgo = DateTime.Now.AddHours(-3);
        var hello = Row<CapPublished>(1, "Succeeded", name: "a", added: DateTime.Now);
        hello.Content = "Hello World";
        // Row 2 is the only Failed published row. It is dated three hours back so the hourly count
        // below has a known bucket.
        await host.Insert(hello, Row<CapPublished>(2, name: "b", added: threeHoursAgo));
        var received = new[] { Row<CapReceived>(3, "Succeeded", name: "a"), Row<CapReceived>(4, "Succeeded", name: "a") };
        (received[0].Group, received[1].Group) = ("g1", "g2");
        await host.Insert(received);

        // Queries carry no MessageType here, yet only published rows come back, even though
        // received rows 3 and 4 are also named a.
        Assert.Equal("2", await Find(new MessageQueryDto { StatusName = "Failed" }));
        Assert.Equal("1", await Find(new MessageQueryDto { Name = "a" }));
        // The lower-case term finds "Hello World", so the content filter ignores case.
        Assert.Equal("1", await Find(new MessageQueryDto { Content = "hello world" }));
        Assert.Equal("4", await Find(new MessageQueryDto { MessageType = MessageType.Subscribe, Group = "g2" }));
        // Pages count from zero: with one item per page, page 0 holds row 3 and page 1 holds row
        // 4.
        Assert.Equal("3", await Find(new MessageQueryDto { MessageType = MessageType.Subscribe, PageSize = 1, CurrentPage = 0 }));
        Assert.Equal("4", await Find(new MessageQueryDto { MessageType = MessageType.Subscribe, PageSize = 1, CurrentPage = 1 }));
        Assert.Null(await api.GetPublishedMessageAsync(99));
        Assert.Null(await api.GetReceivedMessageAsync(99));
        var hourly = await api.HourlyFailedJobs(MessageType.Publish);
        // Buckets are compared by formatted hour, so the check ignores minutes and seconds.
        Assert.Equal(1, hourly.Single(x => x.Value > 0 && x.Key.ToString("yyyy-MM-dd-HH") == threeHoursAgo.ToString("yyyy-MM-dd-HH")).Value);

        async Task<string> Find(MessageQueryDto query)
        {
            // Zero PageSize is replaced by 10 so the unpaged queries still return their single
            // match.
            query.PageSize = query.PageSize == 0 ? 10 : query.PageSize;
            var page = await api.GetMessagesAsync(query);
            // The returned page index must echo the requested CurrentPage.
            Assert.Equal(query.CurrentPage, page.PageIndex);
            return Assert.Single(page.Items!).Id;
        }
    }

    [Fact]
    public async Task Unit_of_work_without_cap_begins_no_transaction()
    {
        var services = new ServiceCollection().AddSqlSugar(new DbConnectionConfig { ConfigId = "plain" })
            .BuildServiceProvider();
        // Creates the tables with default CAP options, since this provider never registered CAP.
        await new SqlSugarStorageInitializer(Options.Create(new CapOptions())).InitializeAsync(default);

        // Runs the request with commit false.
        await JobTests.Request(null!, "written", commit: false, root: services);
        using var scope = services.CreateScope();
        // The row is still present after a request that never committed, because without CAP no
        // transaction was begun around the write.
        Assert.Equal(1, await scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapLock>>().CountAsync(x => x.Key == "written"));
    }
}
