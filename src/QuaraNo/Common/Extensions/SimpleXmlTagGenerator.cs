/*
 * Builds XML markup as strings: separate open and close tags, and whole elements that become
 * self-closing when they have no content. Overloads taking string-valued attribute maps convert
 * them to object-valued maps and forward, and each Create overload ends in the one with the full
 * option list, which does all the writing. An attribute with a null value is written as a bare
 * name, a LiteralValue is written unencoded, and any other value goes through
 * EncodeXmlAttributeCharacters. The class is abstract with only static members, so it is used
 * without instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace QuaraNo.Common.Extensions
{
    public abstract class SimpleXmlTagGenerator
    {
        public static string CreateOpenTag(string XmlElement, Dictionary<string, string> attributes)
        {
            return CreateOpenTag(XmlElement, attributes?.ToDictionary(x => x.Key, x => (object)x.Value));
        }

        /// <summary>
        /// Writes only '&lt;', the name, the attributes and '&gt;', never self-closed, so the
        /// caller must later append CreateCloseTag with the same name; the element name is written
        /// unchanged.
        /// </summary>
        public static string CreateOpenTag(string XmlElement, Dictionary<string, object> attributes)
        {
            StringBuilder tag = new StringBuilder();
            tag.Append("<").Append(XmlElement);

            if (!(attributes?.IsEmpty() ?? true))
            {
                foreach (var attribute in attributes)
                {
                    // A null value writes the key alone, as in <option selected>.
                    if (attribute.Value == null)
                    {
                        tag.Append(" ").Append(attribute.Key);
                    }
                    else if (attribute.Value is LiteralValue)
                    {
                        // The is test also lets subclasses of LiteralValue through unencoded,
                        // unlike the exact type check in the full Create overload.
                        tag.Append(" ").Append(attribute.Key).Append("=\"").Append(attribute.Value.ToString()).Append("\"");
                    }
                    else
                    {
                        tag.Append(" ").Append(attribute.Key).Append("=\"").Append(attribute.Value.ToString().EncodeXmlAttributeCharacters()).Append("\"");
                    }
                }
            }
            tag.Append(">");
            return tag.ToString();
        }

        public static string CreateCloseTag(string XmlElement)
        {
            StringBuilder tag = new StringBuilder();
            tag.AppendFormat("</{0}>", XmlElement);

            return tag.ToString();
        }

        public static string Create(string XmlElement, string value)
        {
            // Fixes all three flags to false, so a non-empty value is encoded with
            // allowControlCharacters off and an empty one gives a self-closing tag.
            return Create(XmlElement, (Dictionary<string, object>)null, value, false, false, false);
        }

        public static string Create(string XmlElement, Dictionary<string, string> attributes)
        {
            return Create(XmlElement, attributes?.ToDictionary(x => x.Key, x => (object)x.Value));
        }

        public static string Create(string XmlElement, Dictionary<string, object> attributes)
        {
            // Passing no value, with ForceClosingTag left null, makes the result always
            // self-closing, such as <name/>.
            return Create(XmlElement, attributes: attributes, value: null);
        }

        public static string Create(string XmlElement, string value = null,
            bool? IsLiteralContent = null,
            bool? ForceClosingTag = null
            )
        {
            return Create(XmlElement, (Dictionary<string, object>)null, value, IsLiteralContent, ForceClosingTag);
        }

        public static string Create(string XmlElement, Dictionary<string, string> attributes, string value = null,
            bool? IsLiteralContent = null,
            bool? ForceClosingTag = null,
            bool? allowControlCharacters = null,
            int? prefixOpenTagWithTabs = null, int? prefixCloseTagWithTabs = null,
            bool? appendLineFeedAfterOpenTag = null, bool? appendLineFeedAfterCloseTag = null
            )
        {
            return Create(XmlElement, attributes?.ToDictionary(x => x.Key, x => (object)x.Value), value, IsLiteralContent, ForceClosingTag, allowControlCharacters, 
               prefixOpenTagWithTabs, prefixCloseTagWithTabs, appendLineFeedAfterOpenTag, appendLineFeedAfterCloseTag);
        }

        /// <summary>
        /// Writes, in order, optional open-tag tabs, '&lt;' with the name and attributes, then
        /// either '&gt;' content and the close tag, or '/&gt;'. Null flags count as false and null
        /// tab counts add no tabs.
        /// </summary>
        public static string Create(string XmlElement,
            Dictionary<string, object> attributes = null, string value = null,
            bool? IsLiteralContent = null,
            bool? ForceClosingTag = null,
            bool? allowControlCharacters = null,
            int? prefixOpenTagWithTabs = null, int? prefixCloseTagWithTabs = null,
            bool? appendLineFeedAfterOpenTag = null, bool? appendLineFeedAfterCloseTag = null
            )
        {
            StringBuilder tag = new StringBuilder();
            if (prefixOpenTagWithTabs != null)
            {
                tag.AppendTabs(prefixOpenTagWithTabs.Value);
            }
            tag.Append("<").Append(XmlElement);

            if (attributes != null && attributes.Count > 0)
            {
                foreach (var attribute in attributes)
                {
                    if (attribute.Value == null)
                    {
                        tag.Append(" ").Append(attribute.Key);
                    }
                    else
                    {
                        tag.Append(" ").Append(attribute.Key).Append($"=\"");
                        
                        if (attribute.Value.GetType() == typeof(LiteralValue))
                        {
                            tag.Append(attribute.Value.ToString()).Append($"\"");
                        }
                        else
                        {
                            tag.Append((attribute.Value?.ToString() ?? string.Empty).EncodeXmlAttributeCharacters()).Append($"\"");
                        }
                    }
                }
            }

            // Non-empty content or ForceClosingTag gives the paired form; value "x" gives <name>,
            // the encoded x and </name>, while null or "" alone gives <name/>.
            if (!String.IsNullOrEmpty(value) || (ForceClosingTag ?? false))
            {
                tag.Append(">");
                if (appendLineFeedAfterOpenTag ?? false)
                {
                    // AppendLine adds Environment.NewLine, not the bare '\n' that
                    // StringBuilderExtensions.NewLine writes.
                    tag.AppendLine();
                }
                // ?? binds tighter than ?:, so literal content is written raw with null turned
                // into empty; otherwise value goes to EncodeXmlCharacters with
                // allowControlCharacters.
                tag.Append(IsLiteralContent ?? false ? value ?? string.Empty : value.EncodeXmlCharacters(allowControlCharacters ?? false));
                // Close-tag tabs follow the content directly, so they indent </name> only when the
                // content ends with a line break.
                if (prefixCloseTagWithTabs != null)
                {
                    tag.AppendTabs(prefixCloseTagWithTabs.Value);
                }
                tag.Append("</").Append(XmlElement).Append(">");
                if (appendLineFeedAfterCloseTag ?? false)
                {
                    tag.AppendLine();
                }
            }
            else
            {
                // The self-closing form ignores appendLineFeedAfterOpenTag and
                // prefixCloseTagWithTabs.
                tag.Append("/>");
                if (appendLineFeedAfterCloseTag ?? false)
                {
                    tag.AppendLine();
                }
            }

            return tag.ToString();
        }
    }
}
