namespace Rendanix.Model.Request;

/// <summary>
/// Asks for one page of a query; Page counts from 0, as CAP's dashboard queries do.
/// </summary>
public class PageRequest
{
    public int Page { get; set; }

    public int Size { get; set; }
}
