/*
 * Holds one process-wide logger factory and caches one logger per class name. Setting Factory
 * drops that cache, so later calls to For create their loggers from the new factory, while loggers
 * already handed out keep the factory that made them.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BelveRo.Online;

/// Where the online-mode host sends the engine's diagnostics.
public static class OnlineLog
{
    /// The manager when the app host has one - until then, and whenever it is told there
    /// is none, the log stays silent. A swap clears the loggers remembered so far.
    public static ILoggerFactory Factory
    {
        get => _factory;
        set { _factory = value ?? NullLoggerFactory.Instance; Loggers.Clear(); }
    }

    /// The logger for a class, made for the current manager and remembered.
    public static ILogger For<T>()
        => Loggers.GetOrAdd(typeof(T).FullName ?? typeof(T).Name, c => _factory.CreateLogger(c));

    private static readonly ConcurrentDictionary<string, ILogger> Loggers = new();
    private static ILoggerFactory _factory = NullLoggerFactory.Instance;
}
