/*
 * Declares an empty internal generic class in the view-model namespace.
 */
using taxpayer_terminal.Helpers;

namespace taxpayer_terminal.ViewModels
{
    internal class NotificationMessage<T>
    {
    }
}
