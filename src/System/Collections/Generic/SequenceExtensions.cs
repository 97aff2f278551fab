/*
 * Adds small helpers on sequences and lists: an emptiness test that counts null as empty, joining
 * strings with a separator, and appending only the usable items of a source that may itself be
 * null.
 */
using System.Linq;

namespace System.Collections.Generic;

public static class SequenceExtensions
{
    /// <summary>
    /// True for null and for a sequence without items.
    /// </summary>
    public static bool IsEmpty<T>(this IEnumerable<T>? items) => items == null || !items.Any();

    public static string Combine(this IEnumerable<string> items, string separator) => string.Join(separator, items);

    public static void AddNotNull<T>(this List<T> list, IEnumerable<T>? items)
    {
        // A null source adds nothing, and null items are skipped rather than stored.
        if (items != null) list.AddRange(items.Where(i => i != null));
    }

    public static void AddNotNullOrEmpty(this List<string> list, IEnumerable<string>? items)
    {
        if (items != null) list.AddRange(items.Where(i => !string.IsNullOrEmpty(i)));
    }
}
