/*
 * The repository queues Event rows apart from Platform messages.
 */
namespace Service.Configuration.Enums
{
    public enum MessageTypes
    {
        Platform,
        Event
    }
}
