/*
 * The two kinds of queued page message: informational or error.
 */
namespace Bamboo.WebLibrary {
    public enum QueueMessageType {
        Info,
        Error
    }
}
