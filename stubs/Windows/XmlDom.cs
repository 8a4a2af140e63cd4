// Stand-in for the Windows Phone 8.1 runtime: Windows.Data.Xml.Dom, backed by global::System.Xml.
using System.Collections;
using System.Collections.Generic;

namespace Windows.Data.Xml.Dom
{
    public interface IXmlNode
    {
        string InnerText { get; set; }

        IXmlNode AppendChild(IXmlNode newChild);

        string GetXml();
    }

    public sealed class XmlDocument
    {
        private readonly global::System.Xml.XmlDocument document = new global::System.Xml.XmlDocument();

        public void LoadXml(string xml)
        {
            document.LoadXml(xml);
        }

        public XmlNodeList GetElementsByTagName(string tagName)
        {
            return new XmlNodeList(document.GetElementsByTagName(tagName));
        }

        public IXmlNode ImportNode(IXmlNode node, bool deep)
        {
            // Only elements can be imported in this stub, since the cast throws for other nodes.
            // The runtime's ImportNode also takes text, comment and other node kinds.
            return new XmlElement((global::System.Xml.XmlElement)document.ImportNode(((XmlElement)node).Element, deep));
        }

        public string GetXml()
        {
            return document.OuterXml;
        }
    }

    public sealed class XmlElement : IXmlNode
    {
        internal readonly global::System.Xml.XmlElement Element;

        internal XmlElement(global::System.Xml.XmlElement element)
        {
            Element = element;
        }

        public string InnerText
        {
            get { return Element.InnerText; }
            set { Element.InnerText = value; }
        }

        public void SetAttribute(string attributeName, string attributeValue)
        {
            Element.SetAttribute(attributeName, attributeValue);
        }

        public IXmlNode AppendChild(IXmlNode newChild)
        {
            Element.AppendChild(((XmlElement)newChild).Element);
            return newChild;
        }

        public string GetXml()
        {
            return Element.OuterXml;
        }
    }

    public sealed class XmlNodeList : IReadOnlyList<IXmlNode>
    {
        private readonly global::System.Xml.XmlNodeList nodes;

        internal XmlNodeList(global::System.Xml.XmlNodeList nodes)
        {
            this.nodes = nodes;
        }

        public IXmlNode this[int index]
        {
            get { return new XmlElement((global::System.Xml.XmlElement)nodes[index]); }
        }

        public int Count
        {
            get { return nodes.Count; }
        }

        public IEnumerator<IXmlNode> GetEnumerator()
        {
            for (int i = 0; i < nodes.Count; i++)
            {
                yield return this[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
