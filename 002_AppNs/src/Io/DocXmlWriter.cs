using System;
using System.Collections;
using System.Globalization;
using System.Text;
using System.Xml;

using Northwoods.Go.Xml;

using AppNs.Model;


namespace AppNs.Io
{
    /// <summary>
    /// Counterpart of DocXmlReader: writes a document as the root element with "version" and
    /// "timestamp" attributes and the sections "items", "ulinks" and "links", in that order.
    /// </summary>
    public class DocXmlWriter : GoXmlWriter
    {
        readonly int _xmlDocVersion;
        readonly DateTime? _timestamp;

        DocXmlWriter(int xmlDocVersion, DateTime? timestamp)
        {
            _xmlDocVersion = xmlDocVersion;
            _timestamp = timestamp;
            RootElementName = "gscheme";
        }

        #region static methods for writing model document

        public static string ToXmlString(Doc doc, int xmlDocVersion, DateTime timestamp)
        {
            var sb = new StringBuilder();
            // No declaration: it would name UTF-16, the encoding of the string builder, which no
            // longer holds once the text is stored elsewhere.
            var settings = new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true };
            using (XmlWriter w = XmlWriter.Create(sb, settings))
            {
                new DocXmlWriter(xmlDocVersion, timestamp).Generate(w, doc);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes the document with its own version and timestamp, as they were loaded or last
        /// saved.
        /// </summary>
        public static void WriteFile(Doc doc, string filePath)
        {
            var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
            using (XmlWriter w = XmlWriter.Create(filePath, settings))
            {
                new DocXmlWriter(doc.XmlDocVersion, doc.XmlDocTimestamp).Generate(w, doc);
            }
        }

        #endregion

        // The same element names as DocXmlReader.RegisterTransformers
        public override void RegisterTransformers()
        {
            AddTransformer(new SourceNodeTransformer("sou"));
            AddTransformer(new PointNodeTransformer("n"));
            AddTransformer(new PinNodeTransformer("pin"));
            AddTransformer(new UnitNodeTransformer("unit"));
            AddTransformer(new LinkTransformer("l"));
            AddTransformer(new UnitedLinkTransformer("ul"));
        }

        protected override void GenerateRootAttributes(object obj)
        {
            this.XmlWriter.WriteAttributeString("version", _xmlDocVersion.ToString(CultureInfo.InvariantCulture));
            // A document never saved has no timestamp, and the attribute is left out.
            if (_timestamp.HasValue)
            {
                this.XmlWriter.WriteAttributeString("timestamp", _timestamp.Value.ToString("o", CultureInfo.InvariantCulture));
            }
        }

        protected override void GenerateRootBody(object obj)
        {
            var doc = (Doc)obj;
            // Nodes issue the shared ids of their ports and united links are read into the
            // collection before any link, so a link written last finds both when read back.
            GenerateSection("items", doc.DefaultLayer);
            // A united link made since the last save has no id yet. The links below would issue
            // it, after the "ul" element was written with 0, and could not find it on reading.
            foreach (UnitedLink unitedLink in doc.UnitedLinkCollection)
            {
                unitedLink.EnsureGlobalId();
            }
            GenerateSection("ulinks", doc.UnitedLinkCollection);
            GenerateSection("links", doc.LinksLayer);
        }

        void GenerateSection(string elementName, IEnumerable objects)
        {
            XmlWriter w = this.XmlWriter;
            w.WriteStartElement(elementName);
            foreach (object obj in objects)
            {
                GenerateObject(obj);
            }
            w.WriteEndElement();
        }
    }
}
