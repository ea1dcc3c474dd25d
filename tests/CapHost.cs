using System.Collections.Concurrent;
using DotNetCore.CAP;
using DotNetCore.CAP.Messages;
using DotNetCore.CAP.Persistence;
using DotNetCore.CAP.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Rendanix.DataAccess.SqlSugar;
using Rendanix.DataAccess.SqlSugar.Configuration;
using Xunit;

// SqlSugarContext is static, so hosts are made one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// A host as an application makes it: the Rendanix registration with a connection of its own, CAP with
/// UseSqlSugar() and the in-memory queue, and one subscriber.
/// </summary>
internal static class CapHost
{
    public static async Task<IHost> StartAsync(Action<CapOptions>? configure = null, bool start = true,
        Func<IHost, Task>? beforeStart = null)
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Logging.ClearProviders();
        builder.Services.AddSqlSugar(new DbConnectionConfig { ConfigId = "test" });
        builder.Services.AddCap(x =>
        {
            x.UseSqlSugar();
            x.UseMemoryQueue();
            configure?.Invoke(x);
        });
        builder.Services.AddSingleton<Subscriber>();
        var host = builder.Build();
        if (!start)
        {
            await host.Get<IStorageInitializer>().InitializeAsync(default);
            return host;
        }

        if (beforeStart != null) await beforeStart(host);
        // Started here, CAP has made its tables and bound its consumers before the host runs.
        await host.Get<IBootstrapper>().BootstrapAsync();
        await host.StartAsync();
        return host;
    }

    public static T Get<T>(this IHost host) where T : notnull => host.Services.GetRequiredService<T>();

    public static async Task Until(Func<Task<bool>> condition)
    {
        for (var i = 0; i < 200; i++)
        {
            if (await condition()) return;
            await Task.Delay(50);
        }

        Assert.Fail("The condition was not met within 10 s.");
    }

    public static async Task<List<T>> Rows<T>(this IHost host) where T : class, new()
    {
        using var scope = host.Services.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<T>>().AsQueryable().ToListAsync();
    }

    public static async Task Insert<T>(this IHost host, params T[] rows) where T : class, new()
    {
        using var scope = host.Services.CreateScope();
        foreach (var row in rows) await scope.ServiceProvider.GetRequiredService<ISqlSugarRepository<T>>().InsertAsync(row);
    }

    /// <summary>
    /// A stored message as CAP serializes it, for the given topic and group.
    /// </summary>
    public static string Content(this IHost host, long id, string name, string value, string group = "g.v1") =>
        host.Get<ISerializer>().Serialize(new Message(new Dictionary<string, string?>
        {
            [Headers.MessageId] = id.ToString(), [Headers.MessageName] = name, [Headers.Group] = group,
            [Headers.Type] = "String", [Headers.SentTime] = DateTime.Now.ToString()
        }, value));
}

public class Subscriber : ICapSubscribe
{
    public ConcurrentQueue<string> Received { get; } = new();

    [CapSubscribe("test.text", Group = "g")]
    public void Text(string text) => Received.Enqueue(text);

    [CapSubscribe("test.fail", Group = "g")]
    public void Fail(string text) => throw new InvalidOperationException(text);

    [CapSubscribe("test.number", Group = "g")]
    public void Number(int number) => Received.Enqueue(number.ToString());
}
