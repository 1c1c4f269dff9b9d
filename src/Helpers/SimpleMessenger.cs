namespace taxpayer_terminal.Helpers
{
    /// <summary>
    /// Hands a message to every handler subscribed for exactly its type, null messages included.
    /// </summary>
    public static class SimpleMessenger
    {
        private static readonly Dictionary<Type, List<Delegate>> _handlers = new Dictionary<Type, List<Delegate>>();

        public static void Subscribe<T>(Action<T> handler)
        {
            if (!_handlers.TryGetValue(typeof(T), out var list))
                _handlers[typeof(T)] = list = new List<Delegate>();
            list.Add(handler);
        }

        public static void Send<T>(T message)
        {
            if (!_handlers.TryGetValue(typeof(T), out var list))
                return;
            foreach (Action<T> handler in list.ToList())
                handler(message);
        }
    }
}
