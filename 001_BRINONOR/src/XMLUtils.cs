/*
 * Reads and writes simple XML settings, where each value is a child element's text and some values
 * are attributes. There are two lookup paths. The XmlElement overloads of GetNode and LoadValue
 * search all descendants and throw when nothing is found. The XmlNode overloads look only at
 * direct children and return null, which the typed loaders turn into a default. SaveValue appends
 * a new child element on each call, so saving the same name twice gives two elements.
 */
using System;
using System.Xml;

namespace BRINONOR
{
    class XMLUtils
    {
        public static XmlNode GetNode(XmlElement element, String name)
        {
            // GetElementsByTagName searches all descendants, not just direct children; Item(0) is
            // null when none match.
            XmlNodeList nodes = element.GetElementsByTagName(name);
            return nodes.Item(0);
        }

        public static String LoadValue(XmlElement element, String name)
        {
            // C# picks this overload for any XmlElement argument, so a missing element here throws
            // NullReferenceException instead of returning null.
            return (GetNode(element, name)).InnerText;
        }

        public static String LoadAttribute(XmlNode element, String name)
        {
            // A missing attribute makes the indexer return null, so this throws
            // NullReferenceException.
            return element.Attributes[name].InnerText;
        }

        public static void SaveValue(XmlDocument doc, XmlElement parent, String name, String value)
        {
            XmlElement element = doc.CreateElement(name);
            element.InnerText = value;
            parent.AppendChild(element);
        }

        public static void SaveAttribute(XmlDocument doc, XmlNode node, String name, String value)
        {
            XmlAttribute attribute = doc.CreateAttribute(name);
            attribute.InnerText = value;
            node.Attributes.Append(attribute);
        }

        public static String LoadValue(XmlNode node, String name)
        {
            XmlNode child = FindNode(node, name);
            if (child == null)
            {
                return null;
            }

            return child.InnerText;
        }

        public static XmlNode FindNode(XmlNode node, String name)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                // Only direct children are checked, with an exact case-sensitive name match; the
                // first match wins.
                if (child.Name.Equals(name))
                {
                    return child;
                }
            }

            return null;
        }


        public static bool LoadValueBool(XmlNode node, String name)
        {
            String value = LoadValue(node, name);
            // Only the exact lowercase text "true" gives true; "True", other text or a missing
            // element gives false. SaveValueBool writes matching text.
            return "true".Equals(value);
        }

        public static T LoadValueEnum<T>(XmlNode node, String name, T defValue)
        {
            String value = LoadValue(node, name);
            // Matches the element text against the enum's names, case-sensitively. A missing
            // element or an unknown name returns defValue.
            foreach (Object v in Enum.GetValues(typeof(T)))
            {
                if (Enum.GetName(typeof(T), v).Equals(value))
                {
                    return (T)v;
                }
            }
            return defValue;
        }

        public static int LoadValueInt(XmlNode node, String name)
        {
            String value = LoadValue(node, name);
            if (value == null)
            {
                return 0;
            }

            // A missing element gives 0. Text that is not a number makes Convert throw
            // FormatException, and text out of int range throws OverflowException.
            return Convert.ToInt32(value);
        }

        public static ulong LoadValueULong(XmlNode node, String name)
        {
            String value = LoadValue(node, name);
            if (value == null)
            {
                return 0;
            }

            // Same rules as LoadValueInt, but with the range of ulong.
            return Convert.ToUInt64(value);
        }

        public static void SaveValue(XmlDocument doc, XmlNode parentNode, String name, String value)
        {
            XmlNode node = doc.CreateElement(name);
            node.InnerText = value;
            parentNode.AppendChild(node);
        }

        public static void SaveValueEnum<T>(XmlDocument doc, XmlNode parentNode, String name, T value)
        {
            // Stores the enum's name, which LoadValueEnum matches when reading it back.
            SaveValue(doc, parentNode, name, Enum.GetName(typeof(T), value));
        }

        public static void SaveValueBool(XmlDocument doc, XmlElement node, String name, bool value)
        {
            SaveValue(doc, node, name, value ? "true" : "false");
        }

    }
}
