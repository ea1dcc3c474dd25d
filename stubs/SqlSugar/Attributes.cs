// Stand-in for SqlSugarCore (not served here): the mapping attributes that the entities carry.
namespace SqlSugar;

[AttributeUsage(AttributeTargets.Class)]
public class SugarTable : Attribute
{
    public string? TableName { get; set; }

    public string? TableDescription { get; set; }
}

[AttributeUsage(AttributeTargets.Property)]
public class SugarColumn : Attribute
{
    /// <summary>
    /// The in-memory tables refuse a second row with the same value here.
    /// </summary>
    public bool IsPrimaryKey { get; set; }

    public int Length { get; set; }

    public string? DefaultValue { get; set; }

    public string? ColumnDataType { get; set; }

    public string? ColumnDescription { get; set; }
}

/// <summary>
/// A non-unique index only speeds up a server's lookups, so the in-memory tables have nothing to keep of it.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class SugarIndex : Attribute
{
    public SugarIndex(string indexName, string fieldName1, OrderByType sortType1, string fieldName2,
        OrderByType sortType2, bool isUnique)
    {
    }

    public SugarIndex(string indexName, string fieldName1, OrderByType sortType1, string fieldName2,
        OrderByType sortType2, string fieldName3, OrderByType sortType3, bool isUnique)
    {
    }
}

public enum OrderByType
{
    Asc,
    Desc
}
