using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Oblatix.CyveTor.Shared.Ui;

public enum UiRequestAccess
{
    None,
    Authenticated,
    AuthenticatedOnly,
    UiReportsAccess
}

/// <summary>
/// Exposes a request record at ui-api/requests/{its type name}.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class UiRequestAttribute(UiRequestAccess access) : Attribute
{
    public UiRequestAccess Access { get; } = access;
}

public static class UiRequestJsonOptions
{
    public static readonly JsonSerializerOptions Default = Create(true);

    public static readonly JsonSerializerOptions DefaultNotIndented = Create(false);

    private static JsonSerializerOptions Create(bool indented)
    {
        return new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            WriteIndented = indented,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
        };
    }
}

/// <summary>
/// The UI request records of the server, found once by their type names.
/// </summary>
public class RequestTypeCache
{
    private readonly Dictionary<string, Type> _types = typeof(RequestTypeCache).Assembly.GetTypes()
        .Where(a => a.GetCustomAttribute<UiRequestAttribute>() != null)
        .ToDictionary(a => a.Name, StringComparer.Ordinal);

    public Type? GetType(string requestName)
    {
        return _types.GetValueOrDefault(requestName);
    }
}
