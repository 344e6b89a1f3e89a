/*
 * The game's settings as the server sends them (ClientSettings.Write: one JSON object, a key per
 * section of ClientSettings.Sections). Each section is one object for the whole run, created with
 * its defaults on first Get and handed out as is, so code that took it early sees every later
 * Apply: Apply fills the held objects in place. A full apply sets every section from the body
 * (a section the body lacks goes back to its defaults); an overlay sets the sections the body
 * carries and readably, and keeps the others as they were, naming them. No WPF here: the agent
 * compiles this file in too.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using BelveRo.Data;
using Microsoft.Extensions.Logging;

namespace BelveRo.App;

/// <summary>The game's settings sections, read from the server.</summary>
public sealed class GameSettings(ILogger<GameSettings> logger)
{
    /// <summary>As ClientSettings writes them: names as declared, enums by name.</summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly ConcurrentDictionary<Type, object> _sections = new();

    /// <summary>Whether the server's settings have been applied at least once.</summary>
    public bool Loaded { get; private set; }

    /// <summary>The one object for this section: its defaults until an Apply sets it.</summary>
    public object Get(Type section) => _sections.GetOrAdd(section, t => Activator.CreateInstance(t)!);

    public T Get<T>() where T : class => (T)Get(typeof(T));

    /// <summary>
    /// Sets the sections from the server's body. Returns the keys of the sections kept as they
    /// were: with overlay, those the body lacks or that don't read; without, those that don't read.
    /// </summary>
    public IReadOnlyList<string> Apply(JsonElement settings, bool overlay)
    {
        var kept = new List<string>();
        foreach (var (key, type) in ClientSettings.Sections)
        {
            object? read = null;
            if (settings.ValueKind == JsonValueKind.Object && settings.TryGetProperty(key, out var body))
            {
                try
                {
                    read = body.Deserialize(type, Json);
                }
                catch (JsonException ex)
                {
                    logger.LogWarning(ex, "The server's {Section} settings don't read: kept as they were", key);
                    kept.Add(key);
                    continue;
                }
            }
            if (read is null)
            {
                if (overlay) { kept.Add(key); continue; }
                read = Activator.CreateInstance(type)!;
            }
            CopyInto(Get(type), read);
        }
        Loaded = true;
        return kept;
    }

    /// <summary>Every settable property of the read section onto the held one; a nested options
    /// object is filled in place the same way, so what was taken from it early follows too.</summary>
    private static void CopyInto(object held, object read)
    {
        foreach (PropertyInfo p in held.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!p.CanRead || p.GetIndexParameters().Length != 0) continue;
            var value = p.GetValue(read);
            if (value is not (null or string or System.Collections.IEnumerable) && value.GetType().IsClass
                && p.GetValue(held) is { } inner && inner.GetType() == value.GetType())
                CopyInto(inner, value);
            else if (p.CanWrite)
                p.SetValue(held, value);
        }
    }
}
