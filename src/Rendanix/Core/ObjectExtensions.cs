namespace Rendanix.Core;

public static class ObjectExtensions
{
    /// <summary>
    /// The number in the text, or 0 when it holds none.
    /// </summary>
    public static long ToLong(this string? value) => long.TryParse(value, out var result) ? result : 0;

    /// <summary>
    /// True when the sequence holds at least one item.
    /// </summary>
    public static bool HasVal<T>(this IEnumerable<T>? source) => source != null && source.Any();
}
