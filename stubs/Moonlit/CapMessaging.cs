// Stand-in for the outside Moonlit library, which no package registry serves: only what this project calls.
namespace Moonlit.EntityFrameworkCore.CapMessaging
{
    /// <summary>
    /// A message queued in the outbox table, waiting to be published.
    /// </summary>
    public class CapMessage
    {
        public long Id { get; set; }
        public string ExchangeName { get; set; }
        public string MessagePayload { get; set; }
        public string MessageType { get; set; }
    }

    /// <summary>
    /// The archived copy of an outbox message once it has been handled.
    /// </summary>
    public class CapMessageHistory
    {
        public long Id { get; set; }
        public string ExchangeName { get; set; }
        public string MessagePayload { get; set; }
        public string MessageType { get; set; }

        public static CapMessageHistory Create(CapMessage message)
        {
            return new CapMessageHistory
            {
                Id = message.Id,
                ExchangeName = message.ExchangeName,
                MessagePayload = message.MessagePayload,
                MessageType = message.MessageType
            };
        }
    }
}
