/*
 * Appends a value to an existing entry with a space between, treating a null entry as empty, or
 * adds a new entry; it returns the dictionary for chaining.
 */
namespace System.Collections.Generic;

public static class StringDictionaryExtensions
{
    public static Dictionary<V, string> AddOrConcat<V>(this Dictionary<V, string> dct, V key, string value)
    {
        if (dct.ContainsKey(key))
        {
            dct[key] = ((dct[key] ?? string.Empty) + " " + value).Slim();
        }
        else
        {
            dct.Add(key, value);
        }
        return dct;
    }
}
