using Northwoods.Go;
using System;
using System.Drawing;
using System.Linq;

namespace AppNs.Model.DocObjects
{
    [Serializable]
    public class PinNode : GoNode, INode
    {
        #region Fields

        // Backing fields for data properties
        private string _name;                // user-assigned name
        private Guid _voltageId;             // cached voltage Id
        private int _voltageInVolts;         // cached voltage in volts
        private bool _gotVoltage;            // caching flag for _baseVoltage
        private BaseVoltage _baseVoltage;    // resolved from voltageId or voltage in volts

		private Port _port1;
		private Port _port2;

		#endregion

		#region Properties (data & structural)

		/// <summary>
		/// Indicates if the node is in a palette context (no direct editing).
		/// </summary>
		public bool IsPalette
        {
            get; private set;
        }

        /// <summary>
        /// Unique ID of the node in the scheme DB; 0 if not yet saved to DB.
        /// </summary>
        public int SchemeItemId
        {
            get; set;
        }

        /// <summary>
        /// A PinNode has only one voltage context, so we always return true.
        /// </summary>
        public bool IsSingleVoltage => true;

        /// <summary>
        /// The unique voltage ID. When set, resets _gotVoltage so we lazily resolve _baseVoltage again.
        /// </summary>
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

        /// <summary>
        /// The numeric voltage in volts. When set, resets _gotVoltage so we lazily resolve _baseVoltage again.
        /// </summary>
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

        /// <summary>
        /// Calls ResolveVoltage() to ensure we actually find a matching BaseVoltage and update Id/InVolt.
        /// Then returns _baseVoltage.
        /// </summary>
        public BaseVoltage BaseVoltage
        {
            get { ResolveVoltage(); return _baseVoltage; }
        }

        //Name
        public string Name
        {
            get { return _name; }
            set
            {
                _name = value;
                ProceedDataProps();
            }
        }

        public Port Port1
        {
            get { return _port1; }
        }

        public Port Port2
        {
            get { return _port2; }
        }

		public float Port1LinkDir
		{
            get { return _port1.LinkDir; }
            set { _port1.LinkDir = value; }
        }

        public float Port2LinkDir
        {
            get { return _port2.LinkDir; }
            set { _port2.LinkDir = value; }
        }

		#endregion

		public PinNode() : this(true, false) { }

        
		private readonly SizeF _size = new SizeF(16, 16);


		public PinNode(bool initialize, bool isPalette) 
        {
            IsPalette = isPalette;

            // Without Initialize the ports are null, and Port1LinkDir, Port2LinkDir and
            // OnSmartRemoving cannot be used.
            if (initialize)
                Initialize();
        }

		public void Initialize()
		{
			// Only palette nodes can be copied.
			Copyable = IsPalette;
			Resizable = false;
			PickableBackground = true;

			// The two ports sit at the same centre and differ only in link direction, 270 against
			// 90.
			_port1 = new Port() { LinkDir = 270 };
			Add(_port1);
			_port2 = new Port() { LinkDir = 90 };
			Add(_port2);

			_port1.SetSpotLocation(GoObject.Middle, this, GoObject.Middle);
			_port2.SetSpotLocation(GoObject.Middle, this, GoObject.Middle);
		}

		public override GoObject CopyObject(GoCopyDictionary env)
		{
			var copy = (PinNode)base.CopyObject(env);
			// A node dropped from the palette becomes an ordinary scheme node that cannot be
			// copied again.
			if (copy.IsPalette)
			{
				copy.IsPalette = false;
				copy.Copyable = false;
			}

			// A copy always starts unsaved so that EnsureGlobalId gives it its own Id.
			copy.SchemeItemId = 0;
			return copy;
		}

		protected override void CopyChildren(GoGroup newgroup, GoCopyDictionary env)
		{
			base.CopyChildren(newgroup, env);
			var copy = (PinNode)newgroup;

			// Remap the port fields to the copied ports; otherwise the copy's Port1 and Port2
			// would still refer to the original node's ports.
			copy._port1 = (Port)env[_port1];
			copy._port2 = (Port)env[_port2];
		}

		protected override RectangleF ComputeBounds()
		{
			// Bounds are fixed at 16x16 from Position, whatever the children's bounds are.
			return new RectangleF(Position, _size);
		}

		public override PointF Location
		{
			// Location is the centre, so placing the node at a point centres the pin on it.
			get { return Center; }
			set { Center = value; }
		}

		#region GUID & SCHEME ID HELPERS

		/// <summary>
		/// Ensures we have a valid SchemeItemId. If the node is in a doc and still 0, assign next global ID.
		/// Returns the current or newly assigned ID.
		/// </summary>
		public int EnsureGlobalId()
        {
            if (SchemeItemId == 0)
            {
                var doc = Document as Doc;
                if (doc != null)
                {
                    // Outside a Doc no Id is assigned and 0 is returned.
                    SchemeItemId = doc.GetNextGlobalId();
                }
            }
            return SchemeItemId;
        }

        #endregion

        #region Data Handling & CACHING

        /// <summary>
        /// Called after changing any major data property (Name, VoltageId, VoltageInVolts).
        /// Resolves the voltage if needed, then re-draws.
        /// </summary>
        public void ProceedDataProps()
        {
            // While initializing, nothing is resolved or redrawn. The voltage is resolved on the
            // next read of BaseVoltage or the next data change.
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
        }

        /// <summary>
        /// Lazy-retrieve the matching BaseVoltage once, if not already cached.
        /// Tries direct Id first, then fallback to voltageInVolts.
        /// If found, we store it in _baseVoltage and update voltageId & voltageInVolts to match actual BaseVoltage.
        /// </summary>
        private void ResolveVoltage()
        {
            if (_gotVoltage)
                return;

            // The flag is set before the lookup, so a failed lookup is not retried until VoltageId
            // or VoltageInVolts is set again.
            _gotVoltage = true;
            // The Id takes priority. If it matches, any typed volts are replaced by that voltage's
            // volts, e.g. an Id for a 110000 V level with 35000 typed ends up as 110000.
            _baseVoltage = AppInfrastructure.Instance.VoltageCollection.Find(_voltageId) // Try by Guid 'Id'
                           ?? AppInfrastructure.Instance.VoltageCollection.Find(_voltageInVolts); // fallback by voltage in Volts

            // If still null, keep the current values
            if (_baseVoltage == null)
                return;

            // Update the properties in case user typed a different numeric.
            _voltageId = _baseVoltage.Id;
            _voltageInVolts = _baseVoltage.VoltageInVolts;
        }

        #endregion

        #region INode HELPER METHODS (OnSmartRemoving)

        /// <summary>
        /// Called by smart-remove approach: if node has links on both ports, unify them directly.
        /// </summary>
        public void OnSmartRemoving()
        {
            // Each port holds at most one link, so the first link is the only link.
            IGoLink link1 = _port1.Links.FirstOrDefault();
            IGoLink link2 = _port2.Links.FirstOrDefault();

            // With links on both ports, A–link1–pin–link2–B becomes A–link1–B. With fewer than two
            // links nothing is changed.
            if (link1 != null && link2 != null)
            {
                IGoPort newport = link2.GetOtherPort(_port2);
                if (link1.ToPort == _port1)
                {
                    link1.ToPort = newport;
                }
                else if (link1.FromPort == _port1)
                {
                    link1.FromPort = newport;
                }

                // Unlink only after link1 has been moved to the far port, because that port is
                // read from link2.
                link2.Unlink();
            }
        }

        #endregion

        #region PAINT

        public override void Paint(Graphics g, GoView view)
        {
            RectangleF shrinkedBounds = Bounds;
            // The 16x16 bounds lose 4.5 on each side, leaving a centred 7x7 square for the cross.
            shrinkedBounds.Inflate(-4.5f, -4.5f);

            // Use the voltage’s ThinPen if resolved, otherwise fallback to DocSettings
            Pen pen = _baseVoltage != null ? _baseVoltage.ThinPen : DocSettings.ForeThinPen;

            // Use a black pen if node is in a palette context
            if (IsPalette)
                pen = new Pen(Color.Black, 2);

            // Draw the X shape with two lines:
            // top-left → bottom-right
            g.DrawLine(pen,
                       shrinkedBounds.Left, shrinkedBounds.Top,
                       shrinkedBounds.Right, shrinkedBounds.Bottom);
            // bottom-left → top-right
            g.DrawLine(pen,
                       shrinkedBounds.Left, shrinkedBounds.Bottom,
                       shrinkedBounds.Right, shrinkedBounds.Top);
            if (IsPalette)
                pen.Dispose();

            base.Paint(g, view);
        }

		#endregion

		#region Nested Port Class (INodePort)

		/// <summary>
		/// Each PinNode has two ports: Port1, Port2. Each can hold at most 1 link => (IsValidSingleLink=true).
		/// </summary>
		[Serializable]
		public class Port : GoPort, INodePort
        {
            public float LinkDir
            {
                get; set;
            }

            public Port()
            {
                Selectable = false; // user can’t click on port
                AutoRescales = false; // no needs to scale ports
                Size = new SizeF(6, 6);
                Style = GoPortStyle.None; // don't draw port
                FromSpot = GoObject.Middle;
                ToSpot = GoObject.Middle;

                // Each port can hold exactly 1 link
                IsValidSingleLink = true;
            }

			// Convenient typed property
			public PinNode Node
			{
				get { return (PinNode)base.Node; }
			}


			#region INodePort Interface Implementation

			INode INodePort.Node
			{
				get { return (INode)base.Node; }
			}

			/// <summary>
			/// Always returns the PinNode’s voltage in volts.
			/// </summary>
			public int GetVoltageInVolts()
            {
                // This returns the cached volts, which resolving may have replaced with the
                // matched voltage's value.
                return Node.VoltageInVolts;
            }

			/// <summary>
			/// Always returns the port's linkDir.
			/// </summary>
			public override float GetToLinkDir(IGoLink link)
            {
                // The direction is the same for every link, whichever end it attaches.
                return LinkDir;
            }

            /// <summary>
            /// Always returns the port's linkDir.
            /// </summary>
            public override float GetFromLinkDir(IGoLink link)
            {
                return LinkDir;
            }

            /// <summary>
            /// Checks IsValidLinkWith() for node ports, then base IsValidLink().
            /// </summary>
            public override bool IsValidLink(IGoPort toPort)
            {
                var toNodePort = toPort as INodePort;
				// The extra check runs only against node ports. Other ports go straight to the
				// base rule.
				if (toNodePort != null && !this.IsValidLinkWith(toNodePort))
                    return false;

                return base.IsValidLink(toPort);
            }

            #endregion

            public Port GetOtherPort()
            {
                var node = Node;
                // Any port other than Port1, including Port2, gets Port1.
                if (this != node.Port1)
                    return node.Port1;

                return node.Port2;
            }
		}

		#endregion
	}
}
