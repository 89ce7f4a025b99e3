// Stand-in for the outside message library: a small working replacement with only the members that
// the repository tool and the server stand-in call. It carries messages as JSON through a RabbitMQ
// broker. Every message goes to one exchange, routed by its type's name; a request carries the
// sender's own queue as ReplyTo and a CorrelationId, and its reply comes back to that queue.
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using NationalInstruments.Skyline.Repository.RepositoryMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.ServiceManagerMessages;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Client.Exceptions;

namespace NationalInstruments.Skyline.MessageBus
{
    /// <summary>
    /// Thrown when the message bus cannot be reached.
    /// </summary>
    public class SkylineException : Exception
    {
        public SkylineException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Opens the AMQP connection to the broker named by the AMQP_HOST and AMQP_PORT environment
    /// variables (localhost and 5672 when unset).
    /// </summary>
    public class AmqpConnectionManager
    {
        private IConnection _connection;

        /// <summary>
        /// Opens the connection, or returns the one already open.
        /// </summary>
        /// <param name="timeoutMsecs">How long to wait for the broker.</param>
        /// <returns>The open connection.</returns>
        public IConnection OpenConnection(int timeoutMsecs)
        {
            if (_connection != null)
            {
                return _connection;
            }

            var factory = new ConnectionFactory
            {
                HostName = Environment.GetEnvironmentVariable("AMQP_HOST") ?? "localhost",
                Port = int.Parse(Environment.GetEnvironmentVariable("AMQP_PORT") ?? "5672"),
                RequestedConnectionTimeout = TimeSpan.FromMilliseconds(timeoutMsecs),
            };
            try
            {
                _connection = factory.CreateConnection();
                return _connection;
            }
            catch (BrokerUnreachableException e)
            {
                throw new SkylineException("Unable to connect to the message broker.", e);
            }
        }
    }

    /// <summary>
    /// Holds what a message service is built from.
    /// </summary>
    public class MessageServiceBuilder
    {
        public MessageServiceBuilder(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public AmqpConnectionManager ConnectionManager { get; set; }
    }

    /// <summary>
    /// A message as it arrives from the bus: its type's name and its JSON body.
    /// </summary>
    public class GenericMessage
    {
        public string MessageType { get; set; }

        public string Body { get; set; }

        public string ReplyTo { get; set; }

        public string CorrelationId { get; set; }

        public T To<T>()
        {
            return JsonSerializer.Deserialize<T>(Body);
        }

        public RepositoryListFeedsResponse ToRepositoryListFeedsResponse() => To<RepositoryListFeedsResponse>();

        public RepositoryUploadPackageResponse ToRepositoryUploadPackageResponse() => To<RepositoryUploadPackageResponse>();

        public RepositoryAddPackageReferencesResponse ToRepositoryAddPackageReferencesResponse() => To<RepositoryAddPackageReferencesResponse>();

        public RepositoryFeedJobCompleteBroadcast ToRepositoryFeedJobCompleteBroadcast() => To<RepositoryFeedJobCompleteBroadcast>();

        public RepositoryPackageJobCompleteBroadcast ToRepositoryPackageJobCompleteBroadcast() => To<RepositoryPackageJobCompleteBroadcast>();

        public SvcMgrGetServiceInfoSnapshotResponse ToSvcMgrGetServiceInfoSnapshotResponse() => To<SvcMgrGetServiceInfoSnapshotResponse>();
    }

    /// <summary>
    /// Sends and receives messages on the bus through its own exclusive queue.
    /// </summary>
    public sealed class MessageService : IDisposable
    {
        private const string ExchangeName = "NationalInstruments.Skyline.MessageBus";
        private const int DefaultTimeoutMsecs = 30000;

        private readonly IConnection _connection;
        private readonly IModel _channel;
        private readonly string _queueName;
        private readonly object _publishLock = new object();
        private readonly ConcurrentDictionary<string, TaskCompletionSource<GenericMessage>> _pendingReplies = new ConcurrentDictionary<string, TaskCompletionSource<GenericMessage>>();
        private readonly ConcurrentDictionary<string, Action<GenericMessage>> _callbacks = new ConcurrentDictionary<string, Action<GenericMessage>>();

        public MessageService(MessageServiceBuilder builder)
        {
            _connection = builder.ConnectionManager.OpenConnection(DefaultTimeoutMsecs);
            _channel = _connection.CreateModel();
            _channel.ExchangeDeclare(ExchangeName, ExchangeType.Direct);
            _queueName = _channel.QueueDeclare(builder.Name + "." + Guid.NewGuid(), false, true, true).QueueName;
            var consumer = new EventingBasicConsumer(_channel);
            consumer.Received += OnReceived;
            _channel.BasicConsume(_queueName, true, consumer);
        }

        /// <summary>
        /// Hands every broadcast of a message type to a callback.
        /// </summary>
        public void RegisterCallback(Type messageType, Action<GenericMessage> callback)
        {
            _callbacks[messageType.Name] = callback;
            _channel.QueueBind(_queueName, ExchangeName, messageType.Name);
        }

        /// <summary>
        /// Sends a request and waits for its reply.
        /// </summary>
        /// <returns>The reply, or null when none comes within the timeout.</returns>
        public GenericMessage PublishSynchronousMessage(object request, int timeoutMsecs = DefaultTimeoutMsecs)
        {
            string correlationId = Guid.NewGuid().ToString();
            var reply = new TaskCompletionSource<GenericMessage>();
            _pendingReplies[correlationId] = reply;
            Publish(ExchangeName, request.GetType().Name, request, correlationId);
            bool replied = reply.Task.Wait(timeoutMsecs);
            _pendingReplies.TryRemove(correlationId, out _);
            return replied ? reply.Task.Result : null;
        }

        /// <summary>
        /// Publishes a broadcast, or, given the request that it answers, a reply to that request's sender.
        /// </summary>
        public void PublishMessage(object message, GenericMessage inReplyTo = null)
        {
            if (inReplyTo == null)
            {
                Publish(ExchangeName, message.GetType().Name, message, null);
            }
            else
            {
                Publish(string.Empty, inReplyTo.ReplyTo, message, inReplyTo.CorrelationId);
            }
        }

        public void Dispose()
        {
            _channel.Close();
            _connection.Close();
        }

        private void Publish(string exchange, string routingKey, object message, string correlationId)
        {
            lock (_publishLock)
            {
                IBasicProperties properties = _channel.CreateBasicProperties();
                properties.Type = message.GetType().Name;
                properties.ReplyTo = _queueName;
                properties.CorrelationId = correlationId;
                _channel.BasicPublish(exchange, routingKey, properties, JsonSerializer.SerializeToUtf8Bytes(message, message.GetType()));
            }
        }

        private void OnReceived(object sender, BasicDeliverEventArgs delivery)
        {
            var message = new GenericMessage
            {
                MessageType = delivery.BasicProperties.Type,
                Body = Encoding.UTF8.GetString(delivery.Body.Span),
                ReplyTo = delivery.BasicProperties.ReplyTo,
                CorrelationId = delivery.BasicProperties.CorrelationId,
            };
            if (message.CorrelationId != null && _pendingReplies.TryGetValue(message.CorrelationId, out TaskCompletionSource<GenericMessage> reply))
            {
                reply.TrySetResult(message);
            }
            else if (_callbacks.TryGetValue(message.MessageType, out Action<GenericMessage> callback))
            {
                callback(message);
            }
        }
    }

    public static class StringExtensions
    {
        public static bool EqualsIgnoringCase(this string value, string other)
        {
            return string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
        }
    }
}
