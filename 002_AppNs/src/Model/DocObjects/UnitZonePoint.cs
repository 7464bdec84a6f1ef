/*
 * Describes one connection point of a unit zone: owning zone, identifiers, voltage, size and the
 * UnitNode port it maps to, exposed as a plain GoPort through IPortAware.
 */
using System;
using System.Drawing;
using Northwoods.Go;

namespace AppNs.Model.DocObjects
{
    [Serializable]
    public class UnitZonePoint : IPortAware
    {
        public UnitZone Zone { get; set; }
        public int Index { get; set; }
        public int SchemeItemId { get; set; }
        public Guid EquipmentId { get; set; }
        public Guid ConnectivityNodeId { get; set; }
        public string BayName { get; set; }
        public string Name { get; set; }
        public Guid VoltageId { get; set; }
        public int VoltageInVolts { get; set; }
        public SizeF Size { get; set; }
        public UnitNode.Port Port { get; set; }
        GoPort IPortAware.Port => Port;
        public PointF PortPosition { get; set; }

        public int? TmpEndSegmentLength { get; set; }

        /// <summary>
        /// Zero when no port is attached; otherwise the port's link count.
        /// </summary>
        public int LinksCount => Port?.LinksCount ?? 0;
    }
}
