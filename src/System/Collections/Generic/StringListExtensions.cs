/*
 * Helpers for lists of strings: merging two lists while skipping case-insensitive repeats, and
 * splitting each string into pieces capped by character count or by UTF-8 byte count. Both
 * splitters hand back the input list itself when IsEmpty reports it empty, and otherwise build a
 * new list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuaraNo.Common;

namespace System.Collections.Generic;

public static class StringListExtensions
{

    public static List<string>CombineIgnoreCase(this List<string>? original, List<string>? listToAdd)
    {
        if (original == null && listToAdd == null)
            return null;
        // When only original is null, listToAdd is returned itself rather than a copy.
        if (original == null)
            return listToAdd;

        var newList = new List<string>();
        if (!original.IsEmpty())
            newList.AddNotNullOrEmpty(original);
        if (!listToAdd.IsEmpty())
            newList.AddNotNullOrEmpty(listToAdd.Where(l => original.FirstOrDefault(o => string.Equals(o, l, StringComparison.OrdinalIgnoreCase)) == null).ToList());
        // An empty merge result becomes null.
        return newList.IsEmpty() ? null : newList;
    }

    public static List<string>? SplitOnLimitLength(this List<string>? list, int chunkSize)
    {
        if (list.IsEmpty()) return list;
        var chunkedList = new List<string>();
        foreach (var str in list)
        {
            if (string.IsNullOrEmpty(str) || str.Length <= chunkSize)
            {
                chunkedList.Add(str);
                continue;
            }
            for (var i = 0; i < str.Length; i += chunkSize)
            {
                // For "abcdefg" with chunkSize 3, i runs 0, 3, 6, giving "abc", "def", "g"; the
                // last piece takes only the remaining length.
                chunkedList.Add(str.Substring(i, i + chunkSize < str.Length ? chunkSize : str.Length - i));
            }
        }
        return chunkedList;
    }
    public static List<string>? SplitOnUtf8BytesLength(this List<string>? list, int chunkSize)
    {
        if (list.IsEmpty()) return list;
        var chunkedList = new List<string>();
        foreach (var str in list)
        {
            // Null or empty strings are dropped here, whereas SplitOnLimitLength keeps them.
            if (string.IsNullOrEmpty(str)) continue;
            var line = new StringBuilder();
            var chunk = 0;
            var chars = str.ToCharArray();
            for (var i = 0; i < str.Length; i++)
            {
                // Counts bytes one character at a time; a surrogate pair is counted and kept
                // together, and a lone surrogate counts as a replacement character.
                var charcount = char.IsSurrogatePair(str, i) ? 2 : 1;
                var charbytes = Encoding.UTF8.GetByteCount(chars, i, charcount);
                // Flushes before a character would pass the limit: with limit 4 and "aé€", a (1)
                // plus é (2) makes 3, and € (3) would make 6, so "aé" is emitted and € starts the
                // next piece.
                if (chunk + charbytes > chunkSize)
                {
                    chunkedList.Add(line.ToString());
                    line.Clear();
                    chunk = 0;
                }
                line.Append(chars, i, charcount);
                chunk += charbytes;
                // Skips the low surrogate so a pair is consumed once.
                i += charcount - 1;
            }
            if (line.Length > 0)
                chunkedList.Add(line.ToString());
        }
        return chunkedList;
    }
}
