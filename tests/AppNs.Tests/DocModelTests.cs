/*
 * Checks the scheme document model without a database. A stored XML block is read into a Doc,
 * extended with pin, point and source nodes and links, written back, and read again. The two
 * documents are then compared through Snapshot, a sorted list of text lines, one per object and
 * one per link. TwoPoints builds a two-node document with one routed link, which the split and
 * undo tests edit. Snapshot is also used by UiTests to compare documents opened from files.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml;
using AppNs.Io;
using AppNs.Model;
using AppNs.Model.DocObjects;
using Northwoods.Go;
using Xunit;

namespace AppNs.Tests
{
    /// <summary>
    /// The general scheme document: saving and loading it, splitting a link at a node, undo.
    /// </summary>
    public class DocModelTests
    {
        // One substation block with two bays on its top side, as stored in the database.
        const string UnitXml = @"<gscheme version=""20"" timestamp=""2024-05-01T10:00:00"">
  <items>
    <unit pos=""96 200"" size=""198 92"" scheme_id=""101"" name=""ПС Северная"" middleZone=""0 24 170 40"">
      <z side=""0"" bounds=""0 0 170 24""><ps>
        <p gid=""13"" bay=""Л-1"" name=""ВЛ Л-1"" volt=""110000"" size=""85 24"" pp=""56 0"" port=""u13""/>
        <p gid=""23"" bay=""Л-2"" name=""ВЛ Л-2"" volt=""110000"" size=""85 24"" pp=""144 0"" port=""u23""/>
      </ps></z>
    </unit>
  </items>
  <ulinks/>
  <links/>
</gscheme>";

        public DocModelTests()
        {
            // The new instance is not stored: it is built with DpiX set to 96, and user mode is
            // switched off. xUnit makes a new class instance per test, so this runs before every
            // test.
            new AppInfrastructure { DpiX = 96 };
            AppInfrastructure.InUserMode = false;
        }

        /// <summary>
        /// Parses an XML string into a Doc through DocXmlReader, the same entry the file test uses
        /// with a reader over a file.
        /// </summary>
        static Doc Read(string xml)
        {
            using (var r = XmlReader.Create(new StringReader(xml)))
                return DocXmlReader.ReadFile(r);
        }

        /// <summary>
        /// Both ports are set on the link before it is added to doc, and the link is returned so
        /// tests can check or split it.
        /// </summary>
        static LinkBase Link(Doc doc, IGoPort from, IGoPort to)
        {
            var link = new LinkBase { FromPort = from, ToPort = to };
            doc.Add(link);
            return link;
        }

        /// <summary>
        /// Turns a port into a text key for Snapshot. Unit ports use their bay id, pin ports the
        /// pin id plus /1 or /2, point ports the id plus an index 0 to 3 in top, right, bottom,
        /// left order, and source ports the id. Example: point 7's bottom port gives n7/2. Any
        /// other port gives null, which shows as an empty part of the link line.
        /// </summary>
        static string Key(IGoPort port)
        {
            switch (port)
            {
                case UnitNode.Port p:
                    return "unit/" + p.ZonePoint.SchemeItemId;
                case PinNode.Port p:
                    return "pin" + p.Node.SchemeItemId + (p == p.Node.Port1 ? "/1" : "/2");
                case PointNode.Port p:
                    var n = p.Node;
                    return "n" + n.SchemeItemId + "/" + Array.IndexOf(new GoPort[] { n.TopPort, n.RightPort, n.BottomPort, n.LeftPort }, p);
                case SourceNode.NodePort p:
                    return "sou" + p.Node.SchemeItemId;
            }
            return null;
        }

        // Each object with its id and place; each link with the ports it joins and its united line.
        internal static List<string> Snapshot(Doc doc)
        {
            // Objects are listed by kind with id, name and place, so ids given at write time and
            // positions must match after reading; other objects fall back to their type name.
            var items = doc.DefaultLayer.Select(o =>
            {
                switch (o)
                {
                    case UnitNode u: return $"unit {u.SchemeId} {u.Name} {u.Position} {u.Ports.Count}";
                    case PinNode p: return $"pin {p.SchemeItemId} {p.Name} {p.Location}";
                    case PointNode p: return $"n {p.SchemeItemId} {p.Name} {p.Location}";
                    case SourceNode s: return $"sou {s.SchemeItemId} {s.Name} {s.Location}";
                }
                return o.GetType().Name;
            });
            // A link line holds its id, both port keys, the united line's id (empty when none) and
            // its route points joined by semicolons.
            var links = doc.LinksLayer.Cast<LinkBase>().Select(l =>
                $"l {l.SchemeItemId} {Key(l.FromPort)} {Key(l.ToPort)} {l.UnitedLink?.SchemeItemId} {string.Join(";", l.RealLink.CopyPointsArray())}");
            // Sorting makes two snapshots equal whatever order the objects sit in within the
            // layers.
            return items.Concat(links).OrderBy(s => s).ToList();
        }

        [Fact]
        public void SchemeWrittenAndReadBackKeepsObjectsIdsAndLinkPorts()
        {
            var doc = Read(UnitXml);
            var unit = doc.FindObjects<UnitNode>().Single();
            var pin = new PinNode { Name = "Опора", Location = new PointF(150, 100) };
            var point = new PointNode { Name = "Т1", Location = new PointF(150, 20) };
            var source = new SourceNode { Name = "Г1", Location = new PointF(300, 20) };
            doc.Add(pin);
            doc.Add(point);
            doc.Add(source);
            // The chain runs unit to pin to point's bottom, and a source feeds the point's right
            // port.
            var toPin = Link(doc, unit.Ports.First(), pin.Port1);
            Link(doc, pin.Port2, point.BottomPort);
            Link(doc, source.Port, point.RightPort);
            // The two links through the pin make one united line.
            doc.UpdateUnitedLink(toPin);
            Assert.Single(doc.UnitedLinkCollection);

            // Writing gives the new objects their ids.
            var xml = DocXmlWriter.ToXmlString(doc, 20, new DateTime(2025, 3, 1, 12, 0, 0));
            var back = Read(xml);

            // Equal snapshots mean every object, id, place, port key and route point survived the
            // round trip, including the ids the three new nodes got when written.
            Assert.Equal(Snapshot(doc), Snapshot(back));
            Assert.Equal(20, back.XmlDocVersion);
            Assert.Equal(new DateTime(2025, 3, 1, 12, 0, 0), back.XmlDocTimestamp);
            var united = back.UnitedLinkCollection.Single();
            // The united line keeps its id and still groups exactly the two links that meet at the
            // pin.
            Assert.Equal(doc.UnitedLinkCollection[0].SchemeItemId, united.SchemeItemId);
            Assert.Equal(2, back.LinksLayer.Cast<LinkBase>().Count(l => l.UnitedLink == united));
            // The written sections come in the order items, ulinks, links.
            Assert.True(xml.IndexOf("<items") < xml.IndexOf("<ulinks") && xml.IndexOf("<ulinks") < xml.IndexOf("<links"));
        }

        [Fact]
        public void WriteFileKeepsTheDocumentVersionAndTimestamp()
        {
            var doc = Read(UnitXml);
            var path = Path.GetTempFileName();
            try
            {
                // WriteFile is given no version or timestamp, so the timestamp check below shows
                // it reuses the one read from UnitXml.
                DocXmlWriter.WriteFile(doc, path);
                using (var r = XmlReader.Create(path))
                {
                    var back = DocXmlReader.ReadFile(r);
                    Assert.Equal(Snapshot(doc), Snapshot(back));
                    Assert.Equal(new DateTime(2024, 5, 1, 10, 0, 0), back.XmlDocTimestamp);
                }
            }
            finally
            {
                // The temp file is removed even when an assertion fails.
                File.Delete(path);
            }
        }

        // Two point nodes joined by a horizontal link from A's right port to B's left port.
        static Doc TwoPoints(out PointNode a, out PointNode b, out LinkBase link)
        {
            var doc = new Doc();
            a = new PointNode { Location = new PointF(0, 0) };
            b = new PointNode { Location = new PointF(200, 0) };
            doc.Add(a);
            doc.Add(b);
            link = Link(doc, a.RightPort, b.LeftPort);
            // The route is computed here so the link has points before a test splits it or copies
            // them.
            link.CalculateRoute();
            return doc;
        }

        [Fact]
        public void InsertNodeOnLinkSplitsTheLinkAtTheNode()
        {
            var doc = TwoPoints(out var a, out var b, out var link);
            var c = new PointNode();
            doc.Add(c);

            // The given point (100, 3) lies 3 units off the horizontal link at y 0; the node ends
            // up centred at (100, 0), on the link.
            doc.InsertNodeOnLink(link, new PointF(100, 3), c);

            Assert.Equal(new PointF(100, 0), c.Center);
            // The original link object stays as the first half, from A to C's left port, and a new
            // link carries the second half from C's right port to B.
            Assert.Same(a.RightPort, link.FromPort);
            Assert.Same(c.LeftPort, link.ToPort);
            var other = doc.LinksLayer.Cast<LinkBase>().Single(l => l != link);
            Assert.Same(c.RightPort, other.FromPort);
            Assert.Same(b.LeftPort, other.ToPort);
            // B's left port holds only the new link, so the old one was moved off it rather than
            // left beside it.
            Assert.Equal(1, b.LeftPort.LinksCount);
            // The new half starts at C's right edge, at the height of C's centre.
            Assert.Equal(new PointF(c.Right, c.Center.Y), other.RealLink.GetPoint(0));
        }

        [Fact]
        public void UndoRestoresAnEditMadeInATransactionAndRedoRepeatsIt()
        {
            var doc = TwoPoints(out var a, out var b, out var link);
            doc.Complete();
            // The route points are copied before the edit so the undo check can compare against
            // them.
            var points = link.RealLink.CopyPointsArray();

            // Adding C, splitting the link, moving B and changing TestString all fall between
            // StartTransaction and FinishTransaction, so they form one undo step.
            doc.StartTransaction();
            var c = new PointNode();
            doc.Add(c);
            doc.InsertNodeOnLink(link, new PointF(100, 0), c);
            b.Location = new PointF(200, 80);
            doc.TestString = "правка";
            doc.FinishTransaction("insert");
            Assert.True(doc.IsModified);

            // One Undo reverts all four edits: C leaves the document, the link is whole again, B
            // is back at (200, 0) and TestString is empty.
            doc.UndoManager.Undo();

            Assert.Null(c.Document);
            Assert.Same(link, doc.LinksLayer.Single());
            Assert.Same(b.LeftPort, link.ToPort);
            Assert.Equal(0, c.LeftPort.LinksCount);
            Assert.Equal(new PointF(200, 0), b.Location);
            // Equal route points show undo restores the route, not only the ports.
            Assert.Equal(points, link.RealLink.CopyPointsArray());
            Assert.Equal("", doc.TestString);

            // Redo reapplies the whole step, putting C back and leaving two links.
            doc.UndoManager.Redo();

            Assert.Same(doc, c.Document);
            Assert.Equal(2, doc.LinksLayer.Count());
            Assert.Same(c.LeftPort, link.ToPort);
            Assert.Equal(new PointF(200, 80), b.Location);
            Assert.Equal("правка", doc.TestString);
        }
    }
}
