using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace System;

public static partial class StringExtension
{
    /// <summary>
    /// ParseObjectReference throws this for malformed input, and its message includes the whole
    /// reference.
    /// </summary>
    public class InvalidReferenceException : Exception
    {
        public InvalidReferenceException() {}
        public InvalidReferenceException(string reference)
           : base(string.Format("Invalid reference {0}", reference))
        {
        }
    }

    /// <summary>
    /// Null is encoded as the empty string, giving ""; text is turned into UTF-8 bytes first, so
    /// "é" becomes "w6k=".
    /// </summary>
    public static string Base64Encode(this string text) =>
        Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text ?? string.Empty));

    public static string EscapeNewline(this string text)
    {
        if(string.IsNullOrEmpty(text)) {
            return text;
        }

        var escaped = new StringBuilder();

        // Only '\n' and '\r' are rewritten; unlike Escape, backslashes and quotes pass through.
        foreach(var c in text)
        {
            switch (c)
            {
                case '\n':
                    escaped.Append("\\n");
                    break;
                case '\r':
                    escaped.Append("\\r");
                    break;
                default:
                    escaped.Append(c);
                    break;
            }
        }

        return escaped.ToString();
    }

    public static string Unescape(this string text)
    {
        if (text is null)
            return null;

        var b = new System.Text.StringBuilder(text.Length);
        Boolean escape = false;

        foreach (var c in text)
        {
            if (escape)
            {
                // 's' maps to a space and 'b' to a single backslash. Any other escaped character,
                // a second backslash included, is kept together with its backslash, so a doubled
                // backslash stays doubled.
                b.Append(c switch
                    {
                        's' => " ",
                        'n' => "\n",
                        'r' => "\r",
                        't' => "\t",
                        'b' => "\\",
                        '\'' => "'",
                        '"' => "\"",
                        _ => $"\\{c}"
                    }
                );
                escape = false;
            }
            else if (c == '\\')
            {
               // A backslash at the very end leaves escape set with nothing after it, so it is
               // dropped from the result.
               escape = true;
            }
            else
            {
                b.Append(c);
            }
        }

        return b.ToString();
    }

    public static string Escape(this string text)
    {
        if(string.IsNullOrEmpty(text)) {
            return text;
        }

        var escaped = new StringBuilder();

        // Backslash, both quotes, tab, '\n' and '\r' become two-character backslash sequences;
        // every other character, other control characters included, is copied as it is.
        for(int i = 0; i < text.Length; i++)
        {
            switch (text[i])
            {
                case '\\':
                    escaped.Append("\\\\");
                    break;
                case '\'':
                    escaped.Append("\\'");
                    break;
                case '"':
                    escaped.Append("\\\"");
                    break;
                case '\t':
                    escaped.Append("\\t");
                    break;
                case '\n':
                    escaped.Append("\\n");
                    break;
                case '\r':
                    escaped.Append("\\r");
                    break;
                default:
                    escaped.Append(text[i]);
                    break;
            }
        }

        return escaped.ToString();
    }

    public static string FirstLine(this string text)
    {
        if(string.IsNullOrEmpty(text)) {
            return text;
        }

        var position = text.IndexOf('\n');
        var posCr = text.IndexOf('\r');

        // The earlier of the first '\n' and the first '\r' ends the line, so "ab\r\ncd" gives
        // "ab"; text without a break is returned whole, and text that starts with a break gives
        // string.Empty.
        var pos = 0;

        if(position < 0)
        {
            pos = posCr;
        }
        else if(posCr < 0)
        {
            pos = position;
        }
        else
        {
            pos = (position < posCr) ? position : posCr;
        }

        if(pos == 0) return string.Empty;
        else if(pos >= 0)
            return text.Substring(0, pos);

        return text;
    }

    /// <summary>
    /// Removes partial and line ending HTML tags and extra whitespaces.
    /// Suitable for crafting post XML, used for removing tags that would break Json and XML.
    /// </summary>
    public static string StripTags(this String text) => Slim(Regex.Replace(Regex.Replace(Regex.Replace(text, @"\[(.|\n)*?\]", String.Empty), @"<(.|\n)*?>", String.Empty), ("[\n\r]"), " ")); //To prevent html injection

    /// <summary>
    /// Removes parital and line ending HTML tags WITHOUT removing extra whitespace.
    /// Suitable for genuine html presentation.
    /// </summary>
    public static string StripHtml(this String text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        // Each shortest span from '<' to the next '>' is removed, across line breaks too, while an
        // unmatched '<' and all whitespace stay: "a <b>x</b>" gives "a x".
        return Regex.Replace(text, @"<(.|\n)*?>", String.Empty);
    }

    /// <summary>
    /// Breakes a string into segments seperated by a specified character.
    /// </summary>
    public static List<String> BreakIntoSegments(this string text, char seperator)
    {
        if (text == null)
        {
            return null;
        }

        var result = new List<string>();

        // Null gives null, but empty text gives an empty list, not a list holding one empty
        // segment.
        if (text.Length == 0) return result;

        int start = 0;
        int len = text.Length;


        // The loop runs one index past the end so the last segment is added there. Every separator
        // closes a segment, so n separators give n + 1 segments, empty ones included: "a,,b,"
        // gives ["a", "", "b", ""].
        for (int i = 0; i <= len; i++)
        {
            if (len == i)
            {
                if(start == i)
                {
                    result.Add("");
                }
                else if (start < i)
                {
                    result.Add(text.Substring(start, Math.Max(0, i - start)));
                }
                break;
            }

            if (text[i] == seperator)
            {
                result.Add(text.Substring(start, Math.Max(0, i - start)));
                start = i + 1;
            }
        }

        return result;
    }

    /// <summary>
    /// Breaks a string into a list of strings representing the space seperated arguments. Quoted arguments are not split and quotes are removed.
    /// </summary>
    /// <param name="text"></param>
    /// <returns></returns>
    public static List<String> SplitAsArguments(this string text)
    {
        var result = new List<string>();

        if (!string.IsNullOrEmpty(text))
        {
            StringBuilder arg = new StringBuilder();

            // noQuote is true at the start of a word (initially and after each unquoted space). A
            // quote opens a quoted argument only in that state, and a quote inside a word is kept
            // as a literal character.
            Boolean noQuote = true;
            Boolean inQuote = false;

            for (int i = 0; i < text.Length; i++)
            {
                switch (text[i])
                {
                    case ' ': {
                        if (inQuote) {
                            arg.Append(text[i]);
                        } else {
                            noQuote = true;
                        }
                        break;
                    }
                    case '"': {
                        if (inQuote)
                        {
                            // A quote closes the argument only when followed by a space or the
                            // end; any other quote inside quoted text is kept and the argument
                            // stays open. Example: run "a b" c gives ["run", "a b", "c"].
                            if (i + 1 >= text.Length || text[i + 1] == ' ')
                            {
                                result.Add(arg.ToString());
                                arg.Clear();
                                inQuote = false;
                                break;
                            }
                        }
                        if (!inQuote && noQuote)
                        {
                            // A word before the quote ends here, so an empty quoted argument
                            // that follows it is still added on its own.
                            if (arg.Length > 0)
                            {
                                result.Add(arg.ToString());
                            }
                            arg.Clear();
                            inQuote = true;
                        }
                        else
                        {
                            arg.Append(text[i]);
                        }
                        break;
                    }
                    default: {
                        // A collected word is added only when the next word or quote begins, or at
                        // the end, so runs of spaces produce no empty arguments.
                        if (noQuote)
                        {
                            if (arg.Length > 0)
                            {
                                result.Add(arg.ToString());
                            }
                            arg.Clear();
                            noQuote = false;
                        }

                        arg.Append(text[i]);
                        break;
                    }
                }
            }

            if (arg.Length > 0)
            {
                result.Add(arg.ToString());
            }
        }
        return result;
    }

    public static List<string> ParseObjectReference(this string name)
    {
        // The reference is split at each '.' outside brackets and before each '[' that follows a
        // name: "a.b[0].c" gives ["a", "b", "[0]", "c"], and "a[0][1]" gives ["a", "[0]", "[1]"].
        // Parentheses stay in their segment, so "f(x).y" gives ["f(x)", "y"]. start and length
        // mark the current segment, and bracketArray is true inside brackets or parentheses.
        int start = 0;
        int length = 0;
        Boolean ignore = false;
        Boolean bracketArray = false;
        Boolean closingBracket = false;

        List<string> result = new List<string>();

        while (true)
        {
            // At the end an open bracket throws, and so does a '.' as the last character because
            // ignore is still set from that split; otherwise the last segment is added, and empty
            // input gives an empty list.
            if ((start + length) >= name.Length)
            {
                if(bracketArray)
                {
                    throw new InvalidReferenceException(name);
                }
                else if(length > 0)
                {
                    result.Add(name.Substring(start));
                    break;
                }
                else if(ignore)
                {
                    throw new InvalidReferenceException(name);
                }
                break;
            }

            ignore = false;

            var curChr = name[start + length];

            if(!bracketArray && length > 0 && curChr == '[')
            {
                result.Add(name.Substring(start, length));

                start = start + length;
                length = 0;

                bracketArray = true;
                closingBracket = false;
                ignore = true;
            }
            else if(bracketArray && (curChr == ']' || curChr == ')'))
            {
                bracketArray = false;
                closingBracket = true;
            }
            else if (!bracketArray && (curChr == '[' || curChr == '('))
            {
                bracketArray = true;
                if(length == 0)
                {
                    // A '[' or '(' with no name before it, as in "[0]" or "a.(x)", is rejected.
                    throw new InvalidReferenceException(name);
                }
            }
            else if(curChr == '.' && !bracketArray)
            {
                if(length == 0)
                {
                    // An empty segment, as in ".a" or "a..b", is rejected.
                    throw new InvalidReferenceException(name);
                }

                result.Add(name.Substring(start, length));

                start = start + length + 1;
                // length becomes -1 so that the increment below brings it to 0 for the character
                // at the new start.
                length = -1;
                bracketArray = false;
                closingBracket = false;
                ignore = true;
            }
            else if(closingBracket)
            {
                // Right after a closing bracket, any character other than '.', '[' or '(' throws,
                // so "a[0]b" is rejected.
                throw new InvalidReferenceException(name);
            }

            length += 1;
        }

        return result;
    }

    public static string EscapeSurrogatePairs(this string value)
    {
        if (String.IsNullOrEmpty(value)) return value;

        Char curChar;
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        int startIndex = 0;
        int count = value.Length;

        // Find the first surrogate.
        for (int i = 0; i < count; i++)
        {
            curChar = value[i];
            // Only a high surrogate followed by a low one is a pair; a lone surrogate stays as it is.
            if (!char.IsSurrogatePair(value, i)) continue;

            // We found a surrogate.
            if (i != startIndex) sb.Append(value, startIndex, i - startIndex);

            sb.AppendFormat("\\u{0:X}\\u{1:X}", (int)curChar, (int)value[i + 1]);

            // Move to the character after the surrogate.
            i++;

            // Point to the character after the surrogate, and continue looking.
            startIndex = i + 1;
        }

        if (count > 0)
        {
            if (startIndex == -1) return value;

            // Copy over the rest of the string.
            sb.Append(value, startIndex, count - startIndex);
        }

        return sb.ToString();
    }

    public static string UnescapeAbove64k(this string value)
    {
        if (String.IsNullOrEmpty(value)) return value;

        Regex rx = new Regex(@"\\u([0-9a-f]{4})", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        return rx.Replace(value, UnescapeMatchExpression);
    }

    static string UnescapeMatchExpression(System.Text.RegularExpressions.Match match)
    {
        return ((char)Convert.ToInt32(match.Groups[1].Value, 16)).ToString();
    }

    public static int EndIndexOf(this string txt, string match, int start)
    {
        if (txt == null) throw new NullReferenceException();
        if (match == null) throw new ArgumentNullException("match");

        // Returns the index just past the first match at or after start, or -1 when there is none:
        // "abcdef", "cd", 0 gives 4. string.IndexOf(string, int) compares using the current
        // culture.
        var i = txt.IndexOf(match, start);
        if (i != -1) return i + match.Length;

        return -1;
    }
}
