namespace ZennoRa.Services;

/// <summary>
/// The app's own small service locator: each service is registered with a factory and created
/// once, on its first Resolve.
/// </summary>
public static class ServiceContainer
{
    private static readonly Dictionary<Type, Lazy<object>> services = new Dictionary<Type, Lazy<object>>();

    /// <summary>
    /// Registers (or replaces) the factory of T; it runs on the first Resolve of T.
    /// </summary>
    public static void Register<T>(Func<T> function)
    {
        lock (services)
        {
            services[typeof(T)] = new Lazy<object>(() => function());
        }
    }

    /// <summary>
    /// The one instance of T, or default when T was never registered.
    /// </summary>
    public static T Resolve<T>()
    {
        Lazy<object> service;
        lock (services)
        {
            if (!services.TryGetValue(typeof(T), out service))
            {
                return default;
            }
        }
        return (T)service.Value;
    }
}
