// Runs the SqlSugar storage in CAP: publishes each argument, receives it, then shows what was stored.
using DotNetCore.CAP;
using DotNetCore.CAP.Messages;
using DotNetCore.CAP.Monitoring;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Rendanix.DataAccess.SqlSugar;
using Rendanix.DataAccess.SqlSugar.Configuration;

// Reads messages from the command line, or prints usage and stops when there are none. It builds a
// host whose CAP stores messages through the SqlSugar registration and carries them on the
// in-memory queue. It publishes each argument to one topic that Subscriber handles and waits until
// monitoring counts every message as published and received. Then it prints the statistics and the
// stored rows of both kinds.
if (args.Length == 0)
{
    Console.WriteLine("Usage: dotnet run --project example -- <message> [<message> ...]");
    return;
}

var builder = Host.CreateApplicationBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
// One connection, so it is the default one, on which each DI scope gets its client.
builder.Services.AddSqlSugar(new DbConnectionConfig { ConfigId = "main" });
builder.Services.AddCap(x =>
{
    x.UseSqlSugar();
    x.UseMemoryQueue();
});
builder.Services.AddSingleton<Subscriber>();

using var host = builder.Build();
// Started here, CAP has made its tables and bound its consumers before anything is published.
await host.Services.GetRequiredService<IBootstrapper>().BootstrapAsync();
await host.StartAsync();

var publisher = host.Services.GetRequiredService<ICapPublisher>();
foreach (var text in args) await publisher.PublishAsync("example.text", text);

var monitoring = host.Services.GetRequiredService<DotNetCore.CAP.Persistence.IDataStorage>().GetMonitoringApi();
// Polls every 50 ms at most 200 times, about 10 s; with two arguments it stops once both succeeded
// counts reach 2, and on timeout it still prints whatever is stored.
for (var i = 0; i < 200 && (await monitoring.PublishedSucceededCount() < args.Length ||
                            await monitoring.ReceivedSucceededCount() < args.Length); i++)
    await Task.Delay(50);

var statistics = await monitoring.GetStatisticsAsync();
Console.WriteLine($"Published succeeded: {statistics.PublishedSucceeded}, failed: {statistics.PublishedFailed}; " +
                  $"received succeeded: {statistics.ReceivedSucceeded}, failed: {statistics.ReceivedFailed}");
foreach (var type in new[] { MessageType.Publish, MessageType.Subscribe })
{
    // Only the first 100 messages of each type are listed.
    var page = await monitoring.GetMessagesAsync(new MessageQueryDto { MessageType = type, PageSize = 100 });
    foreach (var message in page.Items!)
        Console.WriteLine($"{type}: {message.Name} {message.Content} {message.StatusName}");
}

await host.StopAsync();

public class Subscriber : ICapSubscribe
{
    [CapSubscribe("example.text")]
    public void Handle(string text) => Console.WriteLine($"Received: {text}");
}
