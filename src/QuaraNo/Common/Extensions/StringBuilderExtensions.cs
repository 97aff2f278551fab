/*
 * Appends text to StringBuilder instances: tab runs and line feeds, XML elements built by
 * SimpleXmlTagGenerator, and file names escaped for a command line. Posix escaping puts a
 * backslash before each character in the Escape set. The console-file-name methods pick a quoting
 * style from the platform ID: Windows platforms wrap the name in double quotes with inner quotes
 * backslash-escaped, and Unix or macOS also escape backslashes, dollar signs and backticks. Every
 * appending method returns the builder it was given, so calls can be chained.
 */
using System;

using System.IO;
using System.Linq;
using System.Text;
using QuaraNo.Common.Extensions;

namespace QuaraNo.Common.Extensions
{
    public static class StringBuilderExtensions
    {
        /// <summary>
        ///     A list of characters that needs escaping
        /// </summary>
        public static char[] Escape = new[]
        {
            ' ', '!', '"', '#', '$', '&', '\'', '(', ')',
            '*', ',', ';', '<', '=', '>', '?', '[', '\\',
            ']', '^', '`', '{', '|', '}', '~'
        };

        /// <summary>
        /// A zero or negative count appends nothing, since the loop body never runs.
        /// </summary>
        public static StringBuilder AppendTabs(this StringBuilder stringBuilder, int tabCount)
        {
            for (int i = 0; i < tabCount; i++)
            {
                stringBuilder.Append('\t');
            }

            return stringBuilder;
        }

        /// <summary>
        /// Appends a bare '\n' whatever the platform, unlike StringBuilder.AppendLine.
        /// </summary>
        public static StringBuilder NewLine(this StringBuilder stringBuilder)
        {
            return stringBuilder.Append('\n');
        }

        #region XML Stuff
        /// <summary>
        /// Always produces a self-closing element because the forwarded Create call passes no
        /// content; a null parameters map throws from ToDictionary instead of counting as empty.
        /// </summary>
        public static StringBuilder AppendXml(this StringBuilder stringBuilder, string tag, System.Collections.Generic.Dictionary<string, string> parameters)
        {
            return stringBuilder.Append(SimpleXmlTagGenerator.Create(tag, parameters.ToDictionary(x => x.Key, x => (object)x.Value)));
        }

        /// <summary>
        /// Opens an element without closing it; pair it with AppendXmlClose using the same tag.
        /// </summary>
        public static StringBuilder AppendXmlOpen(this StringBuilder stringBuilder, string tag, System.Collections.Generic.Dictionary<string, string> parameters)
        {
            return stringBuilder.Append(SimpleXmlTagGenerator.CreateOpenTag(tag, parameters.ToDictionary(x => x.Key, x => (object)x.Value)));
        }

        public static StringBuilder AppendXmlClose(this StringBuilder stringBuilder, string tag)
        {
            return stringBuilder.Append(SimpleXmlTagGenerator.CreateCloseTag(tag));
        }
        #endregion

        /// <summary>
        ///     Appends the escaped text to the <see cref="builder" /> to provide a POSIX-compatible shell
        ///     escaped filename.
        /// </summary>
        /// <param name="builder">
        ///     A string builder to append the escaped filename to.
        /// </param>
        /// <param name="filename">
        ///     The filename to escape.
        /// </param>
        /// <remarks>
        ///     The POSIX specified character escaped are described here: http://pubs.opengroup.org/onlinepubs/009695399/basedefs/xbd_chap03.html
        /// </remarks>
        /// <returns>
        ///     A (potentially modified) copy of <see cref="builder" />.
        /// </returns>
        public static StringBuilder AppendEscapedPosix(
            this StringBuilder builder,
            string filename)
        {
            // A null filename throws when its Length is read.
            // The shell metacharacters are the set (space) #$&?[]\'"`^*{};()<>~!|
            for (int i = 0; i < filename.Length; ++i)
            {
                char c = filename[i];
                // Each character is searched for linearly in the Escape array; "my file" becomes
                // my\ file.
                if (Escape.Contains(c))
                {
                    builder.Append("\\").Append(c);
                    continue;
                }

                builder.Append(c);
            }

            return builder;
        }

        /// <summary>
        /// Escapes into a fresh builder and returns the text; a null source throws as in
        /// AppendEscapedPosix.
        /// </summary>
        public static string EscapedPosix(this string source)
        {
            return AppendEscapedPosix(new StringBuilder(), source).ToString();
        }

        public static StringBuilder AppendConsoleFileName(this StringBuilder builder, string filename)
        {
            // The platform is read from Environment.OSVersion.Platform at call time, so the
            // quoting follows the machine running the code.
            return AppendConsoleFileName(builder, Environment.OSVersion.Platform, filename);
        }

        public static StringBuilder AppendConsoleFileName(this StringBuilder builder, FileInfo file)
        {
            return AppendConsoleFileName(builder,Environment.OSVersion.Platform, file.FullName);
        }

        /// <summary>
        /// Backslash-escapes each double quote and returns null or empty input unchanged; say "hi"
        /// becomes say \"hi\", while existing backslashes stay as they are.
        /// </summary>
        public static string EscapeDoubleQuotes(this string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            StringBuilder builder = new StringBuilder();
            
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '"')
                {
                    builder.Append("\\\"");
                } 
                else
                {
                    builder.Append(text[i]);
                }
            }
            
            return builder.ToString();
        }

        public static StringBuilder AppendConsoleFileName(this StringBuilder builder, PlatformID currentOs, string filename)
        {
            switch (currentOs)
            {
                case PlatformID.Win32S:
                case PlatformID.Win32Windows:
                case PlatformID.Win32NT:
                case PlatformID.WinCE:
                    // A null name gives "" because EscapeDoubleQuotes returns null and
                    // interpolation writes null as empty.
                    builder.Append($"\"{filename.EscapeDoubleQuotes()}\"");
                    break;
                case PlatformID.Unix:
                case PlatformID.MacOSX:
                    // Backslashes are doubled first so the backslashes added before quotes, dollar
                    // signs and backticks are not doubled again; a$b becomes "a\$b".
                    builder.Append($"\"{(filename ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`")}\"");
                    break;
                default:
                    // Any other PlatformID, such as Xbox or Other, ends here.
                    throw new PlatformNotSupportedException();
            }

            return builder;
        }
    }
}
