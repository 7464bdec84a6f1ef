/*
 * Maps diagram objects to and from XML elements through GoXmlTransformer. On write, each
 * transformer emits a start element and its attributes and body. On read, it allocates an object,
 * consumes its attributes and body, and then finishes the object. Ports are tied together through
 * shared ids: node transformers register their ports with MakeShared, and links look those ids up
 * through FindShared. Objects are allocated with Initializing and, for most types, SuspendsUpdates
 * set, and ConsumeObjectFinish clears them. Each nonzero gid is registered with the reader through
 * RegisterGlobalId.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml;
using Belbeno.Oik.Utils;
using Belbeno.WinForms.Common;
using Northwoods.Go;
using Northwoods.Go.Xml;
using AppNs.Model;
using AppNs.Model.DocObjects;
using static AppNs.Utils;
using NpgsqlTypes;

namespace AppNs.Io
{
	/// <summary>
	/// Binds TransformerType to TObject and writes a start element named ElementName. Its
	/// attribute, body and finish steps are left empty for subclasses to override.
	/// </summary>
	public class XmlTransformerBase<TObject> : GoXmlTransformer
		where TObject : class
	{
		/// <summary>
		/// Keeps the location read in ConsumeAttributes until ConsumeObjectFinish applies it. There
		/// is one value per transformer instance, and each object read overwrites it.
		/// </summary>
		protected PointF MemLocation = PointF.Empty;

		public XmlTransformerBase()
		{
			TransformerType = typeof(TObject);
		}

		/// <summary>
		/// A hard cast, so a base reader of any other type throws InvalidCastException.
		/// </summary>
		public new DocXmlReader Reader => (DocXmlReader)base.Reader;

		public new DocXmlWriter Writer => (DocXmlWriter)base.Writer;

		public override bool GenerateElement(object obj)
		{
			// With no ElementName set, no element is written and false is returned.
			if (null == ElementName)
				return false;
			WriteStartElement(ElementName);
			return true;
		}

		public override void GenerateAttributes(object obj)
		{
		}

		public override void GenerateBody(object obj)
		{
		}

		public override void GenerateElementFinish(object obj)
		{
		}

		public override object Allocate()
		{
			// The default path uses the parameterless constructor; subclasses override it when the
			// object needs constructor flags or setup.
			return Activator.CreateInstance(typeof(TObject));
		}

		protected virtual void GeneratePortElement(GoNode node, string portName, GoPort port)
		{
			// A port with no links gets no element, so on read that port stays unregistered and no
			// link can resolve it.
			if (0 == port.LinksCount)
				return;
			WriteStartElement("p");
			XmlWriter.WriteAttributeString("n", portName);
			XmlWriter.WriteAttributeString("id", Writer.MakeShared(port));
			WriteEndElement();
		}

		protected void GenerateAttributes(LinkRoamingData roamingData)
		{
			if (null == roamingData)
				return;
			// Values equal to the read-side defaults are left out: Power line type, an empty name
			// and a non-positive length. ConsumeAttributes below restores any missing attribute as
			// 0, null or 0.
			if (roamingData.LineType != LineType.Power)
				WriteAttrVal("t", (int)roamingData.LineType);
			if (!string.IsNullOrEmpty(roamingData.Name))
				XmlWriter.WriteAttributeString("name", roamingData.Name);
			if (0 < roamingData.LengthInMeter)
				WriteAttrVal("len", roamingData.LengthInMeter);
		}

		protected void ConsumeAttributes(LinkRoamingData roamingData)
		{
			roamingData.LineType = (LineType)Int32Attr("t", 0);
			roamingData.Name = StringAttr("name", null);
			roamingData.LengthInMeter = Int32Attr("len", 0);
		}
	}

	/// <summary>
	/// Serializes PointNode with up to four ports, written inside a "ports" body under the names
	/// "0" to "3" for top, right, bottom and left.
	/// </summary>
	public class PointNodeTransformer : XmlTransformerBase<PointNode>
	{
		public PointNodeTransformer(string elementName)
		{
			ElementName = elementName ?? "n";
		}

		public override void GenerateAttributes(object obj)
		{
			PointNode node = (PointNode)obj;
			WriteAttrVal("loc", node.Location);
			// The gid written here is read back into SchemeItemId and registered with the reader.
			WriteAttrVal("gid", node.EnsureGlobalId());
			WriteAttrVal("volt", node.VoltageInVolts);
			XmlWriter.WriteAttributeIfCondition("volt_id", node.VoltageId, true);
			XmlWriter.WriteAttributeString("name", node.Name);
			XmlWriter.WriteAttributeIfCondition("cn_id", node.ConnectivityNodeId, true);
		}

		public override void GenerateBody(object obj)
		{
			PointNode node = (PointNode)obj;
			WriteStartElement("ports");
			GeneratePortElement(node, "0", node.TopPort);
			GeneratePortElement(node, "1", node.RightPort);
			GeneratePortElement(node, "2", node.BottomPort);
			GeneratePortElement(node, "3", node.LeftPort);
			WriteEndElement();
		}

		public override object Allocate()
		{
			// Both flags stay set while attributes and body are read, and ConsumeObjectFinish
			// clears them.
			var rv = new PointNode(false, false) { Initializing = true, SuspendsUpdates = true };
			rv.Initialize();
			return rv;
		}

		public override void ConsumeAttributes(object obj)
		{
			PointNode node = (PointNode)obj;
			// Location is only stored here; it is applied in ConsumeObjectFinish after
			// Initializing is cleared.
			MemLocation = PointFAttr("loc", PointF.Empty);
			int id = Int32Attr("gid", 0);
			// A gid of 0 counts as absent: SchemeItemId is left unchanged and nothing is
			// registered.
			if (0 != id)
			{
				node.SchemeItemId = id;
				Reader.RegisterGlobalId(id);
			}
			node.Name = StringAttr("name", null);
			node.VoltageInVolts = Int32Attr("volt", 0);
			node.VoltageId = ConvertUtils.ParseGuid(StringAttr("volt_id", null));
			node.ConnectivityNodeId = ConvertUtils.ParseGuid(StringAttr("cn_id", null));
		}

		public override void ConsumeObjectFinish(object obj)
		{
			PointNode node = (PointNode)obj;
			// Order: data props first, then Initializing is cleared, then Location is set, and
			// updates resume last.
			node.ProceedDataPropsCore();
			node.Initializing = false;
			node.Location = MemLocation;
			node.SuspendsUpdates = false;
		}

		public override void ConsumeBody(object obj)
		{
			PointNode node = (PointNode)obj;
			var xr = XmlReader;
			if (xr.IsEmptyElement)
				return;
			// Records the depth of the node element and reads until the end element at that same
			// depth. Only "ports" children are handled. An empty element returns early because no
			// end element follows it.
			var depth = xr.Depth;
			while (xr.Read())
			{
				if (XmlNodeType.Element == xr.NodeType)
				{
					if (xr.LocalName.Equals("ports"))
						ConsumePortsElement(node);
				}
				else if (XmlNodeType.EndElement == xr.NodeType)
				{
					if (xr.Depth == depth)
						break;
				}
			}
		}

		private void ConsumePortsElement(PointNode node)
		{
			var xr = XmlReader;
			if (xr.IsEmptyElement)
				return;
			// Uses the same depth-bounded loop as ConsumeBody; only "p" children are consumed.
			var depth = xr.Depth;
			while (xr.Read())
			{
				if (XmlNodeType.Element == xr.NodeType)
				{
					if (xr.LocalName.Equals("p"))
						ConsumePortElement(node);
				}
				else if (XmlNodeType.EndElement == xr.NodeType)
				{
					if (xr.Depth == depth)
						break;
				}
			}
		}

		private void ConsumePortElement(PointNode node)
		{
			string portName = StringAttr("n", null);
			GoPort port = null;
			// Maps "0" to "3" to a port. An unknown name, or a missing id, leaves the port
			// unregistered.
			switch (portName)
			{
				case "0":
					port = node.TopPort;
					break;
				case "1":
					port = node.RightPort;
					break;
				case "2":
					port = node.BottomPort;
					break;
				case "3":
					port = node.LeftPort;
					break;
			}
			if (null == port)
				return;
			string id = StringAttr("id", null);
			if (null == id)
				return;
			// Registers the id with this port so that a later link's "fr" or "to" can resolve it.
			Reader.MakeShared(id, port);
		}
	}

	/// <summary>
	/// Unlike PointNode, both ports are always written as the attributes p1 and p2, whether or not
	/// they are linked.
	/// </summary>
	public class PinNodeTransformer : XmlTransformerBase<PinNode>
	{
		public PinNodeTransformer(string elementName)
		{
			ElementName = elementName ?? "pin";
		}

		public override void GenerateAttributes(object obj)
		{
			PinNode node = (PinNode)obj;
			WriteAttrVal("loc", node.Location);
			WriteAttrVal("gid", node.EnsureGlobalId());
			WriteAttrVal("volt", node.VoltageInVolts);
			XmlWriter.WriteAttributeIfCondition("volt_id", node.VoltageId, true);
			XmlWriter.WriteAttributeString("name", node.Name);
			XmlWriter.WriteAttributeString("p1", Writer.MakeShared(node.Port1));
			XmlWriter.WriteAttributeString("p2", Writer.MakeShared(node.Port2));
			WriteAttrVal("dir1", node.Port1LinkDir);
			WriteAttrVal("dir2", node.Port2LinkDir);
		}

		public override object Allocate()
		{
			var rv = new PinNode(false,false) { Initializing = true, SuspendsUpdates = true };
			rv.Initialize();
			return rv;
		}

		public override void ConsumeAttributes(object obj)
		{
			PinNode node = (PinNode)obj;
			MemLocation = PointFAttr("loc", PointF.Empty);
			int id = Int32Attr("gid", 0);
			if (0 != id)
			{
				node.SchemeItemId = id;
				Reader.RegisterGlobalId(id);
			}
			node.Name = StringAttr("name", null);
			node.VoltageInVolts = Int32Attr("volt", 0);
			node.VoltageId = ConvertUtils.ParseGuid(StringAttr("volt_id", null));
			string idString = StringAttr("p1", null);
			if (null != idString)
				Reader.MakeShared(idString, node.Port1);
			idString = StringAttr("p2", null);
			if (null != idString)
				Reader.MakeShared(idString, node.Port2);
			// When these attributes are missing, the defaults are 270 for Port1 and 90 for Port2.
			node.Port1LinkDir = SingleAttr("dir1", 270f);
			node.Port2LinkDir = SingleAttr("dir2", 90f);
		}

		public override void ConsumeObjectFinish(object obj)
		{
			PinNode node = (PinNode)obj;
			node.ProceedDataPropsCore();
			node.Initializing = false;
			node.Location = MemLocation;
			node.SuspendsUpdates = false;
		}
	}

	/// <summary>
	/// A single port is written as the "port" attribute, together with the status address tmAdr.
	/// </summary>
	public class SourceNodeTransformer : XmlTransformerBase<SourceNode>
	{
		public SourceNodeTransformer(string elementName)
		{
			ElementName = elementName ?? "sou";
		}

		public override void GenerateAttributes(object obj)
		{
			SourceNode node = (SourceNode)obj;
			WriteAttrVal("loc", node.Location);
			WriteAttrVal("gid", node.EnsureGlobalId());
			WriteAttrVal("volt", node.VoltageInVolts);
			XmlWriter.WriteAttributeIfCondition("volt_id", node.VoltageId, true);
			XmlWriter.WriteAttributeString("name", node.Name);
			XmlWriter.WriteAttributeString("tmAdr", node.TmStatusAdr);
			XmlWriter.WriteAttributeString("port", Writer.MakeShared(node.Port));
			XmlWriter.WriteAttributeIfCondition("cn_id", node.ConnectivityNodeId, true);
		}

		public override object Allocate()
		{
			var rv = new SourceNode(false,false) { Initializing = true, SuspendsUpdates = true };
			rv.Initialize();
			return rv;
		}

		public override void ConsumeAttributes(object obj)
		{
			SourceNode node = (SourceNode)obj;
			MemLocation = PointFAttr("loc", PointF.Empty);
			int id = Int32Attr("gid", 0);
			if (0 != id)
			{
				node.SchemeItemId = id;
				Reader.RegisterGlobalId(id);
			}
			node.Name = StringAttr("name", null);
			node.VoltageInVolts = Int32Attr("volt", 0);
			node.VoltageId = ConvertUtils.ParseGuid(StringAttr("volt_id", null));
			node.TmStatusAdr = StringAttr("tmAdr", null);
			node.ConnectivityNodeId = ConvertUtils.ParseGuid(StringAttr("cn_id", null));
			string idString = StringAttr("port", null);
			if (null != idString)
				Reader.MakeShared(idString, node.Port);
		}

		public override void ConsumeObjectFinish(object obj)
		{
			SourceNode node = (SourceNode)obj;
			node.ProceedDataPropsCore();
			node.Initializing = false;
			node.Location = MemLocation;
			node.SuspendsUpdates = false;
		}
	}

	public class UnitNodeTransformer : XmlTransformerBase<UnitNode>
	{
		/// <summary>
		/// An end segment length of 10 is not written, and reading defaults to 10. For example, len
		/// 25 round-trips, while a length of 10 produces no attribute.
		/// </summary>
		public const int EndSegmentLengthDefault = 10;

		public UnitNodeTransformer(string elementName)
		{
			ElementName = elementName ?? "unit";
		}

		public override void GenerateAttributes(object obj)
		{
			UnitNode node = (UnitNode)obj;
			WriteAttrVal("pos", node.Position);
			WriteAttrVal("size", node.Size);
			WriteAttrVal("scheme_id", node.SchemeId);
			if (node.ModelTimestamp.HasValue)
			{
				// Stored as a tick count string; ConsumeAttributes parses it back with ParseLong
				// for version 10 and later.
				WriteAttrVal("model_timestamp", node.ModelTimestamp.Value.Ticks.ToString());
			}
			XmlWriter.WriteAttributeString("name", node.Name);
			// Written only when nonzero; a missing value is read as 0.
			if (node.HiVoltageSide != 0)
				WriteAttrVal("hi", node.HiVoltageSide);
			WriteAttrVal("middleZone", node.MiddleZone.BoundsInBorder);
		}

		public override void GenerateBody(object obj)
		{
			UnitNode node = (UnitNode)obj;

			var enumerator = node.GetZoneEnumerator<UnitZone>();
			while (enumerator.MoveNext())
			{
				GenerateZoneElement(node, enumerator.Current);
			}
		}

		/// <summary>
		/// Writes a "z" element holding side and bounds, with a "ps" child containing one "p" per
		/// point. Zones whose Points is null are skipped.
		/// </summary>
		protected virtual void GenerateZoneElement(UnitNode node, UnitZone zone)
		{
			if (null == zone.Points)
				return;
			WriteStartElement("z");
			WriteAttrVal("side", zone.Side);
			WriteAttrVal("bounds", zone.BoundsInBorder);
			WriteStartElement("ps");
			foreach (UnitZonePoint point in zone.Points)
			{
				WriteStartElement("p");
				WriteAttrVal("gid", point.SchemeItemId);
				XmlWriter.WriteAttributeString("bay", point.BayName);
				XmlWriter.WriteAttributeString("name", point.Name);
				WriteAttrVal("volt", point.VoltageInVolts);
				XmlWriter.WriteAttributeIfCondition("volt_id", point.VoltageId, true);
				XmlWriter.WriteAttributeIfCondition("eq_id", point.EquipmentId, true);
				XmlWriter.WriteAttributeIfCondition("cn_id", point.ConnectivityNodeId, true);
				WriteAttrVal("size", point.Size);
				WriteAttrVal("pp", point.PortPosition);
				// A point without a Port gets neither a "port" nor a "len" attribute.
				if (null != point.Port)
				{
					XmlWriter.WriteAttributeString("port", Writer.MakeShared(point.Port));
					int endSegmentLength = point.Port.EndSegmentLengthAsInteger();
					if (EndSegmentLengthDefault != endSegmentLength)
						WriteAttrVal("len", endSegmentLength);
				}
				WriteEndElement();
			}
			WriteEndElement();
			WriteEndElement();
		}

		/// <summary>
		/// Reset in Allocate and set when any zone point has no "pp". ConsumeObjectFinish then
		/// recalculates port positions for the whole node.
		/// </summary>
		private bool _IsNeedPortPositionsCalculation;

		public override object Allocate()
		{
			_IsNeedPortPositionsCalculation = false;
			var rv = new UnitNode();
			rv.Initialize();
			return rv;
		}

		public override void ConsumeAttributes(object obj)
		{
			// A null Reader leaves docVersion at -1, which takes the pre-10 branch. For example,
			// version 9 reads "sid" and "usedVer" as Unix seconds, while version 10 or later reads
			// "scheme_id" and "model_timestamp" as ticks. GenerateAttributes writes only the newer
			// names.
			int docVersion = -1;
			var docReader = Reader;
			if (null != docReader)
				docVersion = docReader.XmlDocVersion;
			UnitNode node = (UnitNode)obj;
			// When the attributes are missing, position defaults to (100, 100) and size to (10,
			// 10).
			node.Position = PointFAttr("pos", new PointF(100,100));
			node.Size = SizeFAttr("size", new SizeF(10, 10));
			if (docVersion < 10)
			{
				node.SchemeId = Int32Attr("sid", 0);
				int usedVerUnixSeconds = Int32Attr("usedVer", 0);
				if (0 != usedVerUnixSeconds)
				{
					DateTime ts = UnixDateTime.ToDateTime((uint)usedVerUnixSeconds);
					node.ModelTimestamp = new NpgsqlDateTime(ts);
				}
			}
			else
			{
				node.SchemeId = Int32Attr("scheme_id", 0);
				long modelTimestampTicks = ConvertUtils.ParseLong(StringAttr("model_timestamp", null), 0L);
				if (0 != modelTimestampTicks)
					node.ModelTimestamp = new NpgsqlDateTime(modelTimestampTicks);
			}
			node.Name = StringAttr("name", null);
			node.HiVoltageSide = Int32Attr("hi", 0);
			// The middle zone is rebuilt from its bounds alone, which is all GenerateAttributes
			// writes for it.
			var middleZone = new UnitZoneBase();
			middleZone.BoundsInBorder = RectangleFAttr("middleZone", RectangleF.Empty);
			node.SetMiddleZone(middleZone);
		}

		public override void ConsumeBody(object obj)
		{
			UnitNode node = (UnitNode)obj;
			var xr = XmlReader;
			if (xr.IsEmptyElement)
				return;
			var depth = xr.Depth;
			while (xr.Read())
			{
				if (XmlNodeType.Element == xr.NodeType)
				{
					if (xr.LocalName.Equals("z"))
					{
						node.SetZone(ConsumeZoneElement(node));
					}
				}
				else if (XmlNodeType.EndElement == xr.NodeType)
				{
					if (xr.Depth == depth)
						break;
				}
			}
		}

		private UnitZone ConsumeZoneElement(UnitNode node)
		{
			var xr = XmlReader;
			// Side and bounds are read while the reader is still on the "z" element, before Read
			// moves it to the children.
			UnitZone zone = new UnitZone
			{
				Side = Int32Attr("side", -1),
				BoundsInBorder = RectangleFAttr("bounds", RectangleF.Empty)
			};
			if (xr.IsEmptyElement)
				return zone;
			var depth = xr.Depth;
			while (xr.Read())
			{
				if (XmlNodeType.Element == xr.NodeType)
				{
					if (xr.LocalName.Equals("ps"))
					{
						zone.Points = ConsumeZonePointCollectionElement(zone).ToArray();
					}
				}
				else if (XmlNodeType.EndElement == xr.NodeType)
				{
					if (xr.Depth == depth)
						break;
				}
			}
			return zone;
		}

		private List<UnitZonePoint> ConsumeZonePointCollectionElement(UnitZone zone)
		{
			var xr = XmlReader;
			var rv = new List<UnitZonePoint>();
			if (xr.IsEmptyElement)
				return rv;
			var depth = xr.Depth;
			while (xr.Read())
			{
				if (XmlNodeType.Element == xr.NodeType)
				{
					if (xr.LocalName.Equals("p"))
					{
						// All attributes are taken while positioned on this "p" element, before
						// the loop reads on. A missing "side" gives -1, and missing sizes and ids
						// fall back to their defaults.
						UnitZonePoint point = new UnitZonePoint
						{
							Zone = zone,
							SchemeItemId = Int32Attr("gid", 0),
							EquipmentId = ConvertUtils.ParseGuid(StringAttr("eq_id", null)),
							ConnectivityNodeId = ConvertUtils.ParseGuid(StringAttr("cn_id", null)),
							BayName = StringAttr("bay", null),
							Name = StringAttr("name", null),
							VoltageInVolts = Int32Attr("volt", 0),
							VoltageId = ConvertUtils.ParseGuid(StringAttr("volt_id", null)),
							Size = SizeFAttr("size", SizeF.Empty)
						};
						PointF pp = PointFAttr("pp", PointF.Empty);
						point.PortPosition = pp;
						// PointF.IsEmpty is true for (0, 0), so a point stored at that exact
						// position also triggers recalculation.
						if (pp.IsEmpty)
							_IsNeedPortPositionsCalculation = true;
						int endSegmentLength = Int32Attr("len", EndSegmentLengthDefault);
						if (endSegmentLength != EndSegmentLengthDefault)
							point.TmpEndSegmentLength = endSegmentLength;
						string idString = StringAttr("port", null);
						// The object registered here is the zone point itself, not a GoPort.
						// LinkTransformer.TryResolvePort accepts such objects through IPortAware.
						if (null != idString)
							Reader.MakeShared(idString, point);
						rv.Add(point);
					}
				}
				else if (XmlNodeType.EndElement == xr.NodeType)
				{
					if (xr.Depth == depth)
						break;
				}
			}
			return rv;
		}

		public override void ConsumeObjectFinish(object obj)
		{
			UnitNode node = (UnitNode)obj;

			// Port positions are computed before CreateChildren runs.
			if (_IsNeedPortPositionsCalculation)
				node.CalculatePortPositions(true);
			node.CreateChildren();
			node.Initializing = false;
		}
	}

	public class LinkTransformer : XmlTransformerBase<LinkBase>
	{
		public LinkTransformer(string elementName)
		{
			ElementName = elementName ?? "l";
		}

		/// <summary>
		/// The "fr" and "to" ids come from FindShared, so they are the ids that node transformers
		/// assigned through MakeShared.
		/// </summary>
		public override void GenerateAttributes(object obj)
		{
			LinkBase link = (LinkBase)obj;
			GoPort port = link.FromPort as GoPort;
			if (null != port)
			{
				WriteAttrVal("fr", Writer.FindShared(port));
			}
			port = link.ToPort as GoPort;
			if (null != port)
			{
				WriteAttrVal("to", Writer.FindShared(port));
			}
			WriteAttrVal("gid", link.EnsureGlobalId());
			WriteAttrVal("unitedGid", link.EnsureUnitedGlobalId());
			// A link that belongs to a united link only writes f1 and leaves its roaming data to
			// the united link's own element. Otherwise the link writes its own roaming data.
			if (null != link.UnitedLink)
				XmlWriter.WriteAttributeString("f1", "1");
			else
			{
				var roamingData = link.SelfRoamingData;
				if (null != roamingData)
					GenerateAttributes(roamingData);
			}
			WriteAttrVal("volt", link.VoltageInVolts);
			XmlWriter.WriteAttributeIfCondition("volt_id", link.VoltageId, true);
			if (link.IsErrorMark)
				WriteAttrVal("isErrorMark", true);
			WriteAttrVal("points", link.RealLink.CopyPointsArray());
		}

		public override object Allocate()
		{
			// The outer link and its RealLink are both flagged, and ConsumeObjectFinish releases
			// both.
			var rv = new LinkBase(false);
			rv.Initializing = true;
			rv.SuspendsUpdates = true;
			rv.RealLink.Initializing = true;
			rv.RealLink.SuspendsUpdates = true;
			rv.Initialize();
			return rv;
		}

		public override void ConsumeAttributes(object obj)
		{
			LinkBase link = (LinkBase)obj;
			int id = Int32Attr("gid", 0);
			if (0 != id)
			{
				link.SchemeItemId = id;
				Reader.RegisterGlobalId(id);
			}
			string idString = StringAttr("fr", null);
			// Ports are resolved at once, so their owners must have been read earlier in the
			// stream; otherwise FromPort or ToPort stays null.
			if (null != idString)
				link.FromPort = TryResolvePort(idString);
			idString = StringAttr("to", null);
			if (null != idString)
				link.ToPort = TryResolvePort(idString);
			if (IsAttrPresent("points"))
				link.RealLink.SetPoints(PointFArrayAttr("points", null));
			int unitedId = Int32Attr("unitedGid", 0);
			var hasUnitedFlag = IsAttrPresent("f1");
			hasUnitedFlag = true;
			UnitedLink unitedLink = null;
			// A nonzero unitedGid is looked up among united links already read, and the link is
			// attached when that united link is found.
			if ((0 != unitedId) & hasUnitedFlag)
			{
				unitedLink = Reader.Document.UnitedLinkCollection.Find(unitedId);
				if (null != unitedLink)
				{
					link.UnitedLink = unitedLink;
					unitedLink.AddLink(link);
				}
			}
			// With no united link found, the link stands on its own. A unitedGid of 0 falls back
			// to gid, so gid 42 with no unitedGid gets UnitedSchemeItemId 42, and its roaming data
			// comes from its own attributes.
			if (null == unitedLink)
			{
				if (0 == unitedId)
					unitedId = id;
				link.UnitedSchemeItemId = unitedId;
				Reader.RegisterGlobalId(unitedId);
				ConsumeAttributes(link.EnsureRoamingData());
			}
			link.VoltageInVolts = Int32Attr("volt", 0);
			link.VoltageId = ConvertUtils.ParseGuid(StringAttr("volt_id", null));
			link.IsErrorMark = BooleanAttr("isErrorMark", false);
		}

		public override void ConsumeObjectFinish(object obj)
		{
			LinkBase link = (LinkBase)obj;
			link.ProceedDataPropsCore();
			link.Initializing = false;
			link.SuspendsUpdates = false;
			// The outer link is released before its RealLink, and InvalidateBounds runs last, once
			// both have left initializing.
			link.RealLink.Initializing = false;
			link.RealLink.SuspendsUpdates = false;
			((JohnRealLink)link.RealLink).InvalidateBounds();
		}

		/// <summary>
		/// A GoPort is returned as it is, and an IPortAware yields its Port. An unknown id or any
		/// other object gives null.
		/// </summary>
		private GoPort TryResolvePort(string id)
		{
			object port = Reader.FindShared(id);
			if (null == port)
				return null;
			var goPort = port as GoPort;
			if (null != goPort)
				return goPort;
			var portAware = port as IPortAware;
			if (null == portAware)
				return null;
			return portAware.Port;
		}

		public override void UpdateReference(object obj, string prop, object referred)
		{
			base.UpdateReference(obj, prop, referred);
		}
	}

	/// <summary>
	/// Writes the gid and roaming data of a UnitedLink, with no body.
	/// </summary>
	public class UnitedLinkTransformer : XmlTransformerBase<UnitedLink>
	{
		public UnitedLinkTransformer(string elementName)
		{
			ElementName = elementName ?? "ul";
		}

		public override void GenerateAttributes(object obj)
		{
			UnitedLink unitedLink = (UnitedLink)obj;
			WriteAttrVal("gid", unitedLink.SchemeItemId);
			GenerateAttributes(unitedLink.RoamingData);
		}

		public override object Allocate()
		{
			return new UnitedLink();
		}

		public override void ConsumeAttributes(object obj)
		{
			UnitedLink unitedLink = (UnitedLink)obj;
			int id = Int32Attr("gid", 0);
			if (0 != id)
			{
				unitedLink.SchemeItemId = id;
				Reader.RegisterGlobalId(id);
			}
			// Roaming data is always created and read, and missing attributes fall back to their
			// defaults.
			ConsumeAttributes(unitedLink.EnsureRoamingData());
		}
	}
}
