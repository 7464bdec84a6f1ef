/*
 * Defines a diagram node for a power source, drawn as a 40×40 lightning shape with a single
 * invisible port. It keeps a name and a voltage given as a Guid or in volts. The voltage is looked
 * up lazily in the application voltage collection, and the result sets the pen and label color.
 * Setting the name or either voltage field calls ProceedDataProps, which updates the text, voltage
 * and colors. The node exports itself three ways: as server-model properties, as a TobDto, and as
 * one Equipment, one Terminal and one ConnectivityNode handed to a DbWriter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AppNs.Io;
using Belbeno.WinForms.Common.TmServices;
using Northwoods.Go;

namespace AppNs.Model.DocObjects
{
    [Serializable]
    public class SourceNode : GoBasicNode, IServerModelItem, INode, IViewObject, IHasConnectivityNode, ICimObjectsGenerator
    {
        /// <summary>
        /// Fixed at construction and cleared only on copy, so a palette template yields ordinary
        /// diagram nodes.
        /// </summary>
        public bool IsPalette { get; private set; }

        public int SchemeItemId { get; set; }

        public bool IsSingleVoltage
        {
            get { return true; }
        }

        string _name;
        private Guid _voltageId;
        private int _voltageInVolts;
        /// <summary>
        /// Records whether ResolveVoltage has run since the last voltage change; both voltage
        /// setters clear it so the next read looks the voltage up again.
        /// </summary>
        private bool _gotVoltage;
        private BaseVoltage _baseVoltage;

        public Guid VoltageId 
        {
            get { return _voltageId; }
            // Clearing the flag does not clear the old volts value. ResolveVoltage tries the Guid
            // first and falls back to volts, so an unknown Guid can still resolve through the
            // stale volts value.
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

        public string TmStatusAdr { get; set; }
        public Guid ConnectivityNodeId { get; set; }
        
        public SourceNode()
            : this(true, false)
        {
        }

        /// <summary>
        /// Passing initialize false skips all styling, so the caller must call Initialize before
        /// the node is shown. Only palette nodes are copyable.
        /// </summary>
        public SourceNode(bool initialize, bool isPalette)
        {
            IsPalette = isPalette;
            if (initialize)
            {
                Initialize();
            }
        }

        public void Initialize()
        {
            this.Copyable = IsPalette;
            this.Resizable = false;
            this.PickableBackground = true;
            ResolveColors(true);
        }

        /// <summary>
        /// Assigns an id only once, and only when the node is in a Doc; outside a document it
        /// returns 0. Doc pre-increments its counter, so a fresh document hands out 502 first.
        /// </summary>
        public int EnsureGlobalId()
        {
            if (SchemeItemId == 0)
            {
                var doc = this.Document as Doc;
                if (doc != null)
                {
                    SchemeItemId = doc.GetNextGlobalId();
                }
            }
            return SchemeItemId;
        }

        public void ProceedDataProps()
        {
            // Setters called while Initializing is true only store the value; text and colors are
            // not refreshed until a later call.
            if (Initializing)
            {
                return;
            }
            ProceedDataPropsCore();
            this.InvalidateViews();
        }

        public void ProceedDataPropsCore()
        {
            this.Text = Name;
            ResolveVoltage();
            ResolveColors(false);
        }

        /// <summary>
        /// Guid lookup wins over volts. Example: an unknown Guid with 10000 volts that matches
        /// resolves to that voltage, and both fields are rewritten to its Id and VoltageInVolts.
        /// </summary>
        private void ResolveVoltage()
        {
            if (_gotVoltage)
            {
                return;
            }

            // The flag is set before the lookup, so a failed lookup is not retried until a setter
            // clears the flag again.
            _gotVoltage = true;
            _baseVoltage = AppInfrastructure.Instance.VoltageCollection.Find(_voltageId)
                           ?? AppInfrastructure.Instance.VoltageCollection.Find(_voltageInVolts);
            if (_baseVoltage != null)
            {
                _voltageId = _baseVoltage.Id;
                _voltageInVolts = _baseVoltage.VoltageInVolts;
            }
        }

        /// <summary>
        /// When called from Initialize, no voltage has been resolved yet, so the color is
        /// DocSettings.ForeColor, or black for palette nodes.
        /// </summary>
        private void ResolveColors(bool inCtor)
        {
            var color = _baseVoltage?.Color ?? DocSettings.ForeColor;
            if (IsPalette)
            {
                color = Color.Black;
            }
            Shape.PenColor = color;
            if (this.Label != null)
            {
                this.Label.TextColor = color;
            }
        }

        void IViewObject.RefreshView()
        {
            ProceedDataPropsCore();
        }

        /// <summary>
        /// A copy of a palette node becomes a normal, non-copyable, voltage-colored node.
        /// SchemeItemId is reset on every copy so that EnsureGlobalId gives the copy its own id.
        /// </summary>
        public override GoObject CopyObject(GoCopyDictionary env)
        {
            var result = ((SourceNode)base.CopyObject(env));
            if (result.IsPalette)
            {
                result.IsPalette = false;
                result.Copyable = false;
                result.ResolveColors(true);
            }
            result.SchemeItemId = 0;
            return result;
        }

        protected override GoPort CreatePort()
        {
            return new NodePort();
        }

        protected override GoShape CreateShape(GoPort p)
        {
            var lightning = new GoDrawing(GoFigure.Lightning)
            {
                Selectable = false,
                Size = new SizeF(40, 40)
            };
            lightning.PenWidth = 2;
            lightning.PenColor = DocSettings.ForeColor;
            return lightning;
        }

        public override ContextMenuStrip GetContextMenuStrip(GoView view)
        {
            var strip = new ContextMenuStrip();
            IServerModelItem modelItem = this;
            // Reading ItemId here calls EnsureGlobalId, so opening the menu may assign the node
            // its id.
            string identString = string.Format("#TO{0}:{1}:{2}", AppConsts.GeneralSchemeId, modelItem.ItemType, modelItem.ItemId);
            var itemIdToClipboard = new ToolStripMenuItem
            {
                Text = "Скопировать " + identString + " в буфер"
            };
            itemIdToClipboard.Click += (s, ea) => IdToClipboardCommand(identString);
            strip.Items.Add(itemIdToClipboard);
            if (strip.Items.Count > 0)
            {
                return strip;
            }
            return null;
        }

        private void IdToClipboardCommand(string identString)
        {
            Clipboard.SetData(DataFormats.Text, identString);
        }

        #region IServerModelItem

        int IServerModelItem.ItemType
        {
            get { return SchemeItemTypeIds.Source; }
        }

        /// <summary>
        /// Reading the id has a side effect: it assigns one on first use.
        /// </summary>
        int IServerModelItem.ItemId
        {
            get
            {
                return EnsureGlobalId();
            }
        }

        bool IServerModelItem.IsValid()
        {
            return true;
        }

        /// <summary>
        /// "vl" and "#TC" are always written, even when TmStatusAdr is null. Example: Name "A",
        /// 110000 V, no address and no links give ["n1=A", "vl=110000", "#TC="].
        /// </summary>
        string[] IServerModelItem.GetProperties()
        {
            var result = new List<string>();

            if (!string.IsNullOrEmpty(Name))
            {
                result.Add("n1=" + Name);
            }

            result.Add("vl=" + VoltageInVolts);

            result.Add("#TC=" + TmStatusAdr);
            
            var links = Utils.ToServerModelValue(this.Links);
            if (links.Count > 0)
            {
                result.Add("links=" + string.Join(",", links));
            }
            if (result.Count > 0)
            {
                return result.ToArray();
            }
            return null;
        }

        string IServerModelItem.GetPortAlias(IGoPort port)
        {
            return null;
        }

        #endregion

        public TobDto ToTobDto()
        {
            // Links is set only when there are ids; with no links it keeps its default.
            List<int> linkIds = Utils.ToIds(this.Links);
            TobDto result = new TobDto
            {
                Name = this.Name,
                TmStatusAdr = this.TmStatusAdr,
            };

            if (linkIds.Count > 0)
            {
                result.Links = linkIds.ToArray();
            }
            return result;
        }

        /// <summary>
        /// Builds a single-terminal element. The equipment, then the terminal, then the
        /// connectivity node each get their id before the next object references them. NodeNumber
        /// reuses ItemId, which may assign the node's id here.
        /// </summary>
        void ICimObjectsGenerator.GenerateNodes(DbWriter dbWriter, Substation substation)
        {
            IServerModelItem thisNode = this;

            // substation gen
            var tobEquipment = new Equipment
            {
                ClassInfo = dbWriter.Infr.FindCimClass((int)CimClassId.ConductingEquipment),
                ProceedType = EquipmentProceedType.RealConductingEquipment,
                Name = Name,
                Substation = substation,
                ItemType = thisNode.ItemType,
                ItemId = thisNode.ItemId,
                OriginBaseVoltage = this.BaseVoltage,
                TmLink = TmaStruct.ParseInput(TmaType.GensourcePState, TmStatusAdr)
            };
            tobEquipment.CompleteId();


            // Это оборудование имеет один терминал
            var tobTerminal = new Terminal
            {
                Substation = substation,
                Equipment = tobEquipment,
                SequenceNumber = 1,
                OriginBaseVoltage = this.BaseVoltage,
            };
            tobTerminal.CompleteClassInfo(dbWriter.Infr);
            tobTerminal.CompleteId();

            ConnectivityNode connectivityNode = new ConnectivityNode
            {
                Substation = substation,
                NodeNumber = thisNode.ItemId,
                Terminals = { tobTerminal },
                MainTerminal = tobTerminal,
                BaseVoltage = this.BaseVoltage
            };
            connectivityNode.CompleteClassInfo(dbWriter.Infr);
            connectivityNode.CompleteId();
            tobTerminal.OriginalConnectivityNode = connectivityNode;
            
            tobEquipment.Terminals = new Terminal[] { tobTerminal };
            // Stored on the node through IHasConnectivityNode, so the generated connectivity node
            // can be found after generation.
            ConnectivityNodeId = connectivityNode.Id;

            dbWriter.TakeNode(tobEquipment, false);
            dbWriter.TakeNode(tobTerminal, false);
            // Only the connectivity node is passed with true; the equipment and terminal are
            // passed with false.
            dbWriter.TakeNode(connectivityNode, true);
        }

        /// <summary>
        /// Port with no visible style and no fixed link spot; it is the only port CreatePort gives
        /// the node.
        /// </summary>
        [Serializable]
        public class NodePort : GoPort, INodePort
        {
            public NodePort()
            {
                this.Selectable = false;
                this.AutoRescales = false;
                this.Style = GoPortStyle.None;
                this.Size = new SizeF(7, 7);
                this.FromSpot = GoObject.NoSpot;
                this.ToSpot = GoObject.NoSpot;
            }

            public SourceNode Node { get { return (SourceNode)base.Node; } }

            #region INodePort

            INode INodePort.Node { get { return (INode)base.Node; } }

            /// <summary>
            /// Returns the stored volts as they are, without running ResolveVoltage.
            /// </summary>
            public int GetVoltageInVolts()
            {
                return Node.VoltageInVolts;
            }

            #endregion

            /// <summary>
            /// A link to another INodePort must also pass IsValidLinkWith. Targets of other port
            /// types are judged by the base check alone.
            /// </summary>
            public override bool IsValidLink(IGoPort toPort)
            {
                var port = toPort as INodePort;
                if (port != null && !this.IsValidLinkWith(port))
                {
                    return false;
                }
                return base.IsValidLink(toPort);
            }
        }
    }
}
