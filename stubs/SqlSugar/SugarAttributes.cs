// Stand-in for SqlSugar (SqlSugarCore): the mapping attributes the entities carry.
namespace SqlSugar;

[AttributeUsage(AttributeTargets.Class)]
public class SugarTableAttribute : Attribute
{
    public SugarTableAttribute(string tableName) => TableName = tableName;

    public string TableName { get; }
}

[AttributeUsage(AttributeTargets.Property)]
public class SugarColumnAttribute : Attribute
{
    public bool IsPrimaryKey { get; set; }
    public string? ColumnName { get; set; }
    public bool IsIgnore { get; set; }
}
