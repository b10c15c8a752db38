// Stand-in for the outside Moonlit library, which no package registry serves: only what this project calls.
using Moonlit.Messaging;
using Newtonsoft.Json;
using System;

namespace Moonlit.Messaging
{
    /// <summary>
    /// The message bus: publishes a message on an exchange.
    /// </summary>
    public interface IMessageTopic
    {
        void PublishMessage(string exchangeName, object message, MessageOptions options);
    }

    public class MessageOptions
    {
        public string MsgId { get; set; }
        public string MessageType { get; set; }
    }
}

namespace Moonlit
{
    /// <summary>
    /// Stand-in for the bus, whose transport can't be had here: writes each published message as one
    /// line to standard output.
    /// </summary>
    public class ConsoleMessageTopic : IMessageTopic
    {
        public void PublishMessage(string exchangeName, object message, MessageOptions options)
        {
            Console.WriteLine($"published exchange={exchangeName} msgId={options.MsgId} type={options.MessageType} body={JsonConvert.SerializeObject(message)}");
        }
    }
}
