/*
 * Builds a Doc model from XML by extending the GoDiagram GoXmlReader. ReadFile drives Consume,
 * which creates the Doc at the root element, reads its version and timestamp attributes, and then
 * walks the root body. In that body, "items" children go to the default layer, "links" children to
 * the links layer, and "ulinks" children to the Doc's united link collection, each built by a
 * transformer registered under its element name. RegisterGlobalId keeps the largest id passed to
 * it, and that value is handed to the Doc once the body has been read.
 */
using System;
using System.Xml;

using Northwoods.Go;
using Northwoods.Go.Xml;

using Belbeno.Oik.Utils;

using AppNs.Model;


namespace AppNs.Io
{
    public class DocXmlReader : GoXmlReader
    {
        public DocXmlReader()
        {
            // With UseDOM off, the body methods below read this.XmlReader element by element.
            UseDOM = false;
        }

        #region static methods for reading model document

        /// <summary>
        /// Returns the Doc created in ConsumeRootElement, which stays flagged as initializing and
        /// with updates suspended for the whole load.
        /// </summary>
        public static Doc ReadFile(XmlReader xmlReader)
        {
            // Create an instance of this reader
            DocXmlReader reader = new DocXmlReader();

            // Consume the xml reader input and cast the result object to Doc instance
            Doc doc = reader.Consume(xmlReader) as Doc;

            // The result of Consume is cast with "as", so input whose root is not a Doc leaves doc
            // null here.
            doc.Complete();

            // These flags are cleared only after Complete, so completion still runs while the Doc
            // counts as initializing.
            doc.Initializing = false;
            doc.SuspendsUpdates = false;

            return (doc);
 
        }

        #endregion

        /// <summary>
        /// This field is assigned only in ConsumeRootElement, and the attribute and body methods
        /// assume it is already set.
        /// </summary>
        Doc _doc;

        public Doc Document
        {
            get
            {
                return (_doc);
            }
        }

        // Call this method to add new transformers used when the input contains other element types
        public override void RegisterTransformers()
        {
            // Each transformer is keyed by an element name; for example, a "pin" element inside
            // "items" is built by PinNodeTransformer.
            AddTransformer(new SourceNodeTransformer("sou"));
            AddTransformer(new PointNodeTransformer("n"));
            AddTransformer(new PinNodeTransformer("pin"));
            AddTransformer(new UnitNodeTransformer("unit"));
            AddTransformer(new LinkTransformer("l"));
            AddTransformer(new UnitedLinkTransformer("ul"));
        }

        /// <summary>
        /// This starts at zero, so if no larger id is registered, the Doc receives zero.
        /// </summary>
        int _maxGlobalId;

        internal void RegisterGlobalId(int id)
        {
            if (id > _maxGlobalId)
            {
                _maxGlobalId = id;
            }

        }

        protected override object ConsumeRootElement()
        {
            // A new Doc is made only when no root object is set yet, and the same instance is kept
            // in _doc for the later methods.
            if (this.RootObject == null)
            {
                _doc = new Doc() { Initializing = true, SuspendsUpdates = true };
                this.RootObject = _doc;
            }
            return this.RootObject;
        }

        public int XmlDocVersion { get; private set; }

        protected override object ConsumeRootAttributes(object obj)
        {
            // A missing or unparsable version attribute gives -1.
            this.XmlDocVersion = ConvertUtils.ParseInt(this.ReadAttrVal("version"), -1);
            _doc.XmlDocVersion = this.XmlDocVersion;
            _doc.XmlDocTimestamp = ConvertUtils.ParseDateTime(this.ReadAttrVal("timestamp"));
            return obj;
        }

        protected override void ConsumeRootBody(object obj)
        {
            XmlReader r = this.XmlReader;
            if (r.IsEmptyElement) return;

            // Reading stops at the end tag at this same depth, so end tags of nested elements do
            // not end the loop. Elements with other names are not consumed, and the loop reads on
            // into their children.
            int depth = r.Depth;
            while (r.Read())
            {
                if (r.NodeType == XmlNodeType.Element)
                {
                    if (r.LocalName.Equals("items") == true)
                    {
                        ConsumeItemsElement();
                        Utils.ConsoleWriteLine("ConsumeItemsElement END");
                    }

                    else if (r.LocalName.Equals("links") == true)
                    {
                        ConsumeLinksElement();
                        Utils.ConsoleWriteLine("ConsumeLinksElement END");
                    }
                    else if (r.LocalName.Equals("ulinks") == true)
                    {
                        ConsumeUnitedLinksElement();
                        Utils.ConsoleWriteLine("ConsumeUnitedLinksElement END");
                    }
                }
                else if (r.NodeType == XmlNodeType.EndElement && r.Depth == depth)
                {
                    break;
                }
            }

            // This runs after every section is read, so the Doc gets the largest id seen across
            // items, links and united links.
            _doc.RegisterGlobalId(_maxGlobalId);

            // Bounds are computed only once all objects have been added, and before
            // CompleteAfterLoad runs.
            _doc.Bounds = _doc.ComputeBounds();

            _doc.CompleteAfterLoad();
            Utils.ConsoleWriteLine("_doc.CompleteAfterLoad() END");


        }

        void ConsumeItemsElement()
        {
            ConsumeDocumentItems(_doc.DefaultLayer);
        }

        void ConsumeLinksElement()
        {
            ConsumeDocumentItems(_doc.LinksLayer);
        }

        void ConsumeDocumentItems(IGoCollection goCollection)
        {
            XmlReader r = this.XmlReader;
            // An empty element such as <items/> has no end tag, so reading on would consume its
            // siblings.
            if (r.IsEmptyElement) return;

            int depth = r.Depth;
            while (r.Read())
            {
                if (r.NodeType == XmlNodeType.Element)
                {
                    object obj = this.ConsumeObject();
                    if (obj != null)
                    {
                        GoObject goObject = obj as GoObject;
                        // Consumed objects that are not GoObject instances are dropped.
                        if (goObject != null)
                        {
                            goCollection.Add(goObject);
                        }
                    }
                }
                else if (r.NodeType == XmlNodeType.EndElement && r.Depth == depth)
                {
                    break;
                }
            }
        }

        void ConsumeUnitedLinksElement()
        {
            XmlReader r = this.XmlReader;
            if (r.IsEmptyElement) return;

            int depth = r.Depth;
            while (r.Read())
            {
                if (r.NodeType == System.Xml.XmlNodeType.Element)
                {
                    object obj = this.ConsumeObject();
                    if (obj != null)
                    {
                        UnitedLink ul = obj as UnitedLink;
                        if (ul != null)
                        {
                            // The owning Doc is set on each united link before it is added to the
                            // collection.
                            ul.Doc = _doc;
                            _doc.UnitedLinkCollection.AddUnitedLink(ul);
                        }
                    }
                }
                else if (r.NodeType == XmlNodeType.EndElement && r.Depth == depth)
                {
                    break;
                }
            }
        }

    }
}
