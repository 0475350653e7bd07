/*
 * Declares a contract for publishing a message with routing and reply details.
 */
namespace ObviVo.ESB
{
    public interface IMessagePublisher
    {
        void publishMessage(string message, string exchange, string route, string replyTo, string correlationID, string bindId);
    }
}
