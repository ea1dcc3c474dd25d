/*
 * Checks each job of the SqlSugar storage through a running CAP host. Every test starts its own
 * host with CapHost, acts through the publisher, the storage or a repository, and reads back the
 * published, received and lock rows and what Subscriber got. Delivery and retries run in the
 * background, so results are awaited with CapHost.Until, which polls for up to 10 s. Transactions
 * are driven by hand, either with SqlTransaction inside SqlSugarTransaction or with
 * SqlSugarUnitOfWork on a built filter context, and only committed work must be delivered and
 * kept.
 */
using System.Data.SqlTypes;
using DotNetCore.CAP;
using DotNetCore.CAP.Messages;
using DotNetCore.CAP.Monitoring;
using DotNetCore.CAP.Persistence;
using DotNetCore.CAP.Transport;
using Furion.DatabaseAccessor;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Rendanix.CAP.SqlSugar;
using Rendanix.DataAccess.SqlSugar;
using Xunit;

namespace Tests;

/// <summary>
/// One test for each job of the storage, run through CAP.
/// </summary>
public class JobTests
{
    [Fact]
    public async Task Register_adds_the_storage_and_follows_the_cap_version()
    {
        // The null argument is refused before any host is built; the host then runs with CAP's
        // version set to v2, which must reach the stored published row.
        Assert.Throws<ArgumentNullException>(() => new CapOptions().UseSqlSugar(null!));
        using var host = await CapHost.StartAsync(x => x.Version = "v2");

        Assert.Equal("SqlSugar", host.Get<CapStorageMarkerService>().Name);
        Assert.IsType<SqlSugarDataStorage>(host.Get<IDataStorage>());
        Assert.IsType<SqlSugarStorageInitializer>(host.Get<IStorageInitializer>());
        await host.Get<ICapPublisher>().PublishAsync("test.text", "versioned");
        await CapHost.Until(async () => (await host.Rows<CapPublished>()).Any(x => x.Version == "v2"));
    }

    [Fact]
    public async Task Initialize_makes_the_tables_and_seeds_the_locks_once()
    {
        using var host = await CapHost.StartAsync();
        var initializer = host.Get<IStorageInitializer>();
        // CapHost already initialised the storage while bootstrapping, so this is a second run;
        // the asserts show it adds no rows, leaving exactly the two lock keys of version v1 with
        // the minimum SQL date as their last lock time.
        await initializer.InitializeAsync(default);

        var locks = await host.Rows<CapLock>();
        Assert.Equal(new[] { "publish_retry_v1", "received_retry_v1" }, locks.Select(x => x.Key).Order());
        Assert.All(locks, x => Assert.Equal(SqlDateTime.MinValue.Value, x.LastLockTime));
        Assert.Empty(await host.Rows<CapReceived>());
        Assert.Equal(new[] { "cap.Published", "cap.Received", "cap.Lock" }, new[]
            { initializer.GetPublishedTableName(), initializer.GetReceivedTableName(), initializer.GetLockTableName() });
    }

    [Fact]
    public async Task Publish_stores_the_message_and_marks_it_succeeded_once_sent()
    {
        using var host = await CapHost.StartAsync();
        await host.Get<ICapPublisher>().PublishAsync("test.text", "hello");

        // A published row counts as done once it is Succeeded and carries an expiry still in the
        // future.
        await CapHost.Until(async () => (await host.Rows<CapPublished>()).Any(x =>
            x.Name == "test.text" && x.StatusName == "Succeeded" && x.ExpiresAt > DateTime.Now));
    }

    [Fact]
    public async Task Receive_stores_each_message_as_succeeded_or_failed()
    {
        using var host = await CapHost.StartAsync();
        var publisher = host.Get<ICapPublisher>();
        await publisher.PublishAsync("test.text", "hello");
        await publisher.PublishAsync("test.fail", "boom");
        await publisher.PublishAsync("test.number", "not a number");

        // Waits until no received row is still Scheduled, then looks each one up by topic.
        await CapHost.Until(async () => (await host.Rows<CapReceived>()).Count(x => x.StatusName != "Scheduled") == 3);
        var received = (await host.Rows<CapReceived>()).ToDictionary(x => x.Name!);
        // Only the text handler enqueues, so the failing and the unbindable messages leave just
        // hello; the asserts then pin the group with its version suffix and the retries stored for
        // a handler that throws and for content that cannot bind to int.
        Assert.Equal("hello", Assert.Single(host.Get<Subscriber>().Received));
        Assert.Equal(("Succeeded", "g.v1"), (received["test.text"].StatusName, received["test.text"].Group));
        Assert.Equal(("Failed", 3), (received["test.fail"].StatusName, received["test.fail"].Retries));
        Assert.Equal(("Failed", 50), (received["test.number"].StatusName, received["test.number"].Retries));
    }

    [Fact]
    public async Task Publish_in_a_transaction_is_sent_only_after_commit()
    {
        using var host = await CapHost.StartAsync();
        await InTransaction(host, "committed", commit: true);
        await InTransaction(host, "rolled back", commit: false);
        await host.Get<ICapPublisher>().PublishAsync("test.text", "after");

        await CapHost.Until(() => Task.FromResult(host.Get<Subscriber>().Received.Contains("after")));
        // Ordered, the received texts are exactly after and committed: the committed publish is
        // delivered once, and the rolled back one is neither delivered nor, by the next assert,
        // stored.
        Assert.Equal(new[] { "after", "committed" }, host.Get<Subscriber>().Received.Order());
        Assert.DoesNotContain(await host.Rows<CapPublished>(), x => x.Content!.Contains("rolled back"));
    }

    private static Task InTransaction(IHost host, string text, bool commit) => Task.Run(async () =>
    {
        using var scope = host.Services.CreateScope();
        var publisher = host.Get<ICapPublisher>();
        // SqlTransaction takes the client of this scope, so the publish below is written inside
        // that client's open transaction.
        using var transaction = new SqlSugarTransaction(host.Get<IDispatcher>(), new SqlTransaction(scope.ServiceProvider));
        ((SqlTransaction)transaction.DbTransaction!).BeginTransaction();
        publisher.Transaction = transaction;
        await publisher.PublishAsync("test.text", text);
        Assert.DoesNotContain(text, host.Get<Subscriber>().Received);
        if (commit) await transaction.CommitAsync();
        else await transaction.RollbackAsync();
    });

    [Fact]
    public async Task Unit_of_work_commits_or_rolls_back_the_request()
    {
        using var host = await CapHost.StartAsync();
        await Request(host, "kept", commit: true);
        await Request(host, "dropped", commit: false);

        await CapHost.Until(() => Task.FromResult(host.Get<Subscriber>().Received.Contains("kept")));
        // The lock table serves as the request's own write: kept is there and dropped is not,
        // beside the two seeded keys, and only the committed request left a published row.
        Assert.Equal(new[] { "kept", "publish_retry_v1", "received_retry_v1" },
            (await host.Rows<CapLock>()).Select(x => x.Key).Order());
        Assert.Single(await host.Rows<CapPublished>());
    }

    /// <summary>
    /// Does the web framework's part: a request scope, a filter context on it, and the unit of work around
    /// a publish and a write.
    /// </summary>
    internal static Task Request(IHost host, string text, bool commit, IServiceProvider? root = null) => Task.Run(async () =>
    {
        // The filter context carries this scope as its request services, the same scope whose
        // repository makes the write below; with root given, the scope and the unit of work come
        // from that provider and no message is published.
        using var scope = (root ?? host.Services).CreateScope();
        var context = new AuthorizationFilterContext(new ActionContext(
            new DefaultHttpContext { RequestServices = scope.ServiceProvider }, new RouteData(), new ActionDescriptor()),
            new List<IFilterMetadata>());
        var unitOfWork = new SqlSugarUnitOfWork(root ?? host.Services);
        var attribute = new UnitOfWorkAttribute();

        unitOfWork.BeginTransaction(context, attribute);
        await scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<CapLock>>().InsertAsync(new CapLock { Key = text });
        if (root == null) await host.Get<ICapPublisher>().PublishAsync("test.text", text);
        // Commit or rollback, then OnCompleted, as the web framework would end the request.
        if (commit) unitOfWork.CommitTransaction(context, attribute);
        else unitOfWork.RollbackTransaction(context, attribute);
        unitOfWork.OnCompleted(context, context);
    });

    [Fact]
    public async Task Delayed_publish_is_sent_when_due_and_put_back_to_delayed_at_shutdown()
    {
        using var host = await CapHost.StartAsync();
        var publisher = host.Get<ICapPublisher>();
        // The 300 ms message falls due well inside the 10 s that Until waits, while the 50 s one
        // is still Queued when the host stops and must be stored as Delayed again after StopAsync.
        await publisher.PublishDelayAsync(TimeSpan.FromMilliseconds(300), "test.text", "soon");
        await publisher.PublishDelayAsync(TimeSpan.FromSeconds(50), "test.text", "later");

        await CapHost.Until(() => Task.FromResult(host.Get<Subscriber>().Received.Contains("soon")));
        Assert.Contains(await host.Rows<CapPublished>(), x => x.Content!.Contains("later") && x.StatusName == "Queued");
        await host.StopAsync();
        await CapHost.Until(async () =>
            (await host.Rows<CapPublished>()).Any(x => x.Content!.Contains("later") && x.StatusName == "Delayed"));
    }

    [Fact]
    public async Task Retry_resends_and_reruns_failed_messages_under_the_storage_lock()
    {
        using var host = await CapHost.StartAsync(x => x.UseStorageLock = true, beforeStart: async host =>
        {
            // Tables must exist before the rows go in, since writing to a table never created
            // fails; both rows are Failed, dated ten minutes back with no expiry, and hold content
            // serialised as CAP stores it.
            await host.Get<IStorageInitializer>().InitializeAsync(default);
            var added = DateTime.Now.AddMinutes(-10);
            await host.Insert(new CapPublished
            {
                Id = 1, Name = "test.text", Version = "v1", StatusName = "Failed", Added = added, ExpiresAt = null,
                Content = host.Content(1, "test.text", "resent")
            });
            await host.Insert(new CapReceived
            {
                Id = 2, Name = "test.text", Version = "v1", Group = "g.v1", StatusName = "Failed", Added = added, ExpiresAt = null,
                Content = host.Content(2, "test.text", "rerun")
            });
        });

        await CapHost.Until(async () => (await host.Rows<CapPublished>()).Single(x => x.Id == 1).StatusName == "Succeeded"
                                        && (await host.Rows<CapReceived>()).Single(x => x.Id == 2).StatusName == "Succeeded");
        // The resent published row is consumed again as resent and the received row is rerun as
        // rerun, each delivered once, and both locks end with an empty instance, so they were
        // released.
        await CapHost.Until(() => Task.FromResult(host.Get<Subscriber>().Received.Order().SequenceEqual(new[] { "rerun", "resent" })));
        await CapHost.Until(async () => (await host.Rows<CapLock>()).All(x => x.Instance == ""));
    }

    [Fact]
    public async Task Storage_lock_is_taken_by_one_instance_and_freed_by_release()
    {
        using var host = await CapHost.StartAsync();
        var storage = host.Get<IDataStorage>();
        var ttl = TimeSpan.FromMinutes(5);

        // Instance a holds the key for five minutes, so b is refused until a releases it.
        Assert.True(await storage.AcquireLockAsync("publish_retry_v1", ttl, "a"));
        Assert.False(await storage.AcquireLockAsync("publish_retry_v1", ttl, "b"));
        await storage.ReleaseLockAsync("publish_retry_v1", "a");
        Assert.True(await storage.AcquireLockAsync("publish_retry_v1", ttl, "b"));
    }

    [Fact]
    public async Task Expired_clean_up_returns_the_rows_removed()
    {
        using var host = await CapHost.StartAsync();
        await host.Insert(new CapReceived { Id = 1, StatusName = "Succeeded", ExpiresAt = DateTime.Now.AddMinutes(-1) });

        // The row expired a minute ago, so a clean-up up to now removes it and reports one row.
        Assert.Equal(1, await host.Get<IDataStorage>().DeleteExpiresAsync("cap.Received", DateTime.Now));
        Assert.Empty(await host.Rows<CapReceived>());
    }

    [Fact]
    public async Task Monitoring_shows_what_was_published_and_received()
    {
        using var host = await CapHost.StartAsync();
        await host.Get<ICapPublisher>().PublishAsync("test.text", "watched");
        var api = host.Get<IDataStorage>().GetMonitoringApi();
        await CapHost.Until(async () => await api.ReceivedSucceededCount() == 1 && await api.PublishedSucceededCount() == 1);

        var statistics = await api.GetStatisticsAsync();
        // One success each way, with nothing failed or delayed, in the statistics and in the
        // failed counts alike.
        Assert.Equal((1, 1, 0, 0, 0), (statistics.PublishedSucceeded, statistics.ReceivedSucceeded,
            statistics.PublishedFailed, statistics.ReceivedFailed, statistics.PublishedDelayed));
        Assert.Equal((0, 0), (await api.PublishedFailedCount(), await api.ReceivedFailedCount()));
        var page = await api.GetMessagesAsync(new MessageQueryDto { MessageType = MessageType.Subscribe, PageSize = 10 });
        var item = Assert.Single(page.Items!);
        Assert.Equal(("test.text", "g.v1", 1L), (item.Name, item.Group, page.Totals));
        // The received row's stored content reads back as the original value.
        Assert.Equal("watched", (await api.GetReceivedMessageAsync(long.Parse(item.Id)))!.Origin.Value!.ToString());
        var hourly = await api.HourlySucceededJobs(MessageType.Publish);
        // The hourly view has 24 buckets, which together hold the one published success.
        Assert.Equal((24, 1), (hourly.Count, hourly.Values.Sum()));
    }

    [Fact]
    public async Task Delete_one_message_by_id()
    {
        using var host = await CapHost.StartAsync();
        await host.Insert(new CapPublished { Id = 7 });
        await host.Insert(new CapReceived { Id = 8 });
        var storage = host.Get<IDataStorage>();

        Assert.Equal((1, 1), (await storage.DeletePublishedMessageAsync(7), await storage.DeleteReceivedMessageAsync(8)));
        // Rows inserted with only an id are enough to delete by id; a second delete finds nothing
        // and returns 0.
        Assert.Equal(0, await storage.DeletePublishedMessageAsync(7));
        Assert.Empty(await host.Rows<CapPublished>());
        Assert.Empty(await host.Rows<CapReceived>());
    }
}
