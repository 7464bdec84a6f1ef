/*
 * Hosts the diagram editing surface: a GoView subclass that creates the application's Doc, its
 * tool manager and its selection, and swaps mouse tools according to a mode (Main, Overview or
 * View). Document, property and selection changes flow back to the MainForm through UpdateStatus,
 * UpdateTools and UpdateZoom. A set of marked objects is shared by MarkObject,
 * ShowConductingLinkage and UnmarkAll, and it drives the Marked and Highlit flags on decorations.
 * Dragging, dropping and double-clicking splice PointNode or PinNode objects into links. These
 * edits, like deletions, run through ExecuteDocActionInSkipsUndoManager, which bypasses the undo
 * manager, forces the modified flag and refreshes the tools.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AppNs.Model;
using Belbeno.WinForms.Common.ComponentModel;
using Northwoods.Go;
using Belbeno.Oik.Tm.Native;
using System.Drawing.Printing;
using System.ComponentModel;
using AppNs.Model.DocObjects;
using Belbeno.Oik.Utils;
using AppNs.Forms;

namespace AppNs.Ui.Canvas
{
    public class DocView : GoView
    {
        /// <summary>
        /// Shared application singleton, used here for test mode, the scheme collection and the
        /// checkpoint manager.
        /// </summary>
        private readonly AppInfrastructure _infr;
        /// <summary>
        /// Receives status, tool and zoom updates; the Mode setter, the document events and the
        /// edit helpers call it without a null check.
        /// </summary>
        private readonly MainForm _mainForm;
        /// <summary>
        /// Realtime dragging and routing are turned on. The prototype is set before the linking and
        /// relinking tools are replaced, so new and relinked links go through this view's own
        /// LinkingTool and RelinkingTool.
        /// </summary>
        public DocView(MainForm mainForm) : base()
        {
            _infr = AppInfrastructure.Instance;
            _mainForm = mainForm;

            DragsRealtime = true;
            DragRoutesRealtime = true;

            BorderStyle = BorderStyle.None;

            NewLinkPrototype = new LinkBase();

            ReplaceMouseTool(typeof(GoToolLinkingNew), new LinkingTool(this));
            ReplaceMouseTool(typeof(GoToolRelinking), new RelinkingTool(this));
        }


        /// <summary>
        /// The single decoration currently shown as highlit; it is changed only through
        /// CurrentHighlit, so the previous one is always cleared.
        /// </summary>
        private INodeDecoration _currentHighlit;

        
        public override GoObject NewLinkPrototype
        {
            get
            {
                // The prototype is recolored on each read so newly drawn links pick up the current
                // DocSettings.ForeColor. The brush, pen and highlight pen all get the same color,
                // and comparing BrushColor skips the writes when the color already matches.
                var link = base.NewLinkPrototype;
                if (link is LinkBase linkBase) {
                    var color = DocSettings.ForeColor;
                    if (color != linkBase.BrushColor) {
                        linkBase.BrushColor = color;
                        linkBase.PenColor = color;
                        linkBase.HighlightPenColor = color;
                    }
                }

                return link;
            }
        }


        public override GoDocument CreateDocument()
        {
            // Always returns the application's own Doc type, with Complete called on it before the
            // base view receives it.
            var doc = new Doc();
            doc.Complete();
            return doc;
        }

        /// <summary>
        /// Replaces the document, keeping the current position and scale
        /// </summary>
        /// <param name="doc"></param>
        internal void ChangeDoc(Doc doc)
        {
            // Cancelling the mouse first stops any gesture in progress from acting on the old
            // document. Position and scale are captured before the assignment and written back
            // after it, so the visible area stays where it was.
            this.Tool.DoCancelMouse();
            var position = this.DocPosition;
            var scale = this.DocScale;
            Document = doc;
            this.DocPosition = position;
            this.DocScale = scale;
        }

        /// <summary>
        /// Reload the document
        /// </summary>
        /// <param name="doc"></param>
        internal void SetDoc(Doc doc)
        {
            // Unlike ChangeDoc, no tool is cancelled and position and scale are not restored after
            // the assignment.
            Document = doc;
        }

        public override IGoTool CreateDefaultTool()
        {
            // The default tool is this view's MyToolManager instead of the base manager.
            return new MyToolManager(this);
        }

        public override GoSelection CreateSelection()
        {
            return new MySelection(this);
        }

        public override IGoLink CreateLink(IGoPort fromPort, IGoPort toPort)
        {
            // Each link the view creates is put in the marked set right away, so a fresh LinkBase
            // shows as marked until UnmarkAll clears it.
            var link = base.CreateLink(fromPort, toPort);
            if (link is LinkBase linkBase) {
                this.MarkObject(linkBase);
            }

            return link;
        }

        /// <summary>
        /// Maximum scale for overview mode
        /// </summary>
        public float DocScaleMax { get; set; }

        // In overview mode the DocScale is never greater than DocScaleMax.
        public override float LimitDocScale(float s)
        {
            // In Overview mode a request above DocScaleMax returns DocScaleMax without consulting
            // the base limits; other requests fall through to base.LimitDocScale.
            if (_mode == DocViewMode.Overview && s > DocScaleMax)
                return DocScaleMax;

            return base.LimitDocScale(s);
        }

        // Make sure the new DocPosition is never scrolled outside
        // of the DocumentBounds rectangle.
        // If it is, log both positions and return the limited position.
        public override PointF LimitDocPosition(PointF p)
        {
            PointF orig = p;

            SizeF size = DocumentSize;
            RectangleF bounds = new RectangleF(DocumentTopLeft, size);
            SizeF extentSize = DocExtentSize;
            // The X range runs from one visible width left of the document to its right edge, so
            // the document can be scrolled until it just touches the opposite side of the view.
            // Example: bounds X 0..1000 and a visible width of 400 clamp X to [-400, 1000], so
            // -500 becomes -400 and 1200 becomes 1000.
            float maxX = bounds.Right;
            float minX = bounds.Left - extentSize.Width;
            float maxY = bounds.Bottom;
            float minY = bounds.Top - extentSize.Height;

            // note: these calculations allow a user to scroll just slightly beyond the DocumentBounds
            // so that the border lines are fully visible.
            // However, this allows the DocPosition to get stuck where the view cannot return
            // to the DocumentBounds, so we must disallow that.
            if (p.X < minX)
                p.X = minX;
            else if (p.X > maxX)
                p.X = maxX;
            // Y is clamped independently in the same way, using the visible height.
            if (p.Y < minY)
                p.Y = minY;
            else if (p.Y > maxY)
                p.Y = maxY;

            // Only positions that were actually clamped are logged, as the requested point
            // followed by the returned point.
            if (orig != p) Utils.ConsoleWriteLine($"{orig} {p}");

            return p;
        }

        public override IGoTool Tool
        {
            get { return base.Tool; }
            set
            {
                // In test mode each switch to a different tool, including to null, is written to
                // the console and to the status bar. The base assignment runs in every mode.
                if (_infr.IsTestMode && value != this.Tool) {
                    var text = "Try set tool = " + (value?.ToString() ?? "null");
                    Utils.ConsoleWriteLine(text);
                    _mainForm.UpdateStatus(text);
                }

                base.Tool = value;
            }
        }

        /// <summary>
        /// Pass-through overrides such as this one keep exactly the base behavior.
        /// </summary>
        public override void DoCancelMouse()
        {
            base.DoCancelMouse();
        }

        /// <summary>
        /// FromMode and ToMode hold the previous and new modes of the latest real change. They are
        /// set before the tool switch and before UpdateTools, so code that reacts during the switch
        /// sees both.
        /// </summary>
        public DocViewMode FromMode { get; private set; }
        public DocViewMode ToMode { get; private set; }

        private DocViewMode _mode;
        public DocViewMode Mode
        {
            get => _mode;
            set
            {
                // Assigning the current mode returns here, leaving the tools and the main form
                // untouched. Overview and View each reuse a lazily created tool; any other mode
                // passes null to the Tool setter. UpdateTools runs after every change.
                if (_mode == value) return; // nothing to change
                FromMode = _mode;
                ToMode = value;
                _mode = value;
                switch (value) {
                    case DocViewMode.Overview:
                        SetOverviewTool();
                        break;
                    case DocViewMode.View:
                        SetBrowsingTool();
                        break;
                    default:
                        this.Tool = null;
                        break;
                }

                _mainForm.UpdateTools();
            }
        }

        internal void ToggleOverviewMode()
        {
            // The toggle works against Main, not against the previous mode: from View it goes to
            // Overview, and toggling again returns to Main rather than to View.
            Mode = Mode == DocViewMode.Overview 
                ? DocViewMode.Main 
                : DocViewMode.Overview;
        }

        internal void ToggleBrowsingMode()
        {
            // Likewise, from Overview this goes to View, and toggling again goes to Main.
            Mode = Mode == DocViewMode.View
                ? DocViewMode.Main
                : DocViewMode.View;
        }

        /// <summary>
        /// Created on first use and then kept, so entering View mode reuses the same BrowsingTool
        /// instance.
        /// </summary>
        private BrowsingTool _browsingTool;
        private void SetBrowsingTool()
        {
            if (_browsingTool == null) {
                _browsingTool = new BrowsingTool(this);
            }
            this.Tool = _browsingTool;
        }

        /// <summary>
        /// Created on first use and then kept, so entering Overview mode reuses the same
        /// OverviewTool instance.
        /// </summary>
        private OverviewTool _overviewTool;
        private void SetOverviewTool()
        {
            if (_overviewTool == null) {
                _overviewTool = new OverviewTool(this);
            }
            this.Tool = _overviewTool;
        }

        private void ValidateMode()
        {
            switch (_mode) {
                case DocViewMode.Overview:
                    Mode = DocViewMode.Overview;
                    break;
                case DocViewMode.View:
                    Mode = DocViewMode.View;
                    break;
                default:
                    Mode = DocViewMode.Main;
                    break;
            }
        }

        // Called by Main to synchronize view with document settings --
        // document may have to be loaded first.
        public void ApplyDocSettings(bool initial)
        {
            // Colors are applied even on the initial call; only the per-object refresh is skipped
            // then, because Doc may not exist yet.
            this.BackColor = DocSettings.BackColor;
            this.PrimarySelectionColor = DocSettings.ForeColor;

            if (initial) return; // when initial, it can happen before the document is loaded

            // refresh the appearance of all view objects
            foreach (GoObject obj in this.Doc) {
                if (obj is IViewObject viewObject) {
                    viewObject.RefreshView();
                }
            }

            Invalidate();
        }

        public override void DoMouseMove()
        {
            base.DoMouseMove();
        }

        /// <summary>
        /// The current Document typed as Doc, or null for any other GoDocument; CreateDocument,
        /// ChangeDoc and SetDoc all supply Doc instances.
        /// </summary>
        public Doc Doc => Document as Doc;

        public bool AltMode { get; private set; }

        public void ToggleAltMode()
        {
            // UpdateView is called after the flip so the view repaints with the new flag.
            AltMode = !AltMode;
            this.UpdateView();
        }

        [Category("Appearance")]
        public float DocPositionX
        {
            // Each setter rebuilds DocPosition and leaves the other coordinate unchanged, so the
            // property grid can edit one axis at a time.
            get { return DocPosition.X; }
            set { DocPosition = new PointF(value, DocPosition.Y); }
        }

        [Category("Appearance")]
        public float DocPositionY
        {
            get { return DocPosition.Y; }
            set { DocPosition = new PointF(DocPosition.X, value); }
        }


        public INodeDecoration CurrentHighlit {
            get => _currentHighlit;
            set {
                // The old decoration is cleared before the new one is set, so at most one object
                // set through this property is Highlit. Assigning null only clears, and assigning
                // the current object again does nothing.
                var prev = _currentHighlit;
                if (prev != value) {
                    if (prev != null) {
                        prev.Highlit = false;
                    }
                    _currentHighlit = value;
                    if (value != null) {
                        value.Highlit = true;
                    }
                }
            }
        }


        private Pen myLinkHighlightPen = new Pen(Color.DeepPink, 7);
        private Pen myPortHighlightPen = new Pen(Color.Red, 2f);
        private Brush myPortHighlightBrush;
        /// <summary>
        /// Pen and brush for port highlighting are exposed for outside code; the brush starts as
        /// null.
        /// </summary>
        public Pen PortHighlightPen {
            get => myPortHighlightPen;
            set => myPortHighlightPen = value;
        }

        public Brush PortHighlightBrush {
            get => myPortHighlightBrush;
            set => myPortHighlightBrush = value;
        }

        private string myMessage = "";
        private float myOriginalDocScale = 1f;

        protected override void PrintDecoration(Graphics g, PrintPageEventArgs e, int hpnum, int hpmax, int vpnum, int vpmax)
        {
            // Example: horizontal page 2 and vertical page 3 print "2,3" in 10-point Verdana,
            // centered on the margin box and placed at its bottom edge. The font is disposed after
            // drawing, and the base decoration still runs.
            string pageText = hpnum.ToString() + "," + vpnum.ToString();
            Font f = new Font("Verdana", 10);
            SizeF sz = g.MeasureString(pageText, f);
            PointF pt = new PointF(e.MarginBounds.X + e.MarginBounds.Width / 2 - sz.Width / 2, e.MarginBounds.Y + e.MarginBounds.Height);
            g.DrawString(pageText, f, Brushes.Blue, pt);
            f.Dispose();

            // don't forget the default action of printing the message
            base.PrintDecoration(g, e, hpnum, hpmax, vpnum, vpmax);
        }

        // This method is called whenever there are any changes to the document.
        // It updates the status and the tools in the main form.
        protected override void OnDocumentChanged(Object sender, GoChangedEventArgs evt)
        {
            // The base handler runs first, and each branch below does at most one update and then
            // returns.
            base.OnDocumentChanged(sender, evt);

            // handle some significant changes during routing
            if (evt.Object is IGoLink) {
                // A port change on a link is tested before the hint, so a link whose from or to
                // port changes reports only this status.
                if (evt.SubHint == GoLink.ChangedFromPort || evt.SubHint == GoLink.ChangedToPort) {
                    _mainForm.UpdateStatus("Changed a link's port");
                    return;
                }
            }

            // Insertions and removals produce a status message only for links; other objects
            // produce no update here.
            if (evt.Hint == GoLayer.InsertedObject) {
                if (evt.Object is IGoLink) {
                    _mainForm.UpdateStatus("Inserted a link");
                    return;
                }
            }
            else if (evt.Hint == GoLayer.RemovedObject) {
                if (evt.Object is IGoLink) {
                    _mainForm.UpdateStatus("Removed a link");
                    return;
                }
            }
            else if (evt.Hint == GoDocument.ChangedName || evt.Hint == GoDocument.RepaintAll
                     || evt.Hint == GoDocument.FinishedUndo || evt.Hint == GoDocument.FinishedRedo) {
                // Name changes, full repaints and finished undo or redo all refresh the tool
                // state.
                _mainForm.UpdateTools();
                return;
            }
            else if (evt.Hint == Doc.ChangedTestString) {
                // A ChangedTestString hint shows the document's TestString in the status bar.
                _mainForm.UpdateStatus(Doc.TestString);
            }
        }
        
        protected override void OnPropertyChanged(PropertyChangedEventArgs evt)
        {
            base.OnPropertyChanged(evt);

            // Replacing Document refreshes the tools, and any scale change, including one from the
            // zoom commands, is forwarded to the zoom display.
            if (evt.PropertyName == nameof(Document)) {
                _mainForm.UpdateTools();
            }
            else if (evt.PropertyName == nameof(DocScale)) {
                _mainForm.UpdateZoom(DocScale);
            }
        }

        private GoObject myPrimarySelection;

        // Track the primary selection.
        protected override void OnObjectGotSelection(GoSelectionEventArgs evt)
        {
            base.OnObjectGotSelection(evt);
            // The field is resynced from Selection.Primary after every gain and after every loss.
            myPrimarySelection = Selection.Primary;
        }
        protected override void OnObjectLostSelection(GoSelectionEventArgs evt)
        {
            base.OnObjectLostSelection(evt);
            myPrimarySelection = Selection.Primary;
        }


        protected override void OnObjectHover(GoObjectEventArgs evt)
        {
            base.OnObjectHover(evt);
        }


        /// <summary>
        /// The marked set records which objects must have their Marked flag reset by UnmarkAll.
        /// </summary>
        private readonly HashSet<GoObject> _markedObjects = new HashSet<GoObject>();
        public void MarkObject(GoObject obj)
        {
            // Null and already-marked objects are ignored. Any GoObject is recorded, but only
            // decorations get Marked set.
            if (obj == null) return;

            if (_markedObjects.Contains(obj)) return;
            _markedObjects.Add(obj);

            if (obj is INodeDecoration nodeDecoration) {
                nodeDecoration.Marked = true;
            }
        }

        public void UnmarkAll()
        {
            // Clears the highlight, resets Marked on every recorded decoration, empties the set
            // and then clears the selection, resetting every visual mark.
            CurrentHighlit = null;
            foreach (var obj in _markedObjects) {
                if (obj is INodeDecoration nodeDecoration) {
                    nodeDecoration.Marked = false;
                }
            }

            _markedObjects.Clear();

            this.Selection.Clear();
        }

        public void ShowConductingLinkage(LinkBase link)
        {
            // A null link returns at once, and so does a link already in the set, so a linkage
            // already shown through that link is not collected again.
            if (link == null) return;
            if (_markedObjects.Contains(link)) return;

            // Every object that CollectConductingLinkage returns is added if missing and flagged
            // Marked. Example: if the linkage collected for link A includes link B, showing A
            // marks both, and a later call for B stops at the Contains check.
            var probed = Doc.CollectConductingLinkage(link);
            foreach (var other in probed) {
                if (!_markedObjects.Contains(other)) {
                    _markedObjects.Add(other);
                }

                other.Marked = true;
            }
        }

        public void ShowConductingLinkages(GoNode node)
        {
            // Only LinkBase links are shown; links already marked return early inside
            // ShowConductingLinkage.
            foreach (var myLink in node.Links) {
                if (myLink is LinkBase link) {
                    ShowConductingLinkage(link);
                }
            }
        }

        protected override void OnBackgroundContextClicked(GoInputEventArgs evt)
        {
            base.OnBackgroundContextClicked(evt);

            // A new menu is built on each right-click. Only schemes whose DocNode is null are
            // offered, which are those not yet placed through InsertUnitNode. The insert item is
            // added only when at least one such scheme exists, and the menu is shown either way.
            var contextMenu = new GoContextMenu(this);
            var schemeCollection = _infr.GetSchemeCollection(false, false, true);

            var choiceList = new BindingListEx<Scheme>();
            var count = schemeCollection.CollectToList(choiceList, sub => sub.DocNode == null);
            if (count > 0) {
                var childItem = new MenuItem("Вставить подстанцию",
                    (sender, e) => {
                        InsertUnitNodeCommand(choiceList);
                    });
                contextMenu.MenuItems.Add(childItem);
            }

            contextMenu.Show(this, evt.ViewPoint); 
        }


        private void InsertUnitNodeCommand(IEnumerable<Scheme> choiceList)
        {
            // The chooser opens at the screen position of the last input, and the node is placed
            // at that input's document point; a null choice inserts nothing.
            var screenLocation = PointToScreen(LastInput.ViewPoint);

            var sub = ChoiceItemForm.Execute("Выбор подстанции", choiceList, screenLocation);
            if (sub == null) return;

            InsertUnitNode(sub, this.LastInput.DocPoint);
        }

        public UnitNode InsertUnitNode(Scheme sub)
        {
            // The default spot is offset by 20 units right and down from the view's top-left
            // document position.
            return InsertUnitNode(sub, PointF.Add(this.DocPosition, new Size(20, 20)));
        }

        public UnitNode InsertUnitNode(Scheme sub, PointF docPoint)
        {
            var doc = Document;
            // Building and adding the node happen in one transaction named "inserted node".
            // Setting DocNode afterwards ties the scheme to the node and drops it from the
            // context-menu choices.
            doc.StartTransaction();

            var node = new UnitNode();
            node.BuildNewNode(sub);
            node.Location = docPoint;
            doc.Add(node);
            doc.FinishTransaction("inserted node");
            sub.DocNode = node;
            return node;
        }

        private static T Find<T>(IDataObject data) where T : GoObject
        {
            // return the primary object only if it is the single selected one
            var selection = (GoSelection)data.GetData(typeof(GoSelection));
            // Example: dragging a single PinNode gives it for Find<PinNode> and null for
            // Find<PointNode>; dragging two objects gives null for any T.
            if (selection != null && selection.Count == 1) {
                return selection.Primary as T;
            }
            return null;
        }

        private T PickTopLevelObject<T>(PointF docPoint) where T : GoObject
        {
            // Returns the parent node of whatever is hit, cast to T, or null when nothing is hit
            // or the parent is not a T.
            return PickObject(true, false, docPoint, false)?.ParentNode as T;
        }

        // This is called when the user double-clicks in the view.
        protected override void OnObjectDoubleClicked(GoObjectEventArgs evt)
        {
            // Double-clicking any part of a LinkBase splits it with a new pin node at the clicked
            // point and skips the base handling.
            if (evt.GoObject.TopLevelObject is LinkBase link) {
                InsertPinNodeOnLink(link, evt.DocPoint);
                return;
            }

            base.OnObjectDoubleClicked(evt);
        }

        internal void InsertPinNodeOnLink(LinkBase link, PointF docPoint)
        {
            // The PinNode takes the link's voltage, is added and spliced in at docPoint, then
            // becomes the selection. All of this runs outside the undo history, but the document
            // is still marked modified.
            ExecuteDocActionInSkipsUndoManager<int>((doc, x) => {
                var node = new PinNode();
                node.VoltageInVolts = link.VoltageInVolts;
                doc.Add(node);
                doc.InsertNodeOnLink(link, docPoint, node);
                Selection.Select(node);
            }, 0);
        }

        protected override void DoExternalDrag(DragEventArgs evt)
        {
            base.DoExternalDrag(evt);

            var docPoint = LastInput.DocPoint;
            // For a single PointNode or PinNode, the link under the pointer is highlit and a copy
            // is allowed; with no link below, the drop is refused and the highlight removed.
            if (Find<PointNode>(evt.Data) != null || Find<PinNode>(evt.Data) != null) {
                var link = PickTopLevelObject<LinkBase>(docPoint);
                if (link != null) {
                    evt.Effect = DragDropEffects.Copy;
                    CurrentHighlit = link;
                }
                else {
                    evt.Effect = DragDropEffects.None;
                    CurrentHighlit = null;
                }
            }
            else {
                // Any other dragged data keeps the effect the base chose and only clears the
                // highlight.
                CurrentHighlit = null;
            }
        }

        protected override void DoInternalDrop(DragEventArgs evt)
        {
            base.DoInternalDrop(evt);
        }


        protected override IGoCollection DoExternalDrop(DragEventArgs evt)
        {
            // The highlight left by DoExternalDrag is cleared before the drop is handled.
            CurrentHighlit = null;

            var data = evt.Data;
            var docPnt = LastInput.DocPoint;

            GoNode node = Find<GoNode>(data);

            var doc = Doc;
            // A lone PointNode or PinNode dropped on a link is copied to the drop point and
            // spliced into that link, outside the undo history, and the selection holding the copy
            // is returned. Every other case, including such a node dropped off a link, falls back
            // to the base drop.
            if (node is PointNode || node is PinNode) {
                var targetLink = PickTopLevelObject<LinkBase>(LastInput.DocPoint);
                if (targetLink != null) {
                    ExecuteDocActionInSkipsUndoManager<int>((d, x) => {
                        var node2 = doc.AddCopy(node, docPnt) as GoNode;
                        doc.InsertNodeOnLink(targetLink, docPnt, node2);
                        Selection.Select(node2);
                    }, 0);

                    return this.Selection;
                }
            }

            return base.DoExternalDrop(evt);
        }


        protected override void OnExternalObjectsDropped(GoInputEventArgs evt)
        {
            base.OnExternalObjectsDropped(evt);
        }

        protected override void OnBackgroundSelectionDropped(GoInputEventArgs evt)
        {
            base.OnBackgroundSelectionDropped(evt);
        }

        public void ChangeDocScale(float newScale)
        {
            var docPosition = DocPosition;

            var extent = this.DocExtent;
            // The center of the visible extent is converted to view coordinates before rescaling
            // and back after it, and the difference is added to the old position so that point
            // stays on the same pixel. Example: at scale 1 with extent (0,0,400,300) the center is
            // (200,150); at scale 2 that pixel maps to (100,75), so DocPosition moves by (100,75).
            var extentCenter = new PointF(extent.X + extent.Width / 2f, extent.Y + extent.Height / 2f);

            var viewCenter = ConvertDocToView(extentCenter);
            DocScale = newScale;

            var extentCenterAfter = ConvertViewToDoc(viewCenter);

            // keep the center of the visible area in place
            DocPosition = new PointF(docPosition.X + extentCenter.X - extentCenterAfter.X, docPosition.Y + extentCenter.Y - extentCenterAfter.Y);
        }

        public virtual void ZoomIn()
        {
            // Divides by 0.9 and rounds to two decimals, so 1.0 becomes 1.11. ZoomOut multiplies
            // by 0.9, so 1.11 gives 0.999, which rounds back to 1.0.
            this.ChangeDocScale((float)(Math.Round(DocScale / 0.9f * 100.0f) / 100.0));
        }

        public virtual void ZoomOut()
        {
            this.ChangeDocScale((float)(Math.Round(DocScale * 0.9f * 100.0f) / 100.0));
        }

        public virtual void ZoomNormal()
        {
            ChangeDocScale(1f);
        }

        public virtual void ZoomToFit()
        {
            RescaleToFit();
        }

        public override void DoKeyDown()
        {
            base.DoKeyDown();
        }

        public override void EditDelete()
        {
            var sel = Selection;
            // A lone PointNode gets a checkpoint, then its OnSmartRemoving hook runs before
            // removal, and it is dropped from the selection, all outside the undo history.
            if (sel.Count == 1) {
                var primary = sel.Primary;
                if (primary is PointNode pointNode) {
                    _infr.CheckpointManager.AddCheckpoint(true, "Удаление " + primary);
                    ExecuteDocActionInSkipsUndoManager<int>((d, x) => {
                        pointNode.OnSmartRemoving();
                        pointNode.Remove();
                        sel.Remove(pointNode);
                    }, 0);
                    return;
                }

                // A lone PinNode follows the same path but without a checkpoint.
                if (primary is PinNode pinNode) {
                    ExecuteDocActionInSkipsUndoManager<int>((d, x) => {
                        pinNode.OnSmartRemoving();
                        pinNode.Remove();
                        sel.Remove(pinNode);
                    }, 0);
                    return;
                }
            }

            // Any other selection records a checkpoint named after the single primary object or
            // after the object count, then runs the base delete, also outside the undo history.
            if (sel.Count == 1) {
                _infr.CheckpointManager.AddCheckpoint(true, "Удаление " + sel.Primary);
            }
            else {
                _infr.CheckpointManager.AddCheckpoint(true, "Удаление " + sel.Count);
            }

            ExecuteDocActionInSkipsUndoManager<int>((d, x) => {
                base.EditDelete();
            }, 0);
        }

        public void ExecuteDocActionInSkipsUndoManager<TPayload>(Action<Doc, TPayload> action, TPayload payload)
        {
            var doc = this.Doc;
            // The edits are not recorded as undoable while the action runs. The previous flag is
            // restored in finally, so nested calls and exceptions leave it as it was. The modified
            // flag and the tools are updated even when the action throws.
            var savedValue = doc.SkipsUndoManager;
            doc.SkipsUndoManager = true;
            try {
                action(doc, payload);
            } finally {
                doc.SkipsUndoManager = savedValue;
                doc.ForceModifiedToTrue();
                this._mainForm.UpdateTools();
            }
        }


        public TResult ExecuteDocActionInSkipsUndoManager<TPayload, TResult>(Func<Doc, TPayload, TResult> action, TPayload payload)
        {
            // Behaves like the void overload but returns the action's result; the finally still
            // runs after the result is computed.
            var doc = this.Doc;
            var savedValue = doc.SkipsUndoManager;
            doc.SkipsUndoManager = true;
            try {
                return action(doc, payload);
            } finally {
                doc.SkipsUndoManager = savedValue;
                doc.ForceModifiedToTrue();
                this._mainForm.UpdateTools();
            }
        }

        public static float ConvertSizeViewToDoc(int viewSize, float scale, float worldScale)
        {
            // Example: 200 view pixels at scale 2 with world scale 1 are 100 document units.
            return viewSize / worldScale / scale;
        }
        public static SizeF ConvertSizeViewToDoc(Size viewSize, float scale, float worldScale)
        {
            return new SizeF(viewSize.Width / worldScale / scale, viewSize.Height / worldScale / scale);
        }
        public static int ConvertSizeDocToView(float docSize, float scale, float worldScale)
        {
            // Rounds up, so any fraction counts as a whole pixel, and checked makes an
            // out-of-range result throw OverflowException. Example: 10.2 units at scale 1 give 11.
            return checked((int)Math.Ceiling((double)docSize * scale * worldScale));
        }

        public void ComputeScaleToFit(out float docScale, out PointF docPosition)
        {
            Size viewSize = DisplayRectangle.Size;
            RectangleF docExtent = ComputeDocumentBounds();
            SizeF shadowOffset = ShadowOffset;
            // The bounds grow by the shadow's absolute offset and shift left or up when the shadow
            // falls that way, so shadows stay inside the fit.
            docExtent.Width += Math.Abs(shadowOffset.Width);
            docExtent.Height += Math.Abs(shadowOffset.Height);
            if (shadowOffset.Width < 0) docExtent.X += shadowOffset.Width;
            if (shadowOffset.Height < 0) docExtent.Y += shadowOffset.Height;
            docPosition = new PointF(docExtent.X, docExtent.Y);
            docScale = 1;
            // The scale is the smaller of the width and height ratios, capped at 1 so fitting
            // never enlarges; an empty or zero-sized extent leaves 1. Example: an 800x600 view and
            // a 1600x600 extent give min(0.5, 1) = 0.5.
            if (docExtent.Width > 0 && docExtent.Height > 0)
                docScale = Math.Min(viewSize.Width / docExtent.Width,
                                  viewSize.Height / docExtent.Height);
            if (docScale > 1) docScale = 1;
        }

        protected override void OnKeyDown(KeyEventArgs evt)
        {
            base.OnKeyDown(evt);
        }

        protected override void OnDoubleClick(EventArgs evt)
        {
            base.OnDoubleClick(evt);
        }

        public override void DoMouseUp()
        {
            base.DoMouseUp();
        }
    }
}
