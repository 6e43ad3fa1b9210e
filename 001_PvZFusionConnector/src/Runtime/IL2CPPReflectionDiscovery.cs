/*
 * Finds and reads game members by reflection. StaticInstanceAccessor locates a static member named
 * Instance on a type and reads it with a null target. InstanceMemberAccessor locates a named
 * instance field or property on a type or its bases and reads it from a given object. Both bind to
 * exactly one member when built, preferring a property over a field, and RuntimeAssemblyCatalog
 * supplies the loaded assemblies and their types to search.
 */
using System.Reflection;
using SystemType = System.Type;
using SystemReflection = System.Reflection;

namespace PvZFusionConnector.Runtime;

internal sealed class RuntimeAssemblyCatalog : IAssemblyCatalog
{
    public IReadOnlyList<Assembly> GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
    /// <summary>
    /// Assembly.GetTypes throws ReflectionTypeLoadException when any type in the assembly fails to
    /// load; this passes that through unchanged.
    /// </summary>
    public IEnumerable<System.Type> GetTypes(Assembly assembly) => assembly.GetTypes();
}

internal sealed class StaticInstanceAccessor
{
    private readonly FieldInfo? _field;
    private readonly PropertyInfo? _property;

    private StaticInstanceAccessor(FieldInfo field)
    {
        _field = field;
        Description = $"field {Visibility(field)}";
        // FullName is null for some types, such as generic type parameters, so the short name is
        // the fallback.
        DeclaredType = field.FieldType.FullName ?? field.FieldType.Name;
    }

    private StaticInstanceAccessor(PropertyInfo property)
    {
        _property = property;
        Description = $"property {Visibility(property.GetMethod!)}";
        DeclaredType = property.PropertyType.FullName ?? property.PropertyType.Name;
    }

    public string Description { get; }
    public string DeclaredType { get; }

    /// <summary>
    /// Checks properties first, requiring a static getter and no index parameters, then fields;
    /// returns null when neither exists. Description records which kind was bound, e.g. "property
    /// public".
    /// </summary>
    public static StaticInstanceAccessor? Find(System.Type type)
    {
        var property = type
            .GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
            .FirstOrDefault(candidate => candidate.Name == "Instance" && candidate.GetIndexParameters().Length == 0 && candidate.GetMethod?.IsStatic == true);
        if (property is not null)
        {
            return new StaticInstanceAccessor(property);
        }

        var field = type
            .GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
            .FirstOrDefault(candidate => candidate.Name == "Instance" && candidate.IsStatic);
        return field is null ? null : new StaticInstanceAccessor(field);
    }

    public object? Read()
    {
        return _property is not null
            ? _property.GetValue(null)
            : _field!.GetValue(null);
    }

    /// <summary>
    /// Falls through to non_public for access levels none of the checks match, such as protected
    /// internal.
    /// </summary>
    private static string Visibility(FieldInfo field) =>
        field.IsPublic ? "public" : field.IsPrivate ? "private" : field.IsFamily ? "protected" : field.IsAssembly ? "internal" : "non_public";

    private static string Visibility(MethodBase method) =>
        method.IsPublic ? "public" : method.IsPrivate ? "private" : method.IsFamily ? "protected" : method.IsAssembly ? "internal" : "non_public";
}

internal sealed class InstanceMemberAccessor
{
    private readonly FieldInfo? _field;
    private readonly PropertyInfo? _property;

    private InstanceMemberAccessor(FieldInfo field)
    {
        _field = field;
        ValueType = field.FieldType;
    }

    private InstanceMemberAccessor(PropertyInfo property)
    {
        _property = property;
        ValueType = property.PropertyType;
    }

    public SystemType ValueType { get; }

    /// <summary>
    /// Walks from type up through BaseType with DeclaredOnly, so a member declared on a derived
    /// type wins over one of the same name on a base, and at each level a property wins over a
    /// field. The loop ends after System.Object, whose BaseType is null.
    /// </summary>
    public static InstanceMemberAccessor? Find(System.Type type, string name)
    {
        for (var current = type; current is not null; current = current.BaseType!)
        {
            var property = current
                .GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .FirstOrDefault(candidate => candidate.Name == name && candidate.GetIndexParameters().Length == 0 && candidate.GetMethod?.IsStatic == false);
            if (property is not null)
            {
                return new InstanceMemberAccessor(property);
            }

            var field = current
                .GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .FirstOrDefault(candidate => candidate.Name == name && !candidate.IsStatic);
            if (field is not null)
            {
                return new InstanceMemberAccessor(field);
            }
        }

        return null;
    }

    public object? Read(object? instance)
    {
        return _property is not null
            ? _property.GetValue(instance)
            : _field!.GetValue(instance);
    }
}
