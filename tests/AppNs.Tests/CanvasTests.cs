/*
 * Each test opens the main window on the sample database through TestApp.WithMainForm and drives
 * its DocView. The helpers fill the view's single LastInput object with a document point, the
 * matching view point and the buttons or key, then call the view's Do… method as a real event
 * would. Nodes are added straight to view.Doc, but links are made by dragging from port centre to
 * port centre, so they go through the view's tools. The tests then check the document's nodes,
 * links, selection, undo history, dialogs and context menu commands, which are found by their
 * captions.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AppNs.Forms;
using AppNs.Model.DocObjects;
using AppNs.Ui.Canvas;
using Northwoods.Go;
using Xunit;

namespace AppNs.Tests
{
    /// <summary>
    /// The canvas of the main window driven as the user drives it: mouse and keys go through
    /// LastInput and the view's Do… calls to the project's tools.
    /// </summary>
    public class CanvasTests
    {
        /// <summary>
        /// Every test gets its own main window; only the view is passed on, and the infrastructure
        /// and database name are dropped.
        /// </summary>
        private static void WithView(Action<DocView> test)
        {
            TestApp.WithMainForm((infr, form, dbName) => test(form.DocView));
        }

        /// <summary>
        /// LastInput is one shared object that is changed in place, so every field a tool may read
        /// is set again on each call.
        /// </summary>
        private static void Input(DocView view, PointF p, MouseButtons buttons = MouseButtons.Left, Keys key = Keys.None)
        {
            var e = view.LastInput;
            e.DocPoint = p;
            // The view point is derived from the document point: (doc − DocPosition) × DocScale,
            // rounded. For example, with DocPosition (900, 900) and scale 0.5, the document point
            // (1000, 1000) gives the view point (50, 50).
            e.ViewPoint = Point.Round(new PointF((p.X - view.DocPosition.X) * view.DocScale, (p.Y - view.DocPosition.Y) * view.DocScale));
            e.Buttons = buttons;
            // Modifiers are reset so that no Shift or Ctrl left over from an earlier input changes
            // how the tool behaves.
            e.Modifiers = Keys.None;
            e.Key = key;
        }

        /// <summary>
        /// Mouse up is sent without a new Input, so it happens at the drop point set for the move.
        /// </summary>
        private static void Drag(DocView view, PointF from, PointF to)
        {
            Input(view, from);
            view.DoMouseDown();
            Input(view, to);
            view.DoMouseMove();
            view.DoMouseUp();
        }

        private static void Press(DocView view, Keys key)
        {
            // The key goes to where the mouse was last, with no button held.
            Input(view, view.LastInput.DocPoint, MouseButtons.None, key);
            view.DoKeyDown();
        }

        /// <summary>
        /// The node is added to the document directly, without a tool or an undo step from the
        /// user.
        /// </summary>
        private static PointNode Node(DocView view, float x, float y, int volts)
        {
            var node = new PointNode { VoltageInVolts = volts, Location = new PointF(x, y) };
            view.Doc.Add(node);
            return node;
        }

        /// <summary>
        /// 110 kV points at (x, 1000), each linked to the next by a drag from its right port.
        /// </summary>
        private static PointNode[] Joined(DocView view, params float[] xs)
        {
            // For example, Joined(view, 1000, 1400) puts points at (1000, 1000) and (1400, 1000)
            // with one link between them, so (1200, 1000) lies on that link.
            var nodes = xs.Select(x => Node(view, x, 1000, 110000)).ToArray();
            // Each link runs left to right, so its FromPort is the left node's RightPort.
            for (var i = 1; i < nodes.Length; i++)
                Drag(view, nodes[i - 1].RightPort.Center, nodes[i].LeftPort.Center);
            return nodes;
        }

        /// <summary>
        /// Only links of type LinkBase are counted; any other kind of link at the node is left out.
        /// </summary>
        private static LinkBase[] LinksAt(GoNode node) => node.Links.OfType<LinkBase>().ToArray();

        [Fact]
        public void DragFromPort_LinksOnlyPortsOfTheSameVoltage()
        {
            WithView(view =>
            {
                var a = Node(view, 1000, 1000, 110000);
                var b = Node(view, 1200, 1000, 110000);
                // c is at 35 kV and lies below a, so the second drag tries to join ports of
                // different voltages.
                var c = Node(view, 1000, 1200, 35000);

                Drag(view, a.RightPort.Center, b.LeftPort.Center);
                var link = Assert.Single(LinksAt(a));
                Assert.Same(a.RightPort, link.FromPort);
                Assert.Same(b.LeftPort, link.ToPort);
                // After the drag, the view's tool is a MyToolManager.
                Assert.IsType<MyToolManager>(view.Tool);

                // A drag between mismatched voltages leaves no link at either end.
                Drag(view, a.BottomPort.Center, c.TopPort.Center);
                Assert.Single(LinksAt(a));
                Assert.Empty(LinksAt(c));
            });
        }

        /// <summary>
        /// The sample document has UnitNode blocks. A link between two of their free 110 kV points
        /// uses up both points, and the bay choice dialog only offers points that are still free.
        /// </summary>
        [Fact]
        public void LinkBetweenFreeBays_UndoAndDeleteFreeBothBaysRedoTakesThem()
        {
            WithView(view =>
            {
                // This opens the 110 kV bay choice and returns how many items its list shows,
                // cancelling the dialog at once.
                int Offered()
                {
                    // The count starts at -1, so if the dialog never opens, the assert that
                    // follows fails.
                    var count = -1;
                    using (TestApp.OnDialog<ChoiceItemForm>(dialog =>
                    {
                        count = dialog.Controls.OfType<ListBox>().Single().Items.Count;
                        ((Button)dialog.CancelButton).PerformClick();
                    }))
                        ChoiceBayForm.Execute(110000, "", Point.Empty);
                    return count;
                }

                // From each block, this takes the first 110 kV point that has no links.
                var bays = view.Doc.FindObjects<UnitNode>().Select(it => it.FindPoints(110000).First(p => p.LinksCount == 0)).ToArray();
                Assert.Equal(2, Offered());
                Drag(view, bays[0].Port.Center, bays[1].Port.Center);
                var link = Assert.Single(bays[0].Port.Links);
                Assert.Same(bays[1].Port, link.ToPort);
                // Once linked, neither point is offered any more.
                Assert.Equal(0, Offered());

                view.Undo();
                Assert.All(bays, it => Assert.Equal(0, it.LinksCount));
                Assert.Equal(2, Offered());

                // Redo brings back the same link object, not a copy of it.
                view.Redo();
                Assert.All(bays, it => Assert.Same(link, it.Port.Links.First));

                // Deleting the link through the selection frees both points, just as undo does.
                view.Selection.Select(link.GoObject);
                view.EditDelete();
                Assert.All(bays, it => Assert.Equal(0, it.LinksCount));
                Assert.Equal(2, Offered());
            });
        }

        [Fact]
        public void DoubleClickOnLink_InsertsPinNodeKeepingOneUnitedLine()
        {
            WithView(view =>
            {
                Joined(view, 1000, 1400);

                // (1200, 1000) is the midpoint of the link made by Joined.
                Input(view, new PointF(1200, 1000));
                view.DoDoubleClick();

                // The double-click splits the link in two at a new PinNode.
                var pin = Assert.Single(view.Doc.FindObjects<PinNode>());
                var halves = LinksAt(pin);
                Assert.Equal(2, halves.Length);
                Assert.NotNull(halves[0].UnitedLink);
                Assert.Same(halves[0].UnitedLink, halves[1].UnitedLink);

                // A copy of the document leaves the merged line in the original's records.
                view.Doc.Copy();
                Assert.Contains(halves[0].UnitedLink, view.Doc.UnitedLinkCollection);

                // Links closing a ring of pins (the linking tool's last step) make one united line.
                var ring = new[] { 1000f, 1200f }.Select(x => new PinNode { VoltageInVolts = 110000, Location = new PointF(x, 2000) }).ToArray();
                foreach (var node in ring)
                    view.Doc.Add(node);
                // CreateLink is called directly here, without a drag. The second link closes the
                // two pins into a ring.
                var first = (LinkBase)view.CreateLink(ring[0].Port2, ring[1].Port1);
                var closing = (LinkBase)view.CreateLink(ring[1].Port2, ring[0].Port1);
                Assert.NotNull(closing.UnitedLink);
                Assert.Same(first.UnitedLink, closing.UnitedLink);
            });
        }

        [Fact]
        public void DeleteKeyOnPointBetweenTwoLinks_JoinsThemWhateverTheirDirections()
        {
            WithView(view =>
            {
                // One line in and one out; both out (the first reversed); both in (the second reversed).
                for (var reversed = -1; reversed < 2; reversed++)
                {
                    // The runs share one document, so each run is shifted by 1000 along x: the
                    // points sit at 1000–1400, 2000–2400 and 3000–3400.
                    var x = 1000 * reversed;
                    var n = Joined(view, 2000 + x, 2200 + x, 2400 + x);
                    // When reversed is 0, the link at n[0] is turned round; when it is 1, the link
                    // at n[2] is.
                    if (reversed >= 0)
                        TestApp.Menu(LinksAt(n[2 * reversed]).Single().GetContextMenuStrip(view), "Поменять направление связи").PerformClick();

                    // A click on the middle point selects it, and Delete then removes it.
                    Input(view, n[1].Center);
                    view.DoMouseDown();
                    view.DoMouseUp();
                    Assert.Same(n[1], view.Selection.Primary);
                    Press(view, Keys.Delete);

                    // Whatever directions the two links had, the link that joins them always runs
                    // from n[0]'s right port to n[2]'s left port.
                    Assert.DoesNotContain(n[1], view.Doc.FindObjects<PointNode>());
                    var link = Assert.Single(LinksAt(n[0]));
                    Assert.Same(n[0].RightPort, link.FromPort);
                    Assert.Same(n[2].LeftPort, link.ToPort);
                }
            });
        }

        [Fact]
        public void Space_ClearsMarksOfShowLinkage()
        {
            WithView(view =>
            {
                var link = LinksAt(Joined(view, 1000, 1200)[0]).Single();
                // Space with nothing marked leaves the link unmarked.
                Press(view, Keys.Space);
                Assert.False(link.Marked);

                // This context menu command marks the link.
                TestApp.Menu(link.GetContextMenuStrip(view), "Выделить связь").PerformClick();
                Assert.True(link.Marked);

                // Space clears the mark and also empties the selection.
                Press(view, Keys.Space);
                Assert.False(link.Marked);
                Assert.Equal(0, view.Selection.Count);
            });
        }

        [Fact]
        public void CopyIdentityCommand_OnLinePointAndSource_PutsItOnClipboard()
        {
            WithView(view =>
            {
                var source = new SourceNode { SchemeItemId = 1007, Location = new PointF(1000, 1000) };
                view.Doc.Add(source);
                var line = view.Doc.LinksLayer.OfType<LinkBase>().First(it => it.UnitedSchemeItemId == 1003);
                var point = view.Doc.FindObjects<PointNode>().Single();
                // Each expected text ends with the object's own id. The same text appears in the
                // menu caption and on the clipboard.
                foreach (var (obj, id) in new (GoObject, string)[] { (line, "#TO65535:65002:1003"), (point, "#TO65535:65020:1001"), (source, "#TO65535:65010:1007") })
                {
                    TestApp.Menu(obj.GetContextMenuStrip(view), $"Скопировать {id} в буфер").PerformClick();
                    Assert.Equal(id, Clipboard.GetText());
                }
            });
        }

        [Fact]
        public void LineOrderCommands_MoveLineInLinksLayer()
        {
            WithView(view =>
            {
                var link = view.Doc.LinksLayer.OfType<LinkBase>().First();
                // Bringing a line forward moves it to the end of LinksLayer's order, and sending
                // it back moves it to the start.
                TestApp.Menu(link.GetContextMenuStrip(view), "Линию на передний план").PerformClick();
                Assert.Same(link, view.Doc.LinksLayer.Last());
                TestApp.Menu(link.GetContextMenuStrip(view), "Линию на задний план").PerformClick();
                Assert.Same(link, view.Doc.LinksLayer.First());
            });
        }
    }
}
