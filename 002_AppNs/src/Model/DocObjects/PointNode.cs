/*
 * Defines a small round junction node for the GoDiagram canvas: a filled dot with four side ports,
 * whose color and drawn stubs follow its resolved base voltage. Setting Name, VoltageId or
 * VoltageInVolts clears the voltage cache and, outside initialization, re-resolves the voltage and
 * recolors the dot, while BaseVoltage resolves lazily through the shared voltage collection.
 * Palette templates turn into ordinary, non-copyable nodes with a reset id when copied.
 * OnSmartRemoving merges the links on two opposite ports into one before the node goes. The
 * explicit interface members export the node as server-model properties and as CIM equipment,
 * terminal and connectivity node records.
 */
using Northwoods.Go;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AppNs.Io;

namespace AppNs.Model.DocObjects
{
    [Serializable]
    public class PointNode : GoNode, IServerModelItem, INode, IHasConnectivityNode, ICimObjectsGenerator
    {
        /// <summary>
        /// True for the template shown in a palette; it makes the node copyable and always black,
        /// and CopyObject clears it on the copy.
        /// </summary>
        public bool IsPalette { get; private set; }
        /// <summary>
        /// Global id within the document; 0 means not yet assigned, EnsureGlobalId fills it lazily,
        /// and every copy starts again at 0.
        /// </summary>
        public int SchemeItemId { get; set; }

        /// <summary>
        /// The dot and ports are child objects of this group; CopyChildren must remap these fields,
        /// or a copy would keep pointing at the original's children.
        /// </summary>
        private GoEllipse _dot;
        private GoPort _topPort;
        private GoPort _rightPort;
        private GoPort _bottomPort;
        private GoPort _leftPort;

        public GoPort TopPort => _topPort;
        public GoPort RightPort => _rightPort;
        public GoPort BottomPort => _bottomPort;
        public GoPort LeftPort => _leftPort;

        private readonly SizeF _size = new SizeF(24f, 24f);

        public PointNode() : this(true, false)
        {
        }

        /// <summary>
        /// With initialize false no children are built, and the child fields stay null until
        /// Initialize is called.
        /// </summary>
        public PointNode(bool initialize, bool isPalette)
        {
            IsPalette = isPalette;
            if (initialize)
            {
                Initialize();
            }
        }

        public void Initialize()
        {
            // Initializing is raised while children are added so ProceedDataProps returns early,
            // and the old value is restored rather than forced to false so an outer initialization
            // stays in effect.
            bool oldInitializing = Initializing;
            Initializing = true;
            Copyable = IsPalette;
            Resizable = false;

            _dot = new GoEllipse {Selectable = false};
            Add(_dot);
            // The 24x24 box shrunk by BorderOffset 8 on each side gives an 8x8 dot in the middle;
            // at position (0,0) the dot spans (8,8) to (16,16).
            RectangleF borderBounds = new RectangleF(Position, _size);
            borderBounds.Inflate(-BorderOffset, -BorderOffset);
            _dot.Bounds = borderBounds;

            // Each port's FromSpot and ToSpot equal its own side, so links leave and enter
            // perpendicular to that side of the node.
            _topPort = CreatePort(MiddleTop);
            Add(_topPort);
            _rightPort = CreatePort(MiddleRight);
            Add(_rightPort);
            _bottomPort = CreatePort(MiddleBottom);
            Add(_bottomPort);
            _leftPort = CreatePort(MiddleLeft);
            Add(_leftPort);

            // Pins each 6x6 port by its side-middle spot onto the matching edge midpoint of the
            // node.
            _topPort.SetSpotLocation(MiddleTop, this, MiddleTop);
            _rightPort.SetSpotLocation(MiddleRight, this, MiddleRight);
            _bottomPort.SetSpotLocation(MiddleBottom, this, MiddleBottom);
            _leftPort.SetSpotLocation(MiddleLeft, this, MiddleLeft);

            // Colors come from whatever voltage is already cached, or DocSettings.ForeColor
            // without one; no voltage lookup happens here.
            ResolveColors(true);

            Initializing = oldInitializing;
        }

        protected override RectangleF ComputeBounds()
        {
            return new RectangleF(Position, _size);
        }

        /// <summary>
        /// Location maps to Center, so positioning the node by Location centers it on the point
        /// instead of placing its top-left corner there.
        /// </summary>
        public override PointF Location
        {
            get { return Center; }
            set { Center = value; }
        }

        public bool IsSingleVoltage => true;

        private string _name;
        private Guid _voltageId;
        private int _voltageInVolts;
        /// <summary>
        /// Records whether ResolveVoltage already ran; setting either voltage property clears it so
        /// the next resolution looks the voltage up again.
        /// </summary>
        private bool _gotVoltage = false;
        private BaseVoltage _baseVoltage;

        public Guid VoltageId
        {
            get { return _voltageId; }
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
            get
            {
                // Resolves on first read even during initialization, when ProceedDataProps is
                // skipped.
                ResolveVoltage();
                return _baseVoltage;
            }
        }

        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                ProceedDataProps();
            }
        }

        public Guid ConnectivityNodeId { get; set; }

        /// <summary>
        /// Returns a non-zero id as is; otherwise takes the next id from the owning Doc. Outside a
        /// Doc it returns 0 and stores nothing, so a later call can still assign one.
        /// </summary>
        public int EnsureGlobalId()
        {
            if (SchemeItemId == 0 && this.Document is Doc doc)
            {
                SchemeItemId = doc.GetNextGlobalId();
            }

            return SchemeItemId;
        }

        /// <summary>
        /// Skipped while Initializing; otherwise re-resolves the voltage, recolors the dot and
        /// invalidates views so the new color gets painted.
        /// </summary>
        public void ProceedDataProps()
        {
            if (Initializing)
            {
                return;
            }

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
            if (_gotVoltage)
            {
                return;
            }

            // The flag is set before the lookup, so a failed lookup is not retried until a voltage
            // property changes again.
            _gotVoltage = true;
            // The id wins and volts are the fallback: an unknown id with 110000 volts resolves by
            // volts, and both fields are then overwritten from the found voltage.
            _baseVoltage = AppInfrastructure.Instance.VoltageCollection.Find(_voltageId) ?? AppInfrastructure.Instance.VoltageCollection.Find(_voltageInVolts);
            if (_baseVoltage == null)
            {
                // Without a match both keys keep the values they were given and _baseVoltage stays
                // null.
                return;
            }

            _voltageId = _baseVoltage.Id;
            _voltageInVolts = _baseVoltage.VoltageInVolts;
        }

        private void ResolveColors(bool inCtor)
        {
            // Palette nodes are always black; other nodes use the voltage color, or the document
            // fore color when none is resolved. Pen and brush share the color so the dot is filled
            // solid.
            Color penColor = _baseVoltage?.Color ?? DocSettings.ForeColor;
            if (IsPalette)
            {
                penColor = Color.Black;
            }

            _dot.PenColor = penColor;
            _dot.BrushColor = penColor;
        }

        /// <summary>
        /// Copying a palette node yields a regular node that is neither palette nor copyable and is
        /// recolored. SchemeItemId is reset so the copy receives its own id through EnsureGlobalId.
        /// </summary>
        public override GoObject CopyObject(GoCopyDictionary env)
        {
            PointNode pointNode = (PointNode) base.CopyObject(env);
            if (pointNode.IsPalette)
            {
                pointNode.IsPalette = false;
                pointNode.Copyable = false;
                pointNode.ResolveColors(true);
            }

            pointNode.SchemeItemId = 0;

            return pointNode;
        }

        protected override void CopyChildren(GoGroup newgroup, GoCopyDictionary env)
        {
            base.CopyChildren(newgroup, env);

            PointNode pointNode = (PointNode) newgroup;
            // env maps each original child to its copy; these lookups rebind the copy's fields to
            // its own children.
            pointNode._dot = (GoEllipse) env[_dot];
            pointNode._topPort = (GoPort) env[_topPort];
            pointNode._rightPort = (GoPort) env[_rightPort];
            pointNode._bottomPort = (GoPort) env[_bottomPort];
            pointNode._leftPort = (GoPort) env[_leftPort];
        }

        private Port CreatePort(int spot)
        {
            return new Port {FromSpot = spot, ToSpot = spot};
        }

        /// <summary>
        /// Draws a stub from the center to each edge whose port has links, with the voltage pen or
        /// the document fore pen, before the base paints the dot over the stubs. This joins links
        /// ending at the edge ports visually to the dot.
        /// </summary>
        public override void Paint(Graphics g, GoView view)
        {
            Pen pen = _baseVoltage != null ? _baseVoltage.Pen : DocSettings.ForePen;

            if (_topPort.LinksCount > 0)
            {
                g.DrawLine(pen, new PointF(Center.X, Top), Center);
            }

            if (_bottomPort.LinksCount > 0)
            {
                g.DrawLine(pen, new PointF(Center.X, Bottom), Center);
            }

            if (_leftPort.LinksCount > 0)
            {
                g.DrawLine(pen, new PointF(Left, Center.Y), Center);
            }

            if (_rightPort.LinksCount > 0)
            {
                g.DrawLine(pen, new PointF(Right, Center.Y), Center);
            }

            base.Paint(g, view);
        }

        public override void Changing(int subhint)
        {
            base.Changing(subhint);
        }

        public override void Changed(int subhint, int oldI, object oldVal, RectangleF oldRect, int newI, object newVal, RectangleF newRect)
        {
            base.Changed(subhint, oldI, oldVal, oldRect, newI, newVal, newRect);
        }

        /// <summary>
        /// If both top and bottom ports have a link, merges them into one link through this node's
        /// position; otherwise tries the same with left and right. Only the first link of each port
        /// is used, and nothing changes when neither pair has two links. Document must be a Doc.
        /// </summary>
        public void OnSmartRemoving()
        {
            var doc = (Doc)Document;

            if (_topPort != null && _bottomPort != null)
            {
                IGoLink topLink = _topPort.Links.First;
                IGoLink bottomLink = _bottomPort.Links.First;
                if (topLink != null && bottomLink != null)
                {
                    // The incoming top link survives and takes the bottom link's far end before
                    // the bottom link goes. Otherwise the top link leaves here, and the bottom link
                    // survives and takes the top link's far end.
                    if (topLink.ToPort == _topPort)
                    {
                        // The incoming top link is redirected to the bottom link's far port,
                        // bridging over this node.
                        topLink.ToPort = bottomLink.GetOtherPort(_bottomPort);

                        ((LinkBase) bottomLink.GoObject).RemoveThis(true);
                        doc.UpdateUnitedLink(topLink.GoObject as LinkBase);
                        return;
                    }

                    // Here the top link starts at this node, so its far end is ToPort; whichever
                    // end of the bottom link sits on this node is moved there.
                    if (topLink.FromPort == _topPort)
                    {
                        if (bottomLink.ToPort == _bottomPort)
                        {
                            bottomLink.ToPort = topLink.ToPort;
                        }
                        else
                        {
                            bottomLink.FromPort = topLink.ToPort;
                        }

                        ((LinkBase) topLink.GoObject).RemoveThis(true);
                        // UpdateUnitedLink runs on the surviving link only after the other link is
                        // removed.
                        doc.UpdateUnitedLink(bottomLink.GoObject as LinkBase);
                        return;
                    }
                }
            }

            // Reached only when the vertical pair did not merge; the horizontal pair follows the
            // same rules with left in the role of top.
            if (_leftPort != null && _rightPort != null)
            {
                IGoLink leftLink = _leftPort.Links.First;
                IGoLink rightLink = _rightPort.Links.First;
                if (leftLink != null && rightLink != null)
                {
                    if (leftLink.ToPort == _leftPort)
                    {
                        leftLink.ToPort = rightLink.GetOtherPort(_rightPort);

                        ((LinkBase) rightLink.GoObject).RemoveThis(true);
                        doc.UpdateUnitedLink(leftLink.GoObject as LinkBase);
                        return;
                    }

                    if (leftLink.FromPort == _leftPort)
                    {
                        if (rightLink.ToPort == _rightPort)
                        {
                            rightLink.ToPort = leftLink.ToPort;
                        }
                        else
                        {
                            rightLink.FromPort = leftLink.ToPort;
                        }

                        ((LinkBase) leftLink.GoObject).RemoveThis(true);
                        doc.UpdateUnitedLink(rightLink.GoObject as LinkBase);
                        return;
                    }
                }
            }
        }

        protected override void OnLayerChanged(GoLayer oldlayer, GoLayer newlayer, GoObject mainObject)
        {
            if (!AppInfrastructure.InUserMode)
            {
                return;
            }

            if (oldlayer == null && newlayer != null && newlayer.Document is Doc)
            {
                return;
            }

            if (newlayer == null && oldlayer != null)
            {
                if (oldlayer.Document is Doc)
                {
                }
            }
        }

        public override ContextMenuStrip GetContextMenuStrip(GoView view)
        {
            var contextMenuStrip = new ContextMenuStrip();

            IServerModelItem modelItem = this;
            // Identifier of the form #TO<scheme id>:<item type>:<item id>; reading ItemId assigns
            // a global id if the node has none yet.
            var identString = $"#TO{AppConsts.GeneralSchemeId}:{modelItem.ItemType}:{modelItem.ItemId}";
            var itemIdToClipboard = new ToolStripMenuItem
            {
                Text = "Скопировать " + identString + " в буфер"
            };
            itemIdToClipboard.Click += (s, ea) => IdToClipboardCommand(identString);
            contextMenuStrip.Items.Add(itemIdToClipboard);

            return contextMenuStrip.Items.Count > 0 ? contextMenuStrip : null;
        }

        private void IdToClipboardCommand(string identString)
        {
            Clipboard.SetData(DataFormats.Text, identString);
        }

        int IServerModelItem.ItemType => SchemeItemTypeIds.PointNode;

        int IServerModelItem.ItemId => EnsureGlobalId();

        bool IServerModelItem.IsValid()
        {
            return true;
        }

        /// <summary>
        /// Properties are key=value strings: n1 only for a non-empty Name, vl always, links only
        /// when present. Name "A" at 110000 volts without links gives ["n1=A", "vl=110000"].
        /// </summary>
        string[] IServerModelItem.GetProperties()
        {
            List<string> result = new List<string>();
            if (!string.IsNullOrEmpty(Name))
            {
                result.Add("n1=" + Name);
            }

            result.Add("vl=" + VoltageInVolts);
            List<string> links = Utils.ToServerModelValue(Links);
            if (links.Count > 0)
            {
                result.Add("links=" + string.Join(",", links));
            }

            return result.Count > 0 ? result.ToArray() : null;
        }

        string IServerModelItem.GetPortAlias(IGoPort port)
        {
            return null;
        }

        /// <summary>
        /// Carries the name plus the ids of attached links; Links stays unset when there are none.
        /// </summary>
        public TobDto ToTobDto()
        {
            var ids = Utils.ToIds(Links);
            TobDto result = new TobDto() {Name = Name};
            if (ids.Count > 0)
            {
                result.Links = ids.ToArray();
            }

            return result;
        }

        /// <summary>
        /// Emits three linked CIM records: a conducting equipment, its single terminal with
        /// sequence number 1, and a connectivity node numbered by the item id whose only and main
        /// terminal is that terminal. All take the resolved BaseVoltage, which may be null.
        /// </summary>
        void ICimObjectsGenerator.GenerateNodes(DbWriter dbWriter, Substation substation)
        {
            IServerModelItem modelItem = this;
            Equipment equipment = new Equipment
            {
                ClassInfo = dbWriter.Infr.FindCimClass((int)CimClassId.ConductingEquipment),
                ProceedType = EquipmentProceedType.RealConductingEquipment,
                Name = Name,
                Substation = substation,
                ItemType = modelItem.ItemType,
                ItemId = modelItem.ItemId,
                OriginBaseVoltage = this.BaseVoltage
            };
            equipment.CompleteId();

            Terminal terminal = new Terminal
            {
                Substation = substation,
                Equipment = equipment,
                SequenceNumber = 1,
                OriginBaseVoltage = this.BaseVoltage
            };
            terminal.CompleteClassInfo(dbWriter.Infr);
            terminal.CompleteId();

            ConnectivityNode connectivityNode = new ConnectivityNode
            {
                Substation = substation,
                NodeNumber = modelItem.ItemId,
                Terminals = {terminal},
                MainTerminal = terminal,
                BaseVoltage = this.BaseVoltage
            };
            connectivityNode.CompleteClassInfo(dbWriter.Infr);
            connectivityNode.CompleteId();

            // Back-references are set once all three objects exist, since each initializer needs
            // the one built before it.
            terminal.OriginalConnectivityNode = connectivityNode;
            equipment.Terminals = new[] {terminal};

            // Stores the generated node id on this diagram node.
            ConnectivityNodeId = connectivityNode.Id;

            // Written in the order equipment, terminal, connectivity node; only the node is passed
            // true.
            dbWriter.TakeNode(equipment, false);
            dbWriter.TakeNode(terminal, false);
            dbWriter.TakeNode(connectivityNode, true);
        }

        /// <summary>
        /// BorderOffset insets the dot inside the 24x24 bounds; PortWidth is the side of the square
        /// ports.
        /// </summary>
        private const float BorderOffset = 8f;
        private const float PortWidth = 6f;

        /// <summary>
        /// Invisible, non-selectable port that accepts links in both directions but at most one
        /// link at a time.
        /// </summary>
        [Serializable]
        public class Port : GoPort, INodePort
        {
            public Port()
            {
                Selectable = false;
                AutoRescales = false;
                Size = new SizeF(PortWidth, PortWidth);
                Style = GoPortStyle.None;
                IsValidFrom = true;
                IsValidTo = true;
                IsValidSingleLink = true;
            }

            /// <summary>
            /// The cast throws InvalidCastException when the owning node is not a PointNode.
            /// </summary>
            public new PointNode Node => (PointNode) base.Node;
            INode INodePort.Node => (INode) base.Node;

            public int GetVoltageInVolts()
            {
                return Node.VoltageInVolts;
            }

            /// <summary>
            /// Rejects a link to another node port when IsValidLinkWith fails; ports that are not
            /// INodePort skip that check. The base GoPort rules, including the single-link limit,
            /// apply afterwards.
            /// </summary>
            public override bool IsValidLink(IGoPort toPort)
            {
                if (toPort is INodePort nodePort && !this.IsValidLinkWith(nodePort))
                {
                    return false;
                }

                return base.IsValidLink(toPort);
            }
        }
    }
}
