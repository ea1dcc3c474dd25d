// Stand-in for a CAP transport and its broker (no transport package is served here): an in-memory
// message queue inside the process. Each consumer group has its own queue, bound to the topics it
// subscribes to.
using System.Collections.Concurrent;
using System.Threading.Channels;
using DotNetCore.CAP;
using DotNetCore.CAP.Messages;
using DotNetCore.CAP.Transport;
using Microsoft.Extensions.DependencyInjection;

namespace DotNetCore.CAP.MemoryQueue
{
    /// <summary>
    /// The broker.
    /// </summary>
    internal sealed class MemoryQueue
    {
        private readonly ConcurrentDictionary<string, Group> _groups = new();

        public static BrokerAddress Address => new("MemoryQueue", "in-process");

        public Group Bind(string groupName, IEnumerable<string> topics)
        {
            var group = _groups.GetOrAdd(groupName, _ => new Group());
            lock (group.Topics) group.Topics.UnionWith(topics);
            return group;
        }

        /// <summary>
        /// Every group bound to the message's name gets its own copy, carrying the group's name.
        /// </summary>
        public void Send(TransportMessage message)
        {
            foreach (var (name, group) in _groups)
            {
                lock (group.Topics)
                    if (!group.Topics.Contains(message.GetName())) continue;
                var headers = new Dictionary<string, string?>(message.Headers) { [Headers.Group] = name };
                group.Messages.Writer.TryWrite(new TransportMessage(headers, message.Body));
            }
        }

        internal sealed class Group
        {
            public HashSet<string> Topics { get; } = new();

            public Channel<TransportMessage> Messages { get; } = Channel.CreateUnbounded<TransportMessage>();
        }
    }

    internal sealed class MemoryTransport : ITransport
    {
        private readonly MemoryQueue _queue;

        public MemoryTransport(MemoryQueue queue)
        {
            _queue = queue;
        }

        public BrokerAddress BrokerAddress => MemoryQueue.Address;

        public Task<OperateResult> SendAsync(TransportMessage message)
        {
            _queue.Send(message);
            return Task.FromResult(OperateResult.Success);
        }
    }

    internal sealed class MemoryConsumerClientFactory : IConsumerClientFactory
    {
        private readonly MemoryQueue _queue;

        public MemoryConsumerClientFactory(MemoryQueue queue)
        {
            _queue = queue;
        }

        public Task<IConsumerClient> CreateAsync(string groupName, byte groupConcurrent) =>
            Task.FromResult<IConsumerClient>(new MemoryConsumerClient(_queue, groupName));
    }

    /// <summary>
    /// Clients of one group compete for the messages of the group's queue.
    /// </summary>
    internal sealed class MemoryConsumerClient : IConsumerClient
    {
        private readonly MemoryQueue _queue;
        private readonly string _groupName;
        private MemoryQueue.Group? _group;

        public MemoryConsumerClient(MemoryQueue queue, string groupName)
        {
            _queue = queue;
            _groupName = groupName;
        }

        public BrokerAddress BrokerAddress => MemoryQueue.Address;

        public Func<TransportMessage, object?, Task>? OnMessageCallback { get; set; }

        public Action<LogMessageEventArgs>? OnLogCallback { get; set; }

        /// <summary>
        /// Binds the group's queue while CAP starts, so messages published before the listeners run
        /// wait in it.
        /// </summary>
        public Task<ICollection<string>> FetchTopicsAsync(IEnumerable<string> topicNames)
        {
            var topics = topicNames.ToList();
            _queue.Bind(_groupName, topics);
            return Task.FromResult<ICollection<string>>(topics);
        }

        public Task SubscribeAsync(IEnumerable<string> topics)
        {
            _group = _queue.Bind(_groupName, topics);
            return Task.CompletedTask;
        }

        public async Task ListeningAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            await foreach (var message in _group!.Messages.Reader.ReadAllAsync(cancellationToken))
                await OnMessageCallback!(message, message);
        }

        /// <summary>
        /// The message left the queue when it was read.
        /// </summary>
        public Task CommitAsync(object? sender) => Task.CompletedTask;

        /// <summary>
        /// Puts the message back for the group to read again.
        /// </summary>
        public Task RejectAsync(object? sender)
        {
            _group!.Messages.Writer.TryWrite((TransportMessage)sender!);
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    internal sealed class MemoryQueueCapOptionsExtension : ICapOptionsExtension
    {
        public void AddServices(IServiceCollection services)
        {
            services.AddSingleton(new CapMessageQueueMakerService("MemoryQueue"));
            services.AddSingleton<MemoryQueue>();
            services.AddSingleton<ITransport, MemoryTransport>();
            services.AddSingleton<IConsumerClientFactory, MemoryConsumerClientFactory>();
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class MemoryQueueCapOptionsExtensions
    {
        /// <summary>
        /// Use the in-memory message queue as CAP's transport.
        /// </summary>
        public static CapOptions UseMemoryQueue(this CapOptions options)
        {
            options.RegisterExtension(new DotNetCore.CAP.MemoryQueue.MemoryQueueCapOptionsExtension());
            return options;
        }
    }
}
