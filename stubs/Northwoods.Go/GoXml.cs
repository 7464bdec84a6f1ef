// Stand-in for GoDiagram's Northwoods.Go.Xml (GoXmlReader, GoXmlWriter, GoXmlTransformer): objects
// read from and written to XML elements through per-type transformers. Attribute values are written
// in invariant text ("x y" for points and sizes, "x y w h" for rectangles, "x y x y ..." for point
// arrays, round-trip float text), so each value written reads back equal.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;

namespace Northwoods.Go.Xml
{
    public abstract class GoXmlReader
    {
        readonly Dictionary<string, GoXmlTransformer> _transformers = new Dictionary<string, GoXmlTransformer>();
        readonly Dictionary<string, object> _shared = new Dictionary<string, object>();

        public XmlReader XmlReader { get; private set; }
        protected object RootObject { get; set; }

        /// <summary>Whether to load the input into a DOM first; the input is read as a stream either
        /// way, with the same result.</summary>
        protected bool UseDOM { get; set; }

        public virtual void RegisterTransformers()
        {
        }

        protected void AddTransformer(GoXmlTransformer t)
        {
            t.Reader = this;
            _transformers[t.ElementName] = t;
        }

        /// <summary>Reads the root element and its body; returns the root object.</summary>
        protected object Consume(XmlReader reader)
        {
            XmlReader = reader;
            RegisterTransformers();
            reader.MoveToContent();
            object root = ConsumeRootElement();
            if (RootObject == null)
                RootObject = root;
            RootObject = ConsumeRootAttributes(RootObject);
            ConsumeRootBody(RootObject);
            return RootObject;
        }

        protected virtual object ConsumeRootElement()
        {
            return RootObject;
        }

        protected virtual object ConsumeRootAttributes(object obj)
        {
            return obj;
        }

        /// <summary>Reads the root element's children, ending on its end tag.</summary>
        protected abstract void ConsumeRootBody(object obj);

        protected string ReadAttrVal(string name)
        {
            return XmlReader.GetAttribute(name);
        }

        /// <summary>Reads the current element through the transformer registered for its name; an
        /// unknown element is skipped and gives null. Ends on the element's end tag.</summary>
        protected object ConsumeObject()
        {
            GoXmlTransformer t;
            if (!_transformers.TryGetValue(XmlReader.LocalName, out t))
            {
                SkipToEnd(XmlReader);
                return null;
            }
            object obj = t.Allocate();
            t.ConsumeAttributes(obj);
            t.ConsumeBody(obj);
            t.ConsumeObjectFinish(obj);
            return obj;
        }

        internal static void SkipToEnd(XmlReader r)
        {
            if (r.IsEmptyElement)
                return;
            int depth = r.Depth;
            while (r.Read() && !(r.NodeType == XmlNodeType.EndElement && r.Depth == depth))
            {
            }
        }

        public void MakeShared(string id, object obj)
        {
            _shared[id] = obj;
        }

        public object FindShared(string id)
        {
            object obj;
            return id != null && _shared.TryGetValue(id, out obj) ? obj : null;
        }
    }

    public abstract class GoXmlWriter
    {
        readonly Dictionary<Type, GoXmlTransformer> _transformers = new Dictionary<Type, GoXmlTransformer>();
        readonly Dictionary<object, string> _shared = new Dictionary<object, string>(new IdentityComparer());

        public XmlWriter XmlWriter { get; private set; }
        protected string RootElementName { get; set; } = "go";

        public virtual void RegisterTransformers()
        {
        }

        protected void AddTransformer(GoXmlTransformer t)
        {
            t.Writer = this;
            _transformers[t.TransformerType] = t;
        }

        /// <summary>Writes root as the root element: its start tag, attributes, body and end tag.</summary>
        protected void Generate(XmlWriter writer, object root)
        {
            XmlWriter = writer;
            RegisterTransformers();
            writer.WriteStartElement(RootElementName);
            GenerateRootAttributes(root);
            GenerateRootBody(root);
            writer.WriteEndElement();
            writer.Flush();
        }

        protected virtual void GenerateRootAttributes(object root)
        {
        }

        /// <summary>Writes the root element's children.</summary>
        protected abstract void GenerateRootBody(object root);

        /// <summary>Writes obj through the transformer of its type; objects without one are left out.</summary>
        public void GenerateObject(object obj)
        {
            GoXmlTransformer t;
            if (!_transformers.TryGetValue(obj.GetType(), out t) || !t.GenerateElement(obj))
                return;
            t.GenerateAttributes(obj);
            t.GenerateBody(obj);
            t.GenerateElementFinish(obj);
            XmlWriter.WriteEndElement();
        }

        /// <summary>The id issued for obj, issuing a new one the first time.</summary>
        public string MakeShared(object obj)
        {
            string id;
            if (!_shared.TryGetValue(obj, out id))
            {
                id = (_shared.Count + 1).ToString(CultureInfo.InvariantCulture);
                _shared[obj] = id;
            }
            return id;
        }

        public string FindShared(object obj)
        {
            string id;
            return obj != null && _shared.TryGetValue(obj, out id) ? id : null;
        }

        class IdentityComparer : IEqualityComparer<object>
        {
            bool IEqualityComparer<object>.Equals(object x, object y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(object obj)
            {
                return RuntimeHelpers.GetHashCode(obj);
            }
        }
    }

    public class GoXmlTransformer
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public GoXmlReader Reader { get; internal set; }
        public GoXmlWriter Writer { get; internal set; }
        protected XmlReader XmlReader => Reader?.XmlReader;
        protected XmlWriter XmlWriter => Writer?.XmlWriter;
        protected internal string ElementName { get; set; }
        protected internal Type TransformerType { get; protected set; }

        public virtual object Allocate()
        {
            return Activator.CreateInstance(TransformerType);
        }

        public virtual void ConsumeAttributes(object obj)
        {
        }

        /// <summary>Skips the element's children, ending on its end tag.</summary>
        public virtual void ConsumeBody(object obj)
        {
            GoXmlReader.SkipToEnd(XmlReader);
        }

        public virtual void ConsumeObjectFinish(object obj)
        {
        }

        /// <summary>Sets property prop of obj to the referred object.</summary>
        public virtual void UpdateReference(object obj, string prop, object referred)
        {
            obj.GetType().GetProperty(prop)?.SetValue(obj, referred);
        }

        public virtual bool GenerateElement(object obj)
        {
            WriteStartElement(ElementName);
            return true;
        }

        public virtual void GenerateAttributes(object obj)
        {
        }

        public virtual void GenerateBody(object obj)
        {
        }

        public virtual void GenerateElementFinish(object obj)
        {
        }

        protected void WriteStartElement(string name)
        {
            XmlWriter.WriteStartElement(name);
        }

        protected void WriteEndElement()
        {
            XmlWriter.WriteEndElement();
        }

        protected void WriteAttrVal(string name, string value)
        {
            if (value != null)
                XmlWriter.WriteAttributeString(name, value);
        }

        protected void WriteAttrVal(string name, int value)
        {
            WriteAttrVal(name, value.ToString(Inv));
        }

        protected void WriteAttrVal(string name, float value)
        {
            WriteAttrVal(name, F(value));
        }

        protected void WriteAttrVal(string name, bool value)
        {
            WriteAttrVal(name, value ? "true" : "false");
        }

        protected void WriteAttrVal(string name, PointF value)
        {
            WriteAttrVal(name, F(value.X) + " " + F(value.Y));
        }

        protected void WriteAttrVal(string name, SizeF value)
        {
            WriteAttrVal(name, F(value.Width) + " " + F(value.Height));
        }

        protected void WriteAttrVal(string name, RectangleF value)
        {
            WriteAttrVal(name, F(value.X) + " " + F(value.Y) + " " + F(value.Width) + " " + F(value.Height));
        }

        protected void WriteAttrVal(string name, PointF[] value)
        {
            if (value != null)
                WriteAttrVal(name, string.Join(" ", value.Select(p => F(p.X) + " " + F(p.Y))));
        }

        static string F(float v)
        {
            return v.ToString("R", Inv);
        }

        protected bool IsAttrPresent(string name)
        {
            return XmlReader.GetAttribute(name) != null;
        }

        protected string StringAttr(string name, string defaultValue)
        {
            return XmlReader.GetAttribute(name) ?? defaultValue;
        }

        protected int Int32Attr(string name, int defaultValue)
        {
            int v;
            return int.TryParse(XmlReader.GetAttribute(name), NumberStyles.Integer, Inv, out v) ? v : defaultValue;
        }

        protected float SingleAttr(string name, float defaultValue)
        {
            float[] v = Floats(name, 1);
            return v != null ? v[0] : defaultValue;
        }

        protected bool BooleanAttr(string name, bool defaultValue)
        {
            bool v;
            return bool.TryParse(XmlReader.GetAttribute(name), out v) ? v : defaultValue;
        }

        protected PointF PointFAttr(string name, PointF defaultValue)
        {
            float[] v = Floats(name, 2);
            return v != null ? new PointF(v[0], v[1]) : defaultValue;
        }

        protected SizeF SizeFAttr(string name, SizeF defaultValue)
        {
            float[] v = Floats(name, 2);
            return v != null ? new SizeF(v[0], v[1]) : defaultValue;
        }

        protected RectangleF RectangleFAttr(string name, RectangleF defaultValue)
        {
            float[] v = Floats(name, 4);
            return v != null ? new RectangleF(v[0], v[1], v[2], v[3]) : defaultValue;
        }

        protected PointF[] PointFArrayAttr(string name, PointF[] defaultValue)
        {
            float[] v = Floats(name, -1);
            if (v == null || v.Length % 2 != 0)
                return defaultValue;
            PointF[] pts = new PointF[v.Length / 2];
            for (int i = 0; i < pts.Length; i++)
                pts[i] = new PointF(v[2 * i], v[2 * i + 1]);
            return pts;
        }

        /// <summary>The attribute's space-separated numbers, or null when absent, malformed or not
        /// count numbers (count -1: any number).</summary>
        float[] Floats(string name, int count)
        {
            string s = XmlReader.GetAttribute(name);
            if (s == null)
                return null;
            string[] parts = s.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (count >= 0 && parts.Length != count)
                return null;
            float[] v = new float[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!float.TryParse(parts[i], NumberStyles.Float, Inv, out v[i]))
                    return null;
            }
            return v;
        }
    }
}
