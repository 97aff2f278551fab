using System.Collections.Generic;

namespace System.Collections.Generic
{
    /// <summary>
	/// [Common.Extensions] Extensions for: <see cref="System.Collections.Generic.Dictionary{TKey,TValue}"/>.
	/// </summary>
    public static class DictionaryExtensions
    {
        /// <summary>
        /// [...] Add a new key value pair to dictionary only if the key don't exist.
        /// </summary>
        public static Dictionary<V, W> AddNoneExisting<V, W>(this Dictionary<V, W> dct, V key, W value)
        {
            // Existing values are never overwritten here; a repeated key leaves the first value in
            // place.
            if (!dct.ContainsKey(key))
            {
                dct.Add(key, value);
            }
            // Returns the same dictionary so calls can be chained.
            return dct;
        }

        /// <summary>
        /// [...] If the value exists is updated, else it's added.
        /// </summary>
        public static Dictionary<V, W> AddOrReplace<V, W>(this Dictionary<V, W> dct, V key, W value)
        {
            if (dct.ContainsKey(key))
            {
                // The indexer overwrites in place, so the key count stays the same.
                dct[key] = value;
            }
            else
            {
                dct.Add(key, value);
            }
            return dct;
        }

        /// <summary>
        /// [...] If the value exists is concatenated with space (' '), else it's added.
        /// </summary>
        public static Dictionary<V, string> AddOrConcat<V>(this Dictionary<V, string> dct, V key, string value)
        {
            if (dct.ContainsKey(key))
            {
                // A null stored value is treated as empty, so the result is at least " " plus the
                // value before Slim runs; Slim is applied only on this branch, never to a
                // first-added value.
                dct[key] = ((dct[key] ?? string.Empty) + " " + value).Slim();
            }
            else
            {
                dct.Add(key, value);
            }
            return dct;
        }
    }
}
