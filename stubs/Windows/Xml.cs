// Stand-in for the Windows Runtime's Windows.Data.Xml.Dom (host stand-in, not the real API), over System.Xml:
// only the members the project calls (SnbEngine reads a chapter's <text>, BookShelfService fills a toast template).
using System;
using Sx = System.Xml;

namespace Windows.Data.Xml.Dom
{
    /// <summary>A node of an XmlDocument.</summary>
    public interface IXmlNode
    {
        /// <summary>The text of the node and all its descendants.</summary>
        string InnerText { get; }

        /// <summary>Adds the node as the last child; returns it.</summary>
        IXmlNode AppendChild(IXmlNode newChild);
    }

    public sealed class XmlDocument
    {
        internal Sx.XmlDocument Inner { get; private set; } = new Sx.XmlDocument();

        public void LoadXml(string xml)
        {
            Inner.LoadXml(xml);
        }

        /// <summary>The first node the XPath selects, or null.</summary>
        public IXmlNode SelectSingleNode(string xpath)
        {
            return XmlNode.Wrap(Inner.SelectSingleNode(xpath));
        }

        public XmlNodeList GetElementsByTagName(string tagName)
        {
            return new XmlNodeList(Inner.GetElementsByTagName(tagName));
        }

        public IXmlNode CreateTextNode(string data)
        {
            return XmlNode.Wrap(Inner.CreateTextNode(data));
        }
    }

    public sealed class XmlNodeList
    {
        private readonly Sx.XmlNodeList _nodes;

        internal XmlNodeList(Sx.XmlNodeList nodes)
        {
            _nodes = nodes;
        }

        /// <summary>The node at index, or null past the end.</summary>
        public IXmlNode Item(uint index)
        {
            return XmlNode.Wrap(_nodes.Item((int)index));
        }
    }

    internal sealed class XmlNode : IXmlNode
    {
        private readonly Sx.XmlNode _node;

        private XmlNode(Sx.XmlNode node)
        {
            _node = node;
        }

        internal static IXmlNode Wrap(Sx.XmlNode node)
        {
            return node == null ? null : new XmlNode(node);
        }

        public string InnerText
        {
            get { return _node.InnerText; }
        }

        public IXmlNode AppendChild(IXmlNode newChild)
        {
            _node.AppendChild(((XmlNode)newChild)._node);
            return newChild;
        }
    }
}
