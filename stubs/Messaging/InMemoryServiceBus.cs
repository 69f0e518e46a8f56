// Stand-in for the service bus server: each service's queue is held in memory.
using System.Collections.Concurrent;
using Newtonsoft.Json;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;

namespace TELTATRO.Messaging.Core.ServiceBus;

/// <summary>
/// Keeps every enqueued message, serialized as JSON with the type name handling given, in the
/// queue of its service. Queues always exist here, so ensureQueueExists changes nothing.
/// </summary>
public class InMemoryServiceBus<T> : IServiceBusPublisherFactory<T>
{
    private readonly ConcurrentDictionary<KnownService, ConcurrentQueue<string>> _queues = new();

    public IServiceBusPublisher<T> CreateMessagePublisher(KnownService knownService, bool ensureQueueExists) =>
        new Publisher(_queues.GetOrAdd(knownService, _ => new ConcurrentQueue<string>()));

    /// <summary>
    /// The JSON of each message enqueued for the service, oldest first.
    /// </summary>
    public IReadOnlyList<string> GetMessages(KnownService knownService) =>
        _queues.TryGetValue(knownService, out var queue) ? queue.ToArray() : [];

    private class Publisher(ConcurrentQueue<string> queue) : IServiceBusPublisher<T>
    {
        public Task EnqueueMessage(T message, TypeNameHandling typeNameHandling)
        {
            queue.Enqueue(JsonConvert.SerializeObject(message, new JsonSerializerSettings { TypeNameHandling = typeNameHandling }));
            return Task.CompletedTask;
        }
    }
}
