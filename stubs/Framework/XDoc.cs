// Stand-in for the web-service framework that the services were written for: its XML document.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using FenviVex.Web;

namespace FenviVex.Xml {
    public class XDoc : IEnumerable<XDoc> {

        //--- Class Methods ---
        internal static XDoc FromBytes(byte[] bytes) {
            var doc = new XmlDocument();
            try {
                doc.Load(new MemoryStream(bytes));
            } catch(XmlException) {
                return new XDoc(doc, new List<XmlNode>());
            }
            return new XDoc(doc, new List<XmlNode> { doc.DocumentElement });
        }

        private static string Format(object value) {
            switch(value) {
            case null:
                return string.Empty;
            case bool b:
                return b ? "true" : "false";
            case DateTime d:
                return d.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
            case IFormattable f:
                return f.ToString(null, CultureInfo.InvariantCulture);
            default:
                return value.ToString();
            }
        }

        //--- Fields ---
        private readonly XmlDocument _doc;
        private readonly List<XmlNode> _nodes;
        private readonly Stack<XmlNode> _cursor = new Stack<XmlNode>();

        //--- Constructors ---
        public XDoc(string name) {
            _doc = new XmlDocument();
            _doc.AppendChild(_doc.CreateElement(name));
            _nodes = new List<XmlNode> { _doc.DocumentElement };
        }

        private XDoc(XmlDocument doc, List<XmlNode> nodes) {
            _doc = doc;
            _nodes = nodes;
        }

        //--- Properties ---
        public XDoc this[string xpath] {
            get {
                var nodes = IsEmpty ? new List<XmlNode>() : _nodes[0].SelectNodes(xpath).Cast<XmlNode>().ToList();
                return new XDoc(_doc, nodes);
            }
        }
        public bool IsEmpty { get { return _nodes.Count == 0; } }
        public string Name { get { return IsEmpty ? null : _nodes[0].LocalName; } }
        public string AsText { get { return IsEmpty ? null : (_nodes[0] is XmlAttribute ? _nodes[0].Value : _nodes[0].InnerText); } }
        public string Contents { get { return AsText; } }
        public int? AsInt { get { return int.TryParse(AsText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null; } }
        public uint? AsUInt { get { return uint.TryParse(AsText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null; } }
        public bool? AsBool { get { return bool.TryParse(AsText, out var v) ? v : null; } }
        public XUri AsUri { get { return XUri.TryParse(AsText); } }
        public DateTime? AsDate {
            get {
                return DateTime.TryParse(AsText, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var v) ? v : null;
            }
        }
        public XDoc Elements { get { return this["*"]; } }
        public XDoc Parent {
            get {
                if(IsEmpty) {
                    return this;
                }
                var node = _nodes[0] is XmlAttribute attr ? attr.OwnerElement : _nodes[0].ParentNode as XmlElement;
                return new XDoc(_doc, node == null ? new List<XmlNode>() : new List<XmlNode> { node });
            }
        }
        private XmlNode Current { get { return _cursor.Count > 0 ? _cursor.Peek() : _nodes[0]; } }

        //--- Methods ---
        public bool HasName(string name) {
            return Name == name;
        }

        public XDoc Start(string name) {
            _cursor.Push(Current.AppendChild(_doc.CreateElement(name)));
            return this;
        }

        public XDoc End() {
            _cursor.Pop();
            return this;
        }

        public XDoc Attr(string name, object value) {
            ((XmlElement)Current).SetAttribute(name, Format(value));
            return this;
        }

        public XDoc Elem(string name, object value) {
            return Start(name).Value(value).End();
        }

        public XDoc Value(object value) {
            Current.AppendChild(_doc.CreateTextNode(Format(value)));
            return this;
        }

        public XDoc Add(XDoc doc) {
            if(!doc.IsEmpty) {
                Current.AppendChild(_doc.ImportNode(doc._nodes[0], true));
            }
            return this;
        }

        public XDoc AddAll(IEnumerable<XDoc> docs) {
            foreach(var doc in docs) {
                Add(doc);
            }
            return this;
        }

        public XDoc RemoveAttr(string name) {
            ((XmlElement)Current).RemoveAttribute(name);
            return this;
        }

        public XDoc Rename(string name) {
            var old = _nodes[0];
            var renamed = _doc.CreateElement(name);
            foreach(XmlAttribute attr in old.Attributes) {
                renamed.SetAttributeNode((XmlAttribute)attr.CloneNode(true));
            }
            while(old.FirstChild != null) {
                renamed.AppendChild(old.FirstChild);
            }
            old.ParentNode.ReplaceChild(renamed, old);
            _nodes[0] = renamed;
            return this;
        }

        public XDoc Clone() {
            var doc = new XmlDocument();
            doc.AppendChild(doc.ImportNode(_nodes[0], true));
            return new XDoc(doc, new List<XmlNode> { doc.DocumentElement });
        }

        public XDoc Remove() {
            foreach(var node in _nodes) {
                if(node is XmlAttribute attr) {
                    attr.OwnerElement?.RemoveAttributeNode(attr);
                } else {
                    node.ParentNode?.RemoveChild(node);
                }
            }
            return this;
        }

        public XDoc ReplaceValue(object value) {
            if(!IsEmpty) {
                if(_nodes[0] is XmlAttribute) {
                    _nodes[0].Value = Format(value);
                } else {
                    _nodes[0].InnerText = Format(value);
                }
            }
            return this;
        }

        public IEnumerator<XDoc> GetEnumerator() {
            return _nodes.Select(node => new XDoc(_doc, new List<XmlNode> { node })).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }

        public override string ToString() {
            return IsEmpty ? string.Empty : _nodes[0].OuterXml;
        }
    }
}
