// Stand-in for the Crestron SDK's Crestron.SimplSharp.CrestronXml and CrestronXmlLinq: thin wrappers
// over System.Xml and System.Xml.Linq, with only the members the library calls.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Crestron.SimplSharp.CrestronXml
{
    /// <summary>
    /// Only None and Element are named here, so any other node kind comes out of NodeType as an
    /// unnamed number; the Crestron enum, like the System.Xml one, also names the other kinds, such
    /// as Text and Attribute.
    /// </summary>
    public enum XmlNodeType
    {
        None = System.Xml.XmlNodeType.None,
        Element = System.Xml.XmlNodeType.Element
    }

    /// <summary>
    /// A forward-only reader over XML text; the typed reads throw FormatException on content that is
    /// no number.
    /// </summary>
    public sealed class XmlReader
    {
        private readonly System.Xml.XmlReader reader;

        public XmlReader(string xml)
        {
            reader = System.Xml.XmlReader.Create(new StringReader(xml));
        }

        public XmlNodeType NodeType { get { return (XmlNodeType)reader.NodeType; } }

        public string Name { get { return reader.Name; } }

        public string Value { get { return reader.Value; } }

        public bool Read() { return reader.Read(); }

        public bool MoveToAttribute(string name) { return reader.MoveToAttribute(name); }

        public string ReadElementContentAsString() { return reader.ReadElementContentAsString(); }

        public int ReadElementContentAsInt() { return int.Parse(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture); }

        public double ReadElementContentAsDouble() { return double.Parse(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture); }
    }
}

namespace Crestron.SimplSharp.CrestronXmlLinq
{
    public sealed class XDocument
    {
        private readonly System.Xml.Linq.XDocument document;

        private XDocument(System.Xml.Linq.XDocument document)
        {
            this.document = document;
        }

        public static XDocument Parse(string text) { return new XDocument(System.Xml.Linq.XDocument.Parse(text)); }

        public XElement Element(string name) { return XElement.Wrap(document.Element(name)); }
    }

    public sealed class XElement
    {
        private readonly System.Xml.Linq.XElement element;

        private XElement(System.Xml.Linq.XElement element)
        {
            this.element = element;
        }

        internal static XElement Wrap(System.Xml.Linq.XElement element) { return element == null ? null : new XElement(element); }

        public string Value { get { return element.Value; } }

        public XAttribute Attribute(string name)
        {
            System.Xml.Linq.XAttribute attribute = element.Attribute(name);
            return attribute == null ? null : new XAttribute(attribute.Value);
        }

        public XElement Element(string name) { return Wrap(element.Element(name)); }

        public IEnumerable<XElement> Elements(string name) { return element.Elements(name).Select(Wrap).ToList(); }
    }

    public sealed class XAttribute
    {
        public string Value { get; private set; }

        internal XAttribute(string value)
        {
            Value = value;
        }
    }

    public static class Extensions
    {
        public static IEnumerable<XElement> Elements(this IEnumerable<XElement> source, string name)
        {
            return source.SelectMany(element => element.Elements(name)).ToList();
        }
    }
}
