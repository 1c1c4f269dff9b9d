/*
 * Declares the internal generic class NotificationMessage<T>, which has no members.
 */
using System.Collections.Concurrent;

namespace taxpayer_terminal.ViewModels
{
    internal class NotificationMessage<T>
    {
    }
}
