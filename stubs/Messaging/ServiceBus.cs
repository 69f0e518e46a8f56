// Stands in for the maker's package TELTATRO.Messaging.Core (namespaces .ServiceBus and .ServiceBus.Configuration), which no registry serves.
using Newtonsoft.Json;
using TELTATRO.Messaging.Core.ServiceBus.Configuration;

namespace TELTATRO.Messaging.Core.ServiceBus.Configuration
{
    /// <summary>
    /// The services that own a queue on the bus.
    /// </summary>
    public enum KnownService
    {
        Workflow
    }
}

namespace TELTATRO.Messaging.Core.ServiceBus
{
    public interface IServiceBusPublisherFactory<T>
    {
        IServiceBusPublisher<T> CreateMessagePublisher(KnownService knownService, bool ensureQueueExists);
    }

    public interface IServiceBusPublisher<T>
    {
        /// <summary>
        /// Serializes the message with the given type name handling and puts it on the queue.
        /// </summary>
        Task EnqueueMessage(T message, TypeNameHandling typeNameHandling);
    }
}
