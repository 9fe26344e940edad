using System.Reflection;

namespace Oblatix.CyveTor.Shared.Helpers;

public static class TypeExtensions
{
    /// <summary>
    /// The closed forms of an open generic interface that the type implements, for example each
    /// IAsyncEnumerable&lt;T&gt; of a result.
    /// </summary>
    public static IEnumerable<Type> EnumerateInterfaceTypes(this Type type, Type openGenericInterface)
    {
        return type.GetInterfaces()
            .Where(a => a.IsGenericType && a.GetGenericTypeDefinition() == openGenericInterface);
    }

    public static T? GetCustomAttribute<T>(this Type type) where T : Attribute
    {
        return CustomAttributeExtensions.GetCustomAttribute<T>(type);
    }
}
