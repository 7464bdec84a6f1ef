/*
 * Models a link in a scheme document. Its voltage is looked up in the shared voltage collection,
 * and that voltage sets the link's colors. The highlight comes from three flags: highlit, marked
 * and error mark. Ids come from the owning Doc, and roaming data moves to the UnitedLink when the
 * link is part of one. In user mode it copies a voltage from its ports when it enters the current
 * document's layer, and it tells the Doc about additions and removals. It also builds a context
 * menu, inserts and removes points on its stroke, and exports itself as server model properties, a
 * TobDto and CIM nodes.
 */
using System;
using System.Collections.Generic;
using Northwoods.Go;
using System.Drawing;
using System.Windows.Forms;
using AppNs.Forms;
using AppNs.Io;
using AppNs.Kernel.Vms;
using AppNs.Properties;
using AppNs.Tm.Ui;
using AppNs.Ui.Canvas;
using static AppNs.Utils;

namespace AppNs.Model.DocObjects
{
    [Serializable]
    public class LinkBase : GoLabeledLink, INodeDecoration, IServerModelItem, ILink, IViewObject, ICimObjectsGenerator
    {
        /// <summary>
        /// Custom subhint that the IsErrorMark setter passes to Changed, with the old and new flag
        /// as the values.
        /// </summary>
        public const int ChangedIsErrorMark = 10101;

        /// <summary>
        /// _voltageId and _voltageInVolts are the two keys used to look up _baseVoltage.
        /// _gotVoltage records whether that lookup has run since either key last changed.
        /// </summary>
        private Guid _voltageId;
        private int _voltageInVolts;
        private bool _gotVoltage;
        private BaseVoltage _baseVoltage;

        private bool _highlit;
        private bool _marked;
        private bool _isErrorMark;

        /// <summary>
        /// Roaming data owned by this link itself. It is read only while UnitedLink is null;
        /// otherwise the united link's data is used instead.
        /// </summary>
        private LinkRoamingData _selfRoamingData;

        public LinkRoamingData SelfRoamingData
        {
            get { return _selfRoamingData; }
            internal set
            {
                _selfRoamingData = value;
            }
        }

        public int SchemeItemId { get; set; }
        public int UnitedSchemeItemId { get; set; }

        /// <summary>
        /// True only inside RemoveThis(true), so that OnLayerChanged skips the Doc's removal
        /// notification.
        /// </summary>
        private bool SuppressCustomEvents { get; set; }

        public Guid VoltageId
        {
            get { return _voltageId; }
            // Changing either key clears the cache, so the next ResolveVoltage looks the voltage
            // up again. A successful lookup then overwrites both keys from the voltage it found.
            set
            {
                _voltageId = value;
                _gotVoltage = false;
                ProceedDataProps();
            }
        }

        public int VoltageInVolts
        {
            get { return _voltageInVolts; }
            set
            {
                _voltageInVolts = value;
                _gotVoltage = false;
                ProceedDataProps();
            }
        }

        public BaseVoltage BaseVoltage
        {
            // Resolves lazily: reading the property runs the lookup if it is pending. The result
            // is null when neither key matches.
            get
            {
                ResolveVoltage();
                return _baseVoltage;
            }
        }

        public UnitedLink UnitedLink { get; set; }

        bool INodeDecoration.Highlit
        {
            get { return _highlit; }
            // Highlit, Marked and IsErrorMark share one pattern. Undo recording is switched off on
            // this link and its real link, the flag is stored and colors are recomputed. Highlight
            // stays on while any of the three flags is set, and this link's previous
            // SkipsUndoManager value is then restored on both.
            set
            {
                bool oldUndo = SkipsUndoManager;
                SkipsUndoManager = true;
                RealLink.SkipsUndoManager = true;
                _highlit = value;
                ResolveColors(false);
                Highlight = _highlit || _marked || _isErrorMark;
                SkipsUndoManager = oldUndo;
                RealLink.SkipsUndoManager = oldUndo;
            }
        }

        public bool Marked
        {
            get { return _marked; }
            set
            {
                bool oldUndo = SkipsUndoManager;
                SkipsUndoManager = true;
                RealLink.SkipsUndoManager = true;
                _marked = value;
                ResolveColors(false);
                Highlight = _highlit || _marked || _isErrorMark;
                SkipsUndoManager = oldUndo;
                RealLink.SkipsUndoManager = oldUndo;
            }
        }

        public bool IsErrorMark
        {
            get { return _isErrorMark; }
            set
            {
                bool oldValue = _isErrorMark;
                bool oldUndo = SkipsUndoManager;
                SkipsUndoManager = true;
                RealLink.SkipsUndoManager = true;
                _isErrorMark = value;
                ResolveColors(false);
                Highlight = _highlit || _marked || _isErrorMark;
                SkipsUndoManager = oldUndo;
                RealLink.SkipsUndoManager = oldUndo;
                // Runs after SkipsUndoManager is restored, so the notification follows the link's
                // normal undo setting. It fires only when the value actually changes.
                if (oldValue != value)
                {
                    Changed(ChangedIsErrorMark, 0, oldValue, NullRect, 0, value, NullRect);
                }
            }
        }

        public LinkBase(): this (true)
        {
        }

        /// <summary>
        /// Passing false skips Initialize and leaves the GoLabeledLink defaults until a caller runs
        /// it.
        /// </summary>
        public LinkBase(bool initialize)
            : base ()
        {
            if (initialize)
                Initialize();
        }

        public void Initialize()
        {
            Orthogonal = true;
            Style = GoStrokeStyle.RoundedLine;
            PenWidth = 2.0f;
            HighlightPenWidth = 4.0f;
            AvoidsNodes = true;
            Copyable = false;
            // _baseVoltage has not been resolved yet in a new link, so the link starts in
            // DocSettings.ForeColor.
            ResolveColors(true);
        }

        public override GoObject CopyObject(GoCopyDictionary env)
        {
            return base.CopyObject(env);
        }

        protected override void CopyChildren(GoGroup newgroup, GoCopyDictionary env)
        {
            base.CopyChildren(newgroup, env);
        }

        /// <summary>
        /// Zero means no id has been assigned. If the link is not in a Doc the id stays zero, so a
        /// later call tries again.
        /// </summary>
        public int EnsureGlobalId()
        {
            if (SchemeItemId != 0)
                return SchemeItemId;
            var doc = Document as Doc;
            if (doc != null)
                SchemeItemId = doc.GetNextGlobalId();
            return SchemeItemId;
        }

        /// <summary>
        /// A piece of a united link uses the united link's id. Only a standalone link takes its own
        /// UnitedSchemeItemId from the Doc.
        /// </summary>
        public int EnsureUnitedGlobalId()
        {
            var united = UnitedLink;
            if (united != null) return united.EnsureGlobalId();

            if (UnitedSchemeItemId != 0)
                return UnitedSchemeItemId;
            var doc = Document as Doc;
            if (doc != null)
                UnitedSchemeItemId = doc.GetNextGlobalId();
            return UnitedSchemeItemId;
        }

        /// <summary>
        /// Creates the roaming data on first use: on the united link if there is one, otherwise on
        /// this link.
        /// </summary>
        public LinkRoamingData EnsureRoamingData()
        {
            return UnitedLink != null
                ? UnitedLink.EnsureRoamingData()
                : _selfRoamingData ?? (_selfRoamingData = new LinkRoamingData());
        }

        /// <summary>
        /// Unlike the Ensure methods, the Find methods never allocate anything and may return 0 or
        /// null.
        /// </summary>
        public int FindUnitedGlobalId()
        {
            var united = UnitedLink;
            if (united != null) return united.SchemeItemId;
            return UnitedSchemeItemId;
        }

        public LinkRoamingData FindRoamingData()
        {
            return UnitedLink == null
                ? _selfRoamingData
                : UnitedLink.RoamingData; 
        }

        private void ProceedDataProps()
        {
            // While Initializing, the setters only store values; ProceedDataPropsCore can resolve
            // them afterwards.
            if (Initializing)
                return;
            ProceedDataPropsCore();
            InvalidateViews();
        }

        public void ProceedDataPropsCore()
        {
            ResolveVoltage();
            ResolveColors(false);
        }

        private void ResolveVoltage()
        {
            // Looks up by id first, then by volts. For example, after VoltageInVolts is set to
            // 110000: if the old _voltageId still matches, that voltage wins and _voltageInVolts
            // is overwritten from it; otherwise the 110000 lookup decides. If nothing matches,
            // both keys keep their values.
            if (_gotVoltage) return;
            _gotVoltage = true;
            var collection = AppInfrastructure.Instance.VoltageCollection;
            _baseVoltage = collection.Find(_voltageId) ??
                           collection.Find(_voltageInVolts);
            if (_baseVoltage == null)
                return;
            _voltageId = _baseVoltage.Id;
            _voltageInVolts = _baseVoltage.VoltageInVolts;
        }

        internal void ResolveColors(bool inCtor)
        {
            // Pen and brush follow the voltage color, or DocSettings.ForeColor when no voltage is
            // resolved. For the highlight pen, highlit takes precedence and uses the voltage
            // color. Marked uses ForeColor, which beats the error mark. An error mark alone uses
            // ForeMarkColor.
            Color color = _baseVoltage == null ? DocSettings.ForeColor : _baseVoltage.Color;
            BrushColor = color;
            PenColor = color;
            if (_highlit)
                HighlightPenColor = color;
            else if (_marked)
                HighlightPenColor = DocSettings.ForeColor;
            else if (_isErrorMark)
                HighlightPenColor = DocSettings.ForeMarkColor;
            else
                HighlightPenColor = DocSettings.ForeColor;
        }

        void IViewObject.RefreshView()
        {
            ProceedDataPropsCore();
        }

        public override GoLink CreateRealLink()
        {
            // Makes GoLabeledLink build its stroke as a JohnRealLink, which brings the fixed pick
            // margin and the end-only handles.
            return new JohnRealLink();
        }

        public bool IsSubjectOfUnited()
        {
            return FromPort is PinNode.Port || ToPort is PinNode.Port;
        }

        protected override void OnLayerChanged(GoLayer oldlayer, GoLayer newlayer, GoObject mainobj)
        {
            // Only acts in user mode and only for the document that AppInfrastructure returns from
            // GetDoc. Links moving in other documents send no notification.
            if (!AppInfrastructure.InUserMode)
                return;
            if (oldlayer == null && newlayer != null)
            {
                var doc = AppInfrastructure.Instance.GetDoc();
                if (doc != newlayer.Document)
                    return;
                var p1 = FromPort as INodePort;
                var p2 = ToPort as INodePort;
                if (p1 != null && p2 != null)
                {
                    // The voltage is taken from the from-port. If that gives 0, the to-port is
                    // used and p2 is repointed to p1, so p2 always names the end that did not
                    // supply the voltage. For example, from 0 and to 10000: the link gets 10000,
                    // and the from node is set to 10000 if it is single-voltage.
                    var voltage = p1.GetVoltageInVolts();
                    if (voltage == 0)
                    {
                        voltage = p2.GetVoltageInVolts();
                        p2 = p1;
                    }
                    if (voltage != 0)
                    {
                        VoltageInVolts = voltage;
                        if (p2.Node.IsSingleVoltage)
                            p2.Node.VoltageInVolts = voltage;
                    }
                }
                // Called even when no voltage was found or an end is not an INodePort.
                doc.OnLinkAdded(this);
            }
            if (oldlayer != null && newlayer == null)
            {
                var doc = AppInfrastructure.Instance.GetDoc();
                if (doc != oldlayer.Document)
                    return;
                // Checked after the document match, so RemoveThis(true) can detach the link
                // without the Doc's removal handling.
                if (SuppressCustomEvents)
                    return;
                doc.OnLinkRemoved(this);
            }
        }

        /// <summary>
        /// OnLayerChanged reads the flag during Unlink. The flag is reset afterwards so later
        /// removals notify as usual.
        /// </summary>
        public void RemoveThis(bool suppressCustomEvents)
        {
            SuppressCustomEvents = suppressCustomEvents;
            Unlink();
            SuppressCustomEvents = false;
        }

        public override void OnPortChanged(IGoPort port, int subhint, int oldI, object oldVal, RectangleF oldRect,
            int newI, object newVal, RectangleF newRect)
        {
            base.OnPortChanged(port, subhint, oldI, oldVal, oldRect, newI, newVal, newRect);
        }

        public override ContextMenuStrip GetContextMenuStrip(GoView view)
        {
            var docView = view as DocView;
            var strip = new ContextMenuStrip();

            var menuItemProps = new ToolStripMenuItem
            {
                Text = "Свойства",
                Image = Resources.Edit24,
            };
            menuItemProps.Click += (s, ea) => PropertiesCommand();
            strip.Items.Add(menuItemProps);

            var menuItemShowLink = new ToolStripMenuItem
            {
                Text = "Выделить связь",
                Image = Resources.BulbOn
            };
            menuItemShowLink.Click += (s, ea) => ShowLinkageCommand();
            strip.Items.Add(menuItemShowLink);

            // A piece of a united link shows the united link's identity, so every piece copies the
            // same #TO string. For a standalone link, reading ItemId may assign a new id from the
            // Doc.
            var modelItem = this.UnitedLink == null ? (IServerModelItem) this : this.UnitedLink;
            string identString = string.Format("#TO{0}:{1}:{2}", AppConsts.GeneralSchemeId, modelItem.ItemType, modelItem.ItemId);
            var menuItemShowId = new ToolStripMenuItem
            {
                Text = "Скопировать " + identString + " в буфер"
            };
            menuItemShowId.Click += (s, ea) => IdToClipboardCommand(identString);
            strip.Items.Add(menuItemShowId);

            strip.Items.Add("-");

            var menuItemFirstInOrder = new ToolStripMenuItem
            {
                Text = "Линию на передний план"
            };
            menuItemFirstInOrder.Click += (s, ea) => MoveToFirstCommand(view);
            strip.Items.Add(menuItemFirstInOrder);

            var menuItemLastInOrder = new ToolStripMenuItem
            {
                Text = "Линию на задний план"
            };
            menuItemLastInOrder.Click += (s, ea) => MoveToLastCommand(view);
            strip.Items.Add(menuItemLastInOrder);

            var menuItemReverse = new ToolStripMenuItem
            {
                Text = "Поменять направление связи"
            };
            menuItemReverse.Click += (s, ea) =>
            {
                // The old to-port is held in a local because ToPort is overwritten first.
                var oldToPort = ToPort;
                ToPort = FromPort;
                FromPort = oldToPort;
            };
            strip.Items.Add(menuItemReverse);

            if (strip.Items.Count == 0)
                return null;
            if (docView != null)
            {
                // While the menu is open, the link is the view's current highlight; closing the
                // menu clears it.
                strip.Opened += (s, e) => docView.CurrentHighlit = this;
                strip.Closed += (s, e) => docView.CurrentHighlit = null;
            }
            return strip;
        }

        public void PropertiesCommand()
        {
            LinePropsForm.Execute(this);
        }

        public void ShowLinkageCommand()
        {
            AppInfrastructure.Instance.DocView.ShowConductingLinkage(this);
        }

        private void IdToClipboardCommand(string identString)
        {
            Clipboard.SetData(DataFormats.Text, identString);
        }

        private void MoveToFirstCommand(GoView view)
        {
            view.Document.LinksLayer.MoveBefore(null, this);
        }

        private void MoveToLastCommand(GoView view)
        {
            view.Document.LinksLayer.MoveAfter(null, this);
        }

        public void DeleteCommand(GoView view)
        {
            view.EditDelete();
        }

        public void InsertPointCommand(GoView view)
        {
            PointF docPoint = view.LastInput.DocPoint;
            GoStroke realLink = this.RealLink;
            int segmentNearPoint = realLink.GetSegmentNearPoint(docPoint);
            // On strokes of more than 3 points, the segment is clamped to 1..PointsCount-3 so the
            // end segments are left alone. With 6 points, segment 0 becomes 1 and segment 4
            // becomes 3.
            if (realLink.PointsCount > 3)
            {
                if (segmentNearPoint < 1)
                    segmentNearPoint = 1;
                else if (segmentNearPoint >= realLink.PointsCount - 2)
                    segmentNearPoint = realLink.PointsCount - 3;
            }
            PointF nearestPoint;
            if (!GoStroke.NearestPointOnLine(realLink.GetPoint(segmentNearPoint),
                realLink.GetPoint(segmentNearPoint + 1), docPoint, out nearestPoint))
                return;
            view.StartTransaction();
            realLink.InsertPoint(segmentNearPoint + 1, nearestPoint);
            // Orthogonal links get a second, coincident point at the same index. Nothing is
            // inserted if NearestPointOnLine fails.
            if (Orthogonal)
                realLink.InsertPoint(segmentNearPoint + 1, nearestPoint);
            realLink.AddSelectionHandles(view.Selection, this);
            view.FinishTransaction("inserted point into link stroke");
        }

        private bool CanRemovePoint()
        {
            // An orthogonal removal drops two points, so it needs more than 6; other links need
            // more than 2.
            return RealLink.PointsCount > (Orthogonal ? 6 : 2);
        }

        public void RemoveSegmentCommand(GoView view)
        {
            if (!CanRemovePoint())
                return;
            PointF docPoint = view.LastInput.DocPoint;
            GoStroke realLink = this.RealLink;
            int segmentNearPoint = realLink.GetSegmentNearPoint(docPoint);
            view.StartTransaction();
            if (Orthogonal)
            {
                // The index is clamped to 2..PointsCount-5, and the points at that index and the
                // next are removed. The point now at the index is then aligned with point1: if the
                // removed segment was vertical (equal X) it copies point1's Y, otherwise point1's
                // X. With 8 points, segment 6 clamps to 3, points 3 and 4 are removed and the old
                // point 5 is adjusted.
                segmentNearPoint = Math.Max(segmentNearPoint, 2);
                segmentNearPoint = Math.Min(segmentNearPoint, RealLink.PointsCount - 5);
                PointF point1 = realLink.GetPoint(segmentNearPoint);
                PointF point2 = realLink.GetPoint(segmentNearPoint + 1);
                realLink.RemovePoint(segmentNearPoint);
                realLink.RemovePoint(segmentNearPoint);
                PointF point = realLink.GetPoint(segmentNearPoint);
                if (point1.X == point2.X)
                    point.Y = point1.Y;
                else
                    point.X = point1.X;
                realLink.SetPoint(segmentNearPoint, point);
            }
            else
            {
                // The lower bound is 1, or 2 when the from-port has a spot. The upper bound is
                // PointsCount-2, or PointsCount-3 when the to-port has a spot. This keeps the end
                // points, and a spot-set neighbour point, in place.
                segmentNearPoint = Math.Max(segmentNearPoint, 1);
                GoPort port = FromPort as GoPort;
                if (port != null && port.FromSpot != GoObject.NoSpot)
                    segmentNearPoint = Math.Max(segmentNearPoint, 2);
                segmentNearPoint = Math.Min(segmentNearPoint, RealLink.PointsCount - 2);
                port = ToPort as GoPort;
                if (port != null && port.ToSpot != GoObject.NoSpot)
                    segmentNearPoint = Math.Min(segmentNearPoint, RealLink.PointsCount - 3);
                realLink.RemovePoint(segmentNearPoint);
            }
            // Handles are rebuilt because the point count has changed.
            realLink.AddSelectionHandles(view.Selection, this);
            view.FinishTransaction("removed point from link stroke");
        }

        #region United link ends

        public void FindUnitedLinkEnds(out IGoPort port1, out IGoPort port2)
        {
            // For a piece of a united link, the ends are those of the whole united link after it
            // is recalculated, not this piece's own ports.
            var united = UnitedLink;
            if (united != null)
            {
                united.EnsureCalculated();
                port1 = united.End1Port;
                port2 = united.End2Port;
                return;
            }
            port1 = FromPort;
            port2 = ToPort;
        }

        public GoObject GetUnitedLinkFarPort(PointF docPoint)
        {
            IGoPort port1;
            IGoPort port2;
            FindUnitedLinkEnds(out port1, out port2);
            var po1 = port1 == null ? null : port1.GoObject;
            var po2 = port2 == null ? null : port2.GoObject;
            if (po2 == null) return po1;
            if (po1 == null) return po2;
            var d1 = Math.Sqrt(Math.Pow(po1.Center.X - docPoint.X, 2) + Math.Pow(po1.Center.Y - docPoint.Y, 2));
            var d2 = Math.Sqrt(Math.Pow(po2.Center.X - docPoint.X, 2) + Math.Pow(po2.Center.Y - docPoint.Y, 2));
            // Returns the end whose center is farther from docPoint; on a tie the first end wins.
            // For example, a docPoint at port1's center gives d1 0, so po2 is returned. If one end
            // is missing, the other end or null is returned.
            return !(d2 > d1) ? po1 : po2;
        }

        #endregion

        #region Overrides of IServerModelItem

        int IServerModelItem.ItemType
        {
            get { return SchemeItemTypeIds.Link; }
        }

        int IServerModelItem.ItemId
        {
            get { return EnsureUnitedGlobalId(); }
        }

        bool IServerModelItem.IsValid()
        {
            // The link is valid as its own server item only when it is not part of a UnitedLink.
            return UnitedLink == null;
        }

        string[] IServerModelItem.GetProperties()
        {
            // Builds key=value strings. n1 is added only for a nonempty name in the link's own
            // roaming data, vl is always added, and fr or to is added when that port has a model
            // identity. For example, an unnamed 10000 V link with only a from identity gives
            // vl=10000 and fr=….
            var list = new List<string>();
            var roaming = _selfRoamingData;
            if (roaming != null && !string.IsNullOrEmpty(roaming.Name))
                list.Add("n1=" + roaming.Name);
            list.Add("vl=" + VoltageInVolts);
            var portId = GetModelPortIdentity(FromPort);
            if (portId != null)
                list.Add("fr=" + portId);
            portId = GetModelPortIdentity(ToPort);
            if (portId != null)
                list.Add("to=" + portId);
            return list.Count == 0 ? null : list.ToArray();
        }

        string IServerModelItem.GetPortAlias(IGoPort port)
        {
            return null;
        }

        #endregion

        public TobDto ToTobDto()
        {
            // Uses only this link's own roaming data and the node ids of its own two ports, even
            // for a piece of a united link.
            var result = new TobDto();
            var roaming = _selfRoamingData;
            if (!string.IsNullOrEmpty(roaming?.Name))
                result.Name = roaming.Name;
            result.Nodes = ToNodeIds(FromPort, ToPort);
            return result;
        }

        #region Implementation of ICimObjectsGenerator

        void ICimObjectsGenerator.GenerateNodes(DbWriter dbWriter, Substation substation)
        {
            // Pieces of a united link generate nothing here. A standalone link passes BaseVoltage,
            // and reading it may run the voltage lookup first.
            if (UnitedLink != null) return;
            dbWriter.GenerateAndAddNodesForLink(substation, this, BaseVoltage, _selfRoamingData, FromPort, ToPort);
        }

        #endregion
    }
}
