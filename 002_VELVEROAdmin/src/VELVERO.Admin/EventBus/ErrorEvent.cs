/*
 * Prism event that carries an error message string to subscribers.
 */
using Prism.Events;

namespace VELVERO.Admin.EventBus
{
    public class ErrorEvent : PubSubEvent<string> { }
}
