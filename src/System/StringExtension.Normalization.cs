/*
 * Normalizes, trims, filters and encodes strings through extension methods, most of which walk the
 * input once while filling a StringBuilder. One or two flags record whether a separator is
 * pending. Whitespace runs become single spaces by holding back the space until the next kept
 * character arrives, which also drops leading and trailing whitespace. Accents are removed by
 * FormKD decomposition followed by dropping every non-ASCII code unit, and the two UnicodeToLatin
 * methods also look up NormalizationTable. Methods differ in what null or empty input yields
 * (null, string.Empty or the input itself), so callers must check each one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QuaraNo.Common.Extensions.Exceptions;

namespace System;

public static partial class StringExtension
{
    /// <summary>
    /// Maps letters that FormKD leaves as single non-ASCII characters to ASCII text, for
    /// UnicodeToLatin and UnicodeToLatinLowercase. Only these five keys exist, so a letter such as
    /// 'æ' is not mapped and is dropped by those methods.
    /// </summary>
    private static Dictionary<Char, String> NormalizationTable = new Dictionary<Char, string>()
        .AddOrReplace('ł', "l")
        .AddOrReplace('Ł', "L")
        .AddOrReplace('Ø', "O")
        .AddOrReplace('ø', "o")
        .AddOrReplace('Æ', "ae");

    /// <summary>
    /// CamelCase treats these characters like whitespace when removeSpaces is true; the array is
    /// public and writable, so changing it affects every later CamelCase call.
    /// </summary>
    public static Char[] CamelCaseSpaceAlternatives = new Char[] { '_', '.', '-' };

    /// <summary>
    /// Null and zero-length arrays both count as empty, so this can be called on a null reference.
    /// </summary>
    public static Boolean IsEmpty(this String[] stringArray) => stringArray == null || stringArray.Length == 0;

    public static string StripNewLineEnding(this string value)
    {
        if (value == null) return null;

        // Only one trailing '\n' is removed: "a\n\n" becomes "a\n" and "a\r\n" becomes "a\r".
        if (value.EndsWith("\n"))
        {
            return value.Substring(0, value.Length - 1);
        }

        return value;
    }

    public static int WordCount(this string value)
    {
        int counter = 0;
        // inWord starts true and means a separator was seen last, so the first ordinary character
        // counts a word, and each later switch from separator to ordinary character counts
        // another. "  two words\t" gives 2, and null is read as empty, giving 0.
        bool inWord = true;

        foreach (char c in value ?? "")
        {
            if ((char.IsWhiteSpace(c) || char.IsControl(c)))
            {
                inWord = true;
            }
            else if (c == '\n' || c == '\r')
            {
                inWord = true;
            }
            else
            {
                if (inWord)
                {
                    counter += 1;
                    inWord = false;
                }
            }
        }

        return counter;
    }

    public static List<string> SplitInLines(this string text)
    {
        // Returns null, not an empty list, for null or empty text. A run of '\r' and '\n' ends a
        // line only when the next ordinary character arrives, and empty lines are never added:
        // "a\r\n\r\nb\n" gives ["a", "b"].
        if (string.IsNullOrEmpty(text))
            return null;

        bool inNewLine = false;
        List<string> result = new List<string>();
        StringBuilder line = new StringBuilder();

        foreach (char c in text)
        {
            if (c == '\n' || c == '\r')
            {
                inNewLine = true;
            }
            else
            {
                if (inNewLine)
                {
                    if (line.Length > 0)
                        result.Add(line.ToString());

                    line.Clear();
                    inNewLine = false;
                }

                line.Append(c);
            }
        }
        if (line.Length > 0)
        {
            result.Add(line.ToString());
        }

        return result;
    }

    public static List<string> SplitInWords(this string value)
    {
        // Unlike SplitInLines, null input gives an empty list. Whitespace and control characters
        // separate words and never appear in them: " a\tb  c " gives ["a", "b", "c"].
        List<string> result = new List<string>();
        StringBuilder word = new StringBuilder();

        Boolean inWord = false;

        foreach(char c in value ?? "")
        {
            if(char.IsWhiteSpace(c) || char.IsControl(c))
            {
                inWord = true;
            }
            else
            {
                if(inWord)
                {
                    // The buffer is empty only before the first word, so a leading separator adds
                    // no empty entry.
                    if(word.Length > 0)
                        result.Add(word.ToString());

                    inWord = false;
                    word.Clear();
                }

                word.Append(c);
            }
        }
        if(word.Length > 0)
        {
            result.Add(word.ToString());
        }

        return result;
    }

    public static string StripEncapsQuotes(this string value)
    {
        if (String.IsNullOrEmpty(value)) return string.Empty;

        // The first and last characters are dropped when the first is a double or single quote and
        // the length is above two; the last character is removed without being compared to the
        // first. "\"abc\"" gives "abc", while "\"\"" is returned unchanged because its length is
        // 2.
        if (value[0] == '"' && value.Length > 2)
        {
            return value.Substring(1, value.Length - 2);
        }
        else if (value[0] == '\'' && value.Length > 2)
        {
            return value.Substring(1, value.Length - 2);
        }
        else return value;
    }

    /// <summary>
    /// Trims the string and cuts it to the given length. Returns string.Empty for empty input.
    /// </summary>
    /// <param name="length"></param>
    public static string Max(this string strVal, int length)
    {
        // The empty check comes before the length check, so empty input with a negative length
        // returns string.Empty instead of throwing.
        if (String.IsNullOrEmpty(strVal)) return string.Empty;

        if (length < 0) throw new InvalidLengthException();

        if (length == 0) return string.Empty;

        // Trimming happens before cutting, so surrounding spaces do not use up the length: "  abc
        // " with length 2 gives "ab".
        strVal = strVal.Trim();

        if (strVal.Length > length) return strVal.Substring(0, length);

        return strVal;
    }

    public static string MaxAndFilter(this string strVal, int length)
    {
        // Unlike Max, a negative length throws even for empty input, null or empty input is
        // returned as it is, and a length of 0 means no limit because every limit check requires
        // length > 0.
        if (length < 0) throw new InvalidLengthException();

        if (String.IsNullOrEmpty(strVal)) return strVal;

        var result = new System.Text.StringBuilder();

        var wasWhite = false;
        foreach (char c in strVal)
        {
            // A tab is a control character and would be skipped below, so it is marked as
            // whitespace here; other control characters such as '\n' are dropped without
            // separating words, so "a\nb" becomes "ab".
            if (c == '\t') wasWhite = true;

            if (!Char.IsControl(c))
            {
                if (Char.IsWhiteSpace(c))
                {
                    wasWhite = true;
                }
                else
                {
                    // The pending space is written only between two kept characters, so leading
                    // and trailing whitespace never appear and each run becomes one space.
                    // Example: "  a\t b  c" with length 3 gives "a b", and the equality check then
                    // stops the loop.
                    if (wasWhite && result.Length > 0)
                    {
                        // The space and the next character are added together, so both must fit.
                        if (length > 0 && result.Length + 2 > length) break;
                        result.Append(' ');
                        wasWhite = false;
                    }
                    result.Append(c);
                }
            }

            // Equality suffices because the result never steps past the limit.
            if (length > 0 && result.Length == length) break;
        }

        return result.ToString();
    }

    public static string LettersDigitsOnly(this string txt) => LettersDigitsOnly(txt, '\0');

    public static string LettersDigitsOnly(this string txt, char replacement) => LettersDigitsOnly(txt, replacement, false);

    public static string LettersDigitsOnly(this string txt, char replacement, Boolean allowDot)
    {
        if (String.IsNullOrEmpty(txt))
            return String.Empty;

        var result = new System.Text.StringBuilder();

        var replace = false;
        // After FormKD decomposition only ASCII letters and digits are kept, plus '.' when
        // allowDot is set. A run of dropped ASCII characters or of the replacement character
        // becomes one replacement before the next kept character, while non-ASCII code units such
        // as combining accents are dropped without starting a run. "Crème brûlée!" with '-' gives
        // "Creme-brulee"; with '\0' nothing is written for separators, giving "Cremebrulee".
        foreach (Char c in txt.Normalize(System.Text.NormalizationForm.FormKD))
        {
            if (c < 128 && (!allowDot || c != '.') && !Char.IsLetterOrDigit(c))
            {
                replace = true;
                continue;
            }

            if (replacement != '\0' && c == replacement)
            {
                replace = true;
                continue;
            }

            if (c < 128)
            {
                // No check is made that result is non-empty, so leading separators still give a
                // leading replacement (" a" with '-' gives "-a"); trailing separators add nothing
                // because no kept character follows them.
                if (replace && replacement != '\0') result.Append(replacement);
                result.Append(c);
                replace = false;
                continue;
            }
        }

        return result.ToString();
    }

    /// <summary>
    /// The shorter overloads pass -1 for no length limit; unless given, keepWhiteSpaces is true and
    /// surrogate pairs are left unescaped.
    /// </summary>
    public static string NormalizeResponse(this string text) => NormalizeResponse(text, -1, true, false);

    public static string NormalizeResponse(this string text, Boolean keepWhiteSpaces) => NormalizeResponse(text, -1, keepWhiteSpaces, false);

    public static string NormalizeResponse(this string text, Boolean keepWhiteSpaces, Boolean useSurrogatePair) => NormalizeResponse(text, -1, keepWhiteSpaces, useSurrogatePair);

    public static string NormalizeResponse(this string text, int maxLength) => NormalizeResponse(text, maxLength, true, false);

    /// <summary>
    /// Standardizes our text for most Europe languages
    /// </summary>
    /// <param name="text"></param>
    /// <returns></returns>
    public static string NormalizeResponse(this string text, int maxLength, Boolean keepWhiteSpaces, Boolean useSurrogatePair)
    {
        // Null is returned both for null or empty input and, at the end, when nothing was kept.
        if (String.IsNullOrEmpty(text)) return null;

        var result = new System.Text.StringBuilder();


        var whiteSpace = false;
        var newLine = false;
        for(int i = 0; i < text.Length; i++)
        {
            var c = text[i];

            // U+2028 LINE SEPARATOR is removed outright, before the whitespace test below could
            // handle it.
            if(c == '\u2028') continue;

            // Line breaks are always kept and clear any pending space, so with keepWhiteSpaces
            // false whitespace before a break is dropped, and newLine suppresses the space that
            // whitespace after it would add: "a  \n  b" gives "a\nb".
            if (c == '\n' || c == '\r')
            {
                whiteSpace = false;
                result.Append(c);
                newLine = true;
            }
            else if (Char.IsWhiteSpace(c))
            {
                if (keepWhiteSpaces)
                {
                    result.Append(c);
                }
                else
                {
                    whiteSpace = true;
                }
            }
            else if (Char.IsControl(c))
            {
                // Tab counts as whitespace and is handled above, so only other control characters
                // reach this branch and are removed.
                continue;
            }
            else if(useSurrogatePair && Char.IsSurrogatePair(text, i))
            {
                result.AppendFormat("\\u{0:X}\\u{1:X}", (int)c, (int)text[i + 1]);
                i++;
            }
            else
            {
                // A pending space is written only after a kept character on the same line, so
                // leading whitespace is never emitted.
                if (whiteSpace && !newLine)
                {
                    if(result.Length > 0) result.Append(' ');
                }
                result.Append(c);
                whiteSpace = false;
                newLine = false;
            }

            // A negative maxLength means no limit. The length is compared only after a step's
            // output is written, and one step can write a space plus a character or a 12-character
            // escape.
            if (maxLength >= 0 && result.Length >= maxLength) break;
        }

        if (result.Length == 0) return null;

        // FormC recomposes decomposed sequences, so 'e' followed by U+0301 becomes the single
        // character 'é'.
        return result.ToString().Normalize(System.Text.NormalizationForm.FormC);
    }

    public static string SlimOrNull(this string txt)
    {
        if (String.IsNullOrEmpty(txt))
            return null;

        // Each whitespace run becomes one space written only before the next kept character, so "
        // a \t b  " gives "a b"; whitespace-only input leaves nothing and yields null.
        var result = new StringBuilder();
        var inSpace = false;
        for(int i = 0; i < txt.Length; i++)
        {
            var s = txt[i];

            if (Char.IsWhiteSpace(s))
            {
                inSpace = true;
            }
            else
            {
                if (inSpace && result.Length > 0) result.Append(' ');
                inSpace = false;
                result.Append(s);
            }
        }

        if (result.Length <= 0)
            return null;

        return result.ToString();
    }

    public static string Slim(this string txt)
    {
        if (String.IsNullOrEmpty(txt))
            return String.Empty;

        // Collapses whitespace the same way as SlimOrNull, but empty and whitespace-only input
        // give string.Empty instead of null.
        var result = new StringBuilder();
        var inSpace = false;
        for(int i = 0; i < txt.Length; i++)
        {
            var s = txt[i];

            if (Char.IsWhiteSpace(s))
            {
                inSpace = true;
            }
            else
            {
                if (inSpace && result.Length > 0) result.Append(' ');
                inSpace = false;
                result.Append(s);
            }
        }

        return result.ToString();
    }

    public static string SlimSpaces(this string txt)
    {
        if (String.IsNullOrEmpty(txt))
            return String.Empty;

        var result = new StringBuilder();
        var inSpace = false;
        for(int i = 0; i < txt.Length; i++)
        {
            var s = txt[i];

            // Line breaks are copied as they are and drop any whitespace pending before them, but
            // whitespace after a break still becomes one space before the next character: "a \n
            // b" gives "a\n b".
            if(s == '\n' || s == '\r')
            {
                result.Append(s);
                inSpace = false;
            }
            else if (Char.IsWhiteSpace(s))
            {
                inSpace = true;
            }
            else
            {
                if (inSpace && result.Length > 0) result.Append(' ');
                inSpace = false;
                result.Append(s);
            }
        }

        return result.ToString();
    }

    public static string SlimSpaces(this string txt, int length, Boolean nullOnEmpty)
    {
        if (String.IsNullOrEmpty(txt))
            return String.Empty;

        var result = new StringBuilder();
        var inSpace = false;
        for (int i = 0; i < txt.Length; i++)
        {
            var s = txt[i];

            if (s == '\n' || s == '\r')
            {
                // Each write first checks that the character and a pending space fit, and the
                // first character that does not fit ends the loop instead of being skipped; a
                // length of 0 or less therefore gives an empty string.
                if ((result.Length + 1 + (inSpace ? 1 : 0)) > length) break;

                result.Append(s);
                inSpace = false;
            }
            else if (Char.IsWhiteSpace(s))
            {
                inSpace = true;
            }
            else
            {
                if ((result.Length + 1 + (inSpace ? 1 : 0)) > length) break;

                if (inSpace && result.Length > 0) result.Append(' ');
                inSpace = false;
                result.Append(s);
            }
        }

        return result.ToString();
    }

    public static string Slim(this string txt, int length, Boolean nullOnEmpty)
    {
        if (length < 0) throw new InvalidLengthException();

        if (String.IsNullOrEmpty(txt))
            return nullOnEmpty ? null : string.Empty;

        var result = new StringBuilder();
        var space = false;
        for(int i = 0; i < txt.Length; i++)
        {
            if (Char.IsWhiteSpace(txt[i]))
            {
                space = true;
                continue;
            }

            // One place is reserved for the character and one for a pending space, and the first
            // character that does not fit ends the loop: "a   b c" with length 3 gives "a b".
            if ((result.Length + 1 + (space ? 1 : 0)) > length) break;

            if (space && result.Length > 0) result.Append(' ');

            space = false;

            result.Append(txt[i]);
        }

        // nullOnEmpty applies to empty input and also to a result left empty, for example by
        // whitespace-only text or a length of 0.
        return result.Length == 0 && nullOnEmpty ? null : result.ToString();
    }

    public static string PartOrNull(this string txt, int start, int length)
    {
        // Null or empty text is returned as it is, before start is checked.
        if (String.IsNullOrEmpty(txt))
            return txt;

        if (start < 0)
            throw new Exception("Start index must be positive");

        // A length of 0 or less gives null, as does a start past the end; a start equal to the
        // text length gives "", and length is clamped to what remains, so "hello", 3, 10 gives
        // "lo".
        if (length <= 0)
            return null;

        if (txt.Length < start)
            return null;

        if ((txt.Length < (start + length)))
            length = (txt.Length - start);

        return txt.Substring(start, length);

    }

    public static string EncodeXmlAttributeCharacters(this string txt)
    {
        if (String.IsNullOrEmpty(txt)) return String.Empty;

        var result = new StringBuilder();
        // The five XML special characters become entities and '\r' and '\n' become the
        // two-character text \r and \n, keeping the value on one line; every other control
        // character, tab included, is dropped.
        foreach (var c in txt)
        {
            switch (c)
            {
                case '&': result.Append("&amp;"); break;
                case '<': result.Append("&lt;"); break;
                case '>': result.Append("&gt;"); break;
                case '"': result.Append("&quot;"); break;
                case '\'': result.Append("&#39;"); break;
                case '\r': result.Append("\\r"); break;
                case '\n': result.Append("\\n"); break;
                default:
                    if (!Char.IsControl(c))
                        result.Append(c);
                    break;
            }
        }

        return result.ToString();
    }

    public static string EncodeXmlCharacters(this string txt) => EncodeXmlCharacters(txt, false);

    public static string EncodeXmlCharacters(this string txt, Boolean allowControlCharacters)
    {
        if (String.IsNullOrEmpty(txt)) return String.Empty;

        var result = new StringBuilder();
        foreach (var c in txt)
        {
            switch (c)
            {
                case '&': result.Append("&amp;"); break;
                case '<': result.Append("&lt;"); break;
                case '>': result.Append("&gt;"); break;
                case '"': result.Append("&quot;"); break;
                case '\'': result.Append("&#39;"); break;
                default:
                    // By default control characters, '\r', '\n' and tab included, are dropped;
                    // allowControlCharacters keeps them unchanged, and nothing is escaped beyond
                    // the five entities.
                    if (allowControlCharacters || !Char.IsControl(c))
                        result.Append(c);
                    break;
            }
        }

        return result.ToString();
    }

    public static string EncodeQuotes(this string txt)
    {
        if (string.IsNullOrEmpty(txt)) return string.Empty;

        var result = new StringBuilder();
        foreach (var c in txt)
        {
            // Only the two quote characters are replaced; '&', '<', '>' and control characters
            // pass through unchanged.
            switch (c)
            {
                case '"': result.Append("&quot;"); break;
                case '\'': result.Append("&#39;"); break;
                default: result.Append(c); break;
            }
        }

        return result.ToString();
    }

    public static string UnicodeToLatin(this string value)
    {
        if (string.IsNullOrEmpty(value)) return value;

        StringBuilder result = new StringBuilder();

        string rep = null;

        // FormKD splits accented letters into a base letter plus combining marks; table hits are
        // expanded and every remaining non-ASCII code unit is dropped, so "Łódź Æ" gives "Lodz
        // ae". Null input is returned as null.
        foreach (char c in value.Normalize(System.Text.NormalizationForm.FormKD))
        {
            if (NormalizationTable.TryGetValue(c, out rep))
            {
                result.Append(rep);
            }
            else if (c < 128)
            {
                result.Append(c);
            }
        }

        return result.ToString();
    }

    public static string UnicodeToLatinLowercase(this string value)
    {
        if (string.IsNullOrEmpty(value)) return value;

        StringBuilder result = new StringBuilder();

        // Filters the same way as UnicodeToLatin, with each kept character and each table
        // replacement lower-cased using invariant rules.
        foreach (char c in value.Normalize(System.Text.NormalizationForm.FormKD))
        {
            if (NormalizationTable.ContainsKey(c))
            {
                result.Append(NormalizationTable[c].ToLowerInvariant());
            }
            else if (c < 128)
            {
                result.Append(Char.ToLowerInvariant(c));
            }
        }

        return result.ToString();
    }

    public static string FilterToAscii(this string txt)
    {
        if (String.IsNullOrEmpty(txt)) return String.Empty;

        var result = new StringBuilder();
        // After FormKD decomposition only ASCII letters, digits and non-control whitespace remain,
        // so accents lose their marks, punctuation goes, and tabs and line breaks are dropped as
        // control characters: "Ça va?\n" gives "Ca va".
        result.Append(txt.Normalize(System.Text.NormalizationForm.FormKD).Where(x => x < 128 && !char.IsControl(x) && (char.IsLetterOrDigit(x) || char.IsWhiteSpace(x))).ToArray());
        return result.ToString();
    }

    public static Boolean MatchEnum(this string value, Enum match)
    {
        if (String.IsNullOrEmpty(value)) return false;

        // The enum's defined values are searched for the one equal to match, and value is compared
        // with its name ignoring case; if match is not a defined value, or the name differs, the
        // result is false.
        var enumValues = Enum.GetValues(match.GetType());

        foreach (Enum enumVal in enumValues)
        {
            if (object.Equals(enumVal, match))
            {
                if (!String.Equals(value, enumVal.ToString(), StringComparison.OrdinalIgnoreCase)) break;
                return true;
            }
        }

        return false;
    }

    public static Boolean ContainsAllPasswordCharacters(this string strVal)
    {
        //Poor man's password policy!
        Boolean hasLower = false;
        Boolean hasDigit = false;
        Boolean hasUpper = false;
        Boolean hasOther = false;

        // At least one ASCII lowercase letter and one ASCII digit are needed, plus an ASCII
        // uppercase letter or any other character, where non-ASCII letters count as other. "abc1"
        // fails, "abC1" and "abc1!" pass, and null or empty fails.
        if (strVal != null && strVal.Length > 0)
        {
            foreach (char c in strVal)
            {
                if (c >= 'a' && c <= 'z')
                {
                    hasLower = true;
                }
                else if (c >= 'A' && c <= 'Z')
                {
                    hasUpper = true;
                }
                else if (c >= '0' && c <= '9')
                {
                    hasDigit = true;
                }
                else hasOther = true;
            }

            return hasLower && hasDigit && (hasUpper || hasOther);
        }

        return false;
    }


    public static string CamelCase(this string text) => CamelCase(text, false);

    public static string CamelCase(this string text, Boolean removeSpaces)
    {
        if (String.IsNullOrEmpty(text)) return String.Empty;

        var result = new StringBuilder();
        // keepNext marks that the next kept character starts a word and is upper-cased, while
        // every other character is lower-cased using the current culture; spaceAdded makes a
        // whitespace run add one space. "hELLO   wORLD" gives "Hello World".
        var keepNext = true;
        var spaceAdded = false;

        for (int i = 0; i < text.Length; i++)
        {
            // Control characters are skipped without ending a word, so "ab\ncd" gives "Abcd".
            if (char.IsControl(text[i])) continue;

            if (char.IsWhiteSpace(text[i]) || (removeSpaces && CamelCaseSpaceAlternatives.Contains(text[i])))
            {
                // With removeSpaces, whitespace and CamelCaseSpaceAlternatives are dropped and
                // only force an upper-case letter next, so "my_var-name" gives "MyVarName".
                // Without it a space follows any kept character, so leading whitespace is dropped
                // but trailing whitespace leaves one trailing space.
                if (!spaceAdded && result.Length > 0 && !removeSpaces)
                {
                    result.Append(' ');
                    spaceAdded = true;
                    keepNext = true;
                }
                else
                {
                    spaceAdded = true;
                    keepNext = true;
                }
            }
            else
            {
                if (keepNext)
                {
                    result.Append(Char.ToUpper(text[i]));
                    keepNext = false;
                    spaceAdded = false;
                }
                else
                {
                    result.Append(Char.ToLower(text[i]));
                    keepNext = false;
                    spaceAdded = false;
                }

            }
        }

        return result.ToString();
    }
}
