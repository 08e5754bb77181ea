// Stand-in for SqlSugar (SqlSugarCore): how entity classes map to SQLite tables, value conversion and table creation.
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using Microsoft.Data.Sqlite;

namespace SqlSugar.Sqlite;

internal sealed record ColumnMap(PropertyInfo Property, string Name, bool IsKey)
{
    public object? Get(object entity) => Property.GetValue(entity);
    public void Set(object entity, object? dbValue) => Property.SetValue(entity, SugarValues.FromDb(dbValue, Property.PropertyType));
}

internal sealed class EntityMap
{
    private static readonly ConcurrentDictionary<Type, EntityMap> Cache = new();

    private EntityMap(Type type)
    {
        Type = type;
        Table = type.GetCustomAttribute<SugarTableAttribute>()?.TableName ?? type.Name;
        var props = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.GetIndexParameters().Length == 0)
            .GroupBy(p => p.Name).Select(g => g.OrderByDescending(p => Depth(p.DeclaringType!)).First())
            .Select(p => p.DeclaringType == type ? p : p.DeclaringType!.GetProperty(p.Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!);
        foreach (var p in props)
        {
            var attr = p.GetCustomAttribute<SugarColumnAttribute>();
            var name = attr?.ColumnName ?? p.Name;
            var ignore = attr?.IsIgnore == true || !SugarValues.IsSimple(p.PropertyType) || p.GetSetMethod(true) == null;
            Info.Add(new EntityColumnInfo { PropertyName = p.Name, DbColumnName = name, IsIgnore = ignore });
            if (!ignore)
            {
                Columns.Add(new ColumnMap(p, name, attr?.IsPrimaryKey == true));
            }
        }
        Key = Columns.FirstOrDefault(c => c.IsKey);
    }

    public Type Type { get; }
    public string Table { get; }
    public List<ColumnMap> Columns { get; } = [];
    public ColumnMap? Key { get; }
    public ColumnMap? IdColumn => Key ?? Find("Id");
    public List<EntityColumnInfo> Info { get; } = [];

    public static EntityMap Of(Type type) => Cache.GetOrAdd(type, t => new EntityMap(t));

    public ColumnMap? Find(string name) =>
        Columns.FirstOrDefault(c => c.Property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
        ?? Columns.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public object Create() => Activator.CreateInstance(Type, nonPublic: true)!;

    private static int Depth(Type t) => t.BaseType == null ? 0 : 1 + Depth(t.BaseType);
}

internal static class SugarValues
{
    public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fffffff";

    internal static bool IsSimple(Type t)
    {
        t = Nullable.GetUnderlyingType(t) ?? t;
        return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(Guid)
            || t == typeof(DateTime);
    }

    internal static string SqlType(Type t)
    {
        t = Nullable.GetUnderlyingType(t) ?? t;
        return t.IsPrimitive || t.IsEnum ? "INTEGER" : "TEXT";
    }

    // The text SQL compares against: Guids in lower-case "D" form, dates in ISO form.
    public static string? ToText(object? value) => ToDb(value) switch
    {
        DBNull => null,
        var v => Convert.ToString(v, CultureInfo.InvariantCulture)
    };

    internal static object ToDb(object? value) => value switch
    {
        null => DBNull.Value,
        Guid g => g.ToString("D"),
        bool b => b ? 1L : 0L,
        DateTime d => d.ToString(DateFormat, CultureInfo.InvariantCulture),
        decimal m => m.ToString(CultureInfo.InvariantCulture),
        Enum e => Convert.ToInt64(e, CultureInfo.InvariantCulture),
        _ => value
    };

    internal static object? FromDb(object? value, Type type)
    {
        var t = Nullable.GetUnderlyingType(type) ?? type;
        if (value == null || value is DBNull)
        {
            return type.IsValueType && t == type ? Activator.CreateInstance(type) : null;
        }
        if (t.IsInstanceOfType(value))
        {
            return value;
        }
        var inv = CultureInfo.InvariantCulture;
        var text = value as string;
        if (t == typeof(string))
        {
            return Convert.ToString(value, inv);
        }
        if (t == typeof(Guid))
        {
            return Guid.Parse(text ?? value.ToString()!);
        }
        if (t == typeof(bool))
        {
            return text != null && bool.TryParse(text, out var b) ? b : Convert.ToInt64(value, inv) != 0;
        }
        if (t == typeof(DateTime))
        {
            return text != null ? DateTime.Parse(text, inv) : Convert.ToDateTime(value, inv);
        }
        if (t.IsEnum)
        {
            return Enum.ToObject(t, Convert.ToInt64(value, inv));
        }
        return Convert.ChangeType(value, t, inv);
    }
}

public static class SugarSchema
{
    public static void CreateTables(string connectionString, IEnumerable<Assembly> assemblies)
    {
        var tables = assemblies.Distinct()
            .SelectMany(a =>
            {
                try
                {
                    return a.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    return e.Types.OfType<Type>().ToArray();
                }
            })
            .Where(t => t.IsClass && t.GetCustomAttribute<SugarTableAttribute>() != null)
            .Select(EntityMap.Of)
            .GroupBy(m => m.Table, StringComparer.OrdinalIgnoreCase);
        using var connection = new SqliteConnection(connectionString);
        connection.Open();
        foreach (var table in tables)
        {
            var columns = table.SelectMany(m => m.Columns)
                .GroupBy(c => c.Name, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
            var keys = table.Select(m => m.Key?.Name).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var key = keys.Count == 1 ? keys[0] : null;
            var sql = $"CREATE TABLE IF NOT EXISTS {Quote(table.Key)} ({string.Join(", ", columns.Select(c =>
                    $"{Quote(c.Name)} {SugarValues.SqlType(c.Property.PropertyType)}"
                    + (c.Name.Equals(key, StringComparison.OrdinalIgnoreCase) ? " PRIMARY KEY" : "")))})";
            using var create = connection.CreateCommand();
            create.CommandText = sql;
            create.ExecuteNonQuery();
        }
    }

    internal static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
}
