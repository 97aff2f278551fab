/*
 * Merges two string lists, adding from the second list only the items that have no
 * case-insensitive match in the first. It also splits list items into chunks bounded either by
 * character count or by UTF-8 byte count. Both split methods keep item order and emit the chunks
 * of each item one after another.
 */
using System.Linq;

namespace System.Collections.Generic;

public static class StringListExtensions
{
    public static List<string> CombineIgnoreCase(this List<string> original, List<string> listToAdd)
    {
        if (original == null && listToAdd == null)
        {
            return null;
        }
        // When only the first list is null, the second list is returned itself, unfiltered and not
        // copied.
        if (original == null)
        {
            return listToAdd;
        }

        var newList = new List<string>();

        if (!original.IsEmpty())
        {
            newList.AddNotNullOrEmpty(original);
        }
        if (!listToAdd.IsEmpty())
        {
            // Items are compared only against original and not against each other. With original
            // ["A"] and listToAdd ["a","B"], only "B" passes the filter.
            newList.AddNotNullOrEmpty(listToAdd.Where(l => original.FirstOrDefault(o => string.Equals(o, l, StringComparison.OrdinalIgnoreCase)) == null).ToList());
        }

        // An empty merge result comes back as null rather than as an empty list.
        if (!newList.IsEmpty())
        {
            return newList;
        }

        return null;
    }

    public static List<string> SplitOnLimitLength(this List<string> list, int chunkSize)
    {
        if (list.IsEmpty())
        {
            return list;
        }
        var outputList = new List<string>();
        foreach (var item in list)
        {
            // Null, empty and short items are copied as they are; only longer items are split.
            if (string.IsNullOrEmpty(item) || item.Length <= chunkSize)
            {
                outputList.Add(item);
            }
            else
            {

                // A 10-character item with chunkSize 4 gives pieces of 4, 4 and 2 characters.
                for (var i = 0; i < item.Length; i += chunkSize)
                {
                    outputList.Add(item.Substring(i, (i + chunkSize < item.Length) ? chunkSize : item.Length - i));
                }
            }
        }

        return outputList;
    }
    public static List<string> SplitOnUtf8BytesLength(this List<string> list, int chunkSize)
    {
        if (list.IsEmpty())
        {
            return list;
        }
        var outputList = new List<string>();
        foreach (var item in list)
        {
            // Null or empty items are dropped here, unlike in SplitOnLimitLength.
            if (!string.IsNullOrEmpty(item))
            {
                var sb = new System.Text.StringBuilder();
                int utf8Length = 0;
                char[] a = item.ToCharArray();
                for (var i = 0; i < item.Length; i++)
                {
                    // A surrogate pair is counted and kept together, so it never lands in two chunks.
                    var charCount = char.IsSurrogatePair(item, i) ? 2 : 1;
                    var currentCharByteCount = System.Text.Encoding.UTF8.GetByteCount(a, i, charCount);
                    //don't matter if one character split the byte limit.
                    //3rd party lib will handle by adding it in next chuck but don't it very in rare cases, so we don't need to check if a character can be broken up into sub char.
                    if (utf8Length + currentCharByteCount > chunkSize)
                    {
                        outputList.Add(sb.ToString());
                        sb.Clear();
                        utf8Length = 0;
                    }
                    sb.Append(a, i, charCount);
                    utf8Length += currentCharByteCount;
                    // Skips the low surrogate of a pair that was already appended.
                    i += charCount - 1;
                }
                // Emits the last, partly filled chunk.
                if (sb.Length > 0)
                {
                    outputList.Add(sb.ToString());
                }
            }
        }

        return outputList;
    }

}
