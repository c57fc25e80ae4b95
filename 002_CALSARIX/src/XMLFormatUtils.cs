/*
 * Appends XML text piece by piece to a StringBuilder: a declaration, opening and closing tags,
 * empty tags and tags with quoted attributes.
 */
using System.Text;

namespace CALSARIX {
    class XMLFormatUtils {
        internal static void PrintXmlStart(StringBuilder output, string encoding) {
            output.Append("<?xml version=\"1.0\"");
            if (encoding != null)
                output.Append(" encoding=\"").Append(encoding).Append("\"");
            // The declaration always ends with CRLF.
            output.Append("?>").Append("\r\n");
        }

        internal static void PrintTag(StringBuilder output, string tag, string value) {
            PrintTag(output, tag);
            // The value is appended as is, with no escaping of < or &.
            output.Append(value);
            PrintTagClose(output, tag);
        }

        internal static void PrintTag(StringBuilder output, string tag) {
            output.Append("<").Append(tag).Append(">");
        }

        internal static void PrintTagClose(StringBuilder output, string tag) {
            output.Append("</").Append(tag).Append(">");
        }

        internal static void PrintEmptyTag(StringBuilder output, string tag) {
            output.Append("<").Append(tag).Append("/>");
        }

        internal static void PrintTagWithAttributes(StringBuilder output, string tag, params string[] attributes) {
            output.Append("<").Append(tag);
            // attributes is read as name, value pairs; the bound Length-1 drops an unpaired last
            // name, so ("a","1","b") writes only a="1", and no attributes gives a bare <tag>.
            for (int i = 0; i < attributes.Length-1; i += 2) {
                output.Append(" ");
                PrintAttribute(output, attributes[i], attributes[i + 1]);
            }
            output.Append(">");
        }

        internal static void PrintEmptyTagWithAttributes(StringBuilder output, string tag, params string[] attributes) {
            output.Append("<").Append(tag);
            for (int i = 0; i < attributes.Length-1; i += 2) {
                output.Append(" ");
                PrintAttribute(output, attributes[i], attributes[i + 1]);
            }
            output.Append("/>");
        }

        private static void PrintAttribute(StringBuilder output, string name, string value) {
            // Only double quotes in the value are escaped, as &quot;; a null value throws on
            // Replace.
            output.Append(name).Append("=\"").Append(value.Replace("\"", "&quot;")).Append("\"");
        } 
    } 
}
