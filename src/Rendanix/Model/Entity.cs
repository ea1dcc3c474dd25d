namespace Rendanix.Model;

/// <summary>
/// An entity keyed by a long id.
/// </summary>
public interface IBaseId
{
    long Id { get; set; }
}

/// <summary>
/// An entity stored through the data access layer, whatever its key.
/// </summary>
public interface IDataEntity
{
}

/// <summary>
/// Marks a table of the framework itself, kept on the default connection.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class SysTableAttribute : Attribute
{
}

/// <summary>
/// One page of a query's rows, with the number of rows on all pages.
/// </summary>
public class PagedList<T>
{
    public List<T> Items { get; set; } = new();

    /// <summary>
    /// Counted from 0.
    /// </summary>
    public int Page { get; set; }

    public int PageSize { get; set; }

    public long Total { get; set; }
}
