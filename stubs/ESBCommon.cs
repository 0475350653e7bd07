// Stand-in for the platform's bus library Aspen.ixreRio.ESBCommon (the maker's; cannot be had):
// only the members ObviVo calls, with the bus handed on to RabbitMQ.Client.
using System;
using System.Collections.Generic;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace Aspen.ixreRio.ESBCommon
{
    public static class GlobalNames
    {
        public const string COMPONENT_NAME_WEBSOCKET_SERVER = "WebSocketServer";
    }

    public interface IMessageProcessor
    {
        void processMessage(ESBDeliveryEventArgs ea);
    }

    public interface IESBEventProperties
    {
        string CorrelationId { get; }
    }

    public class ESBDeliveryEventArgs
    {
        public byte[] Body { get; set; }
        public IESBEventProperties BasicProperties { get; set; }
    }

    internal class ESBEventProperties : IESBEventProperties
    {
        public string CorrelationId { get; set; }
    }

    /// <summary>
    /// Consumes QUEUE, bound to EXCHANGE under its own name, and hands every delivery to the
    /// processor; publishes with reply-to and correlation id set.
    /// </summary>
    public class ESBConnectionHandler
    {
        private readonly IMessageProcessor processor;
        private readonly Dictionary<string, string> settings;
        private IConnection connection;
        private IModel publishChannel;

        public ESBConnectionHandler(IMessageProcessor processor, Dictionary<string, string> settings)
        {
            this.processor = processor;
            this.settings = settings;
        }

        public void initialize()
        {
            connection = Broker.Connect(settings);
            IModel channel = connection.CreateModel();
            string queue = settings["QUEUE"];
            channel.QueueDeclare(queue, false, false, false, null);
            if (settings.TryGetValue("EXCHANGE", out string exchange) && !string.IsNullOrEmpty(exchange))
            {
                Broker.DeclareExchange(channel, exchange);
                channel.QueueBind(queue, exchange, queue);
            }
            var consumer = new EventingBasicConsumer(channel);
            consumer.Received += (sender, ea) => processor.processMessage(new ESBDeliveryEventArgs
            {
                Body = ea.Body.ToArray(),
                BasicProperties = new ESBEventProperties { CorrelationId = ea.BasicProperties.CorrelationId }
            });
            channel.BasicConsume(queue, true, consumer);
            publishChannel = connection.CreateModel();
        }

        public void publish(string exchange, string route, string replyTo, string correlationID, string bindId, byte[] body)
        {
            lock (publishChannel)
            {
                Broker.DeclareExchange(publishChannel, exchange);
                IBasicProperties properties = publishChannel.CreateBasicProperties();
                properties.ReplyTo = replyTo;
                properties.CorrelationId = correlationID;
                if (bindId != null)
                {
                    properties.Headers = new Dictionary<string, object> { { "bindId", bindId } };
                }
                publishChannel.BasicPublish(exchange, route, properties, body);
            }
        }

        public void terminate()
        {
            connection?.Close();
        }
    }

    /// <summary>Connects with the BROKER_ADDRESS, BROKER_PORT, USERNAME, PASSWORD and PASSWORD_ENCODING keys.</summary>
    internal static class Broker
    {
        internal static IConnection Connect(Dictionary<string, string> settings)
        {
            var factory = new ConnectionFactory { HostName = settings["BROKER_ADDRESS"] };
            if (settings.TryGetValue("BROKER_PORT", out string port) && !string.IsNullOrEmpty(port))
            {
                factory.Port = int.Parse(port);
            }
            if (settings.TryGetValue("USERNAME", out string user))
            {
                string password = settings["PASSWORD"];
                settings.TryGetValue("PASSWORD_ENCODING", out string encoding);
                if (encoding == "AT_0")
                {
                    password = SimpleCoder.decode(password, 4, 6);
                }
                else if (encoding == "AT_1")
                {
                    password = SimpleExpanderCoder.decode(password);
                }
                factory.UserName = user;
                factory.Password = password;
            }
            return factory.CreateConnection();
        }

        /// <summary>Every exchange on this bus is a topic exchange, declared the same way by all.</summary>
        internal static void DeclareExchange(IModel channel, string exchange)
        {
            if (!string.IsNullOrEmpty(exchange))
            {
                channel.ExchangeDeclare(exchange, ExchangeType.Topic);
            }
        }
    }

    /// <summary>Hides the platform's passwords. No decoder is written here: an encoded password is refused.</summary>
    public static class SimpleCoder
    {
        public static string decode(string encoded, int offset, int step)
        {
            throw new NotSupportedException("Encoded bus passwords are not supported; set ESBPasswordEncoding to NONE.");
        }
    }

    /// <summary>Hides the platform's passwords. No decoder is written here: an encoded password is refused.</summary>
    public static class SimpleExpanderCoder
    {
        public static string decode(string encoded)
        {
            throw new NotSupportedException("Encoded bus passwords are not supported; set ESBPasswordEncoding to NONE.");
        }
    }
}
