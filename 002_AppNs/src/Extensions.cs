/*
 * Extension methods on diagram ports and links. They resolve a port to its model identity, its
 * connectivity node or diagnostic info, and they infer a port's voltage by searching the diagram
 * graph. Each port lookup inspects the owning node. Nodes that expose IServerModelItem or
 * IHasConnectivityNode answer directly, while a UnitNode maps the port to a UnitZonePoint through
 * FindPoint. Voltage checks run through FindVoltageCore, a bounded depth-first walk across links
 * and across the ports of single-voltage nodes.
 */
using System;
using System.Collections.Generic;
using AppNs.Model.DocObjects;
using Northwoods.Go;

namespace AppNs
{
	// Отсюда расширения классов Northwoods.Go.
	public static class Extensions
	{
		public static void Xxxx( this IGoNode node )
		{
		}

		/// <summary>
		/// Returns false for nodes of other kinds and for a UnitNode port with no matching point.
		/// An IServerModelItem node is tested first and leaves schemeId at 0. A UnitNode leaves
		/// portAlias null.
		/// </summary>
		public static bool GetModelPortIdentity( this IGoPort port, out int schemeId, out int itemId, out string portAlias )
		{
			schemeId = 0;
			itemId = 0;
			portAlias = null;
			IGoNode node = port.Node;
			if( node is IServerModelItem )
			{
				IServerModelItem m = node as IServerModelItem;
				itemId = m.ItemId;
				portAlias = m.GetPortAlias( port );
				return true;
			}
			if( node is UnitNode )
			{
				UnitNode u = node as UnitNode;
				UnitZonePoint point = u.FindPoint( port );
				if( point == null )
					return false;
				schemeId = u.SchemeId;
				itemId = point.SchemeItemId;
				return true;
			}
			return false;
		}

        /// <summary>
        /// Same lookup as the overload below, but it builds no diagnostic string. A UnitNode port
        /// without a matching point gives null.
        /// </summary>
        public static Guid? GetConnectivityNodeId( this IGoPort port )        // Для быстрого получения ConnectivityNodeId
        {
            IGoNode node = port.Node;
            if( node is IHasConnectivityNode nd )
            {
                return nd.ConnectivityNodeId;
            }
            if( node is UnitNode ud )
            {
                UnitZonePoint zp = ud.FindPoint( port );
                if( zp == null )
                    return null;
                return zp.ConnectivityNodeId;
            }
            return null;
        }

        /// <summary>
        /// For a UnitNode the info string is built before the null check, so it is filled even when
        /// no point matches, with an empty item id.
        /// </summary>
        public static Guid? GetConnectivityNodeId( this IGoPort port, out string info ) // Для получения ConnectivityNodeId и информации об основной точке привязки (для диагностики)
        {
            info = null;
            IGoNode node = port.Node;
            if( node is IHasConnectivityNode nd )
            {
                if( nd is IServerModelItem mi )
                    info = string.Format( "ItemId:{0}", mi.ItemId );
                return nd.ConnectivityNodeId;
            }
            if( node is UnitNode ud )
            {
                UnitZonePoint zp = ud.FindPoint( port );
                info = string.Format( "{0}, SchemeId:{1}, ItemId:{2}", ud.Name, ud.SchemeId, zp?.SchemeItemId );
                if( zp == null )
                    return null;
                return zp.ConnectivityNodeId;
            }
            return null;
        }

        /// <summary>
        /// Fills whatever the node kind supplies and leaves the rest at their defaults, so a node
        /// of neither kind yields all defaults. Here schemeId and schemeName come only from a
        /// UnitNode.
        /// </summary>
        public static void GetPortInfo( this IGoPort port, out Guid? connectivityNodeId, out int schemeId, out int schemeItemId, out string schemeName )
        {
            connectivityNodeId = null;
            schemeId = 0;
            schemeItemId = 0;
            schemeName = null;
            IGoNode node = port.Node;
            if( node is IHasConnectivityNode nd )
            {
                if( nd is IServerModelItem mi )
                    schemeItemId = mi.ItemId;
                connectivityNodeId = nd.ConnectivityNodeId;
            }
            else if( node is UnitNode ud )
            {
                UnitZonePoint zp = ud.FindPoint( port );
                schemeId = ud.SchemeId;
                schemeItemId = zp?.SchemeItemId ?? 0;
                schemeName = ud.Name;
                connectivityNodeId = zp?.ConnectivityNodeId;
            }
        }

        /// <summary>
        /// Reports a conflict only when both ports resolve, within three links, to positive
        /// voltages that differ. Example: 110000 and 10000 give false, while 110000 and an
        /// unresolved port give true.
        /// </summary>
        public static bool IsValidLinkWith( this INodePort port1, INodePort port2 /* может быть null */ ) // параметр null - результат заведомо валиден
        {
            if( port2 == null)
                return true;
            if( port1.TryFindVoltage( out int straightV, 3 ) && straightV > 0 )
            {
                if( !port2.TryFindVoltage( out int linkV, 3 ) || linkV <= 0 || straightV == linkV )
                {
                    return true;
                }
                return false;
            }
            return true; // во всех остальных случаях чета сказать не можем
        }

        /// <summary>
        /// Each call starts with empty visited sets, so one search never affects another.
        /// </summary>
        public static bool TryFindVoltage( this INodePort port, out int voltageInVolts, int linkMax )
        {
            voltageInVolts = FindVoltageCore( port, linkMax, [], [] );
            return voltageInVolts > 0;
        }
        /// <summary>
        /// The link's own voltage wins. Otherwise the search runs from FromPort and then from
        /// ToPort, with this link already marked as visited so neither walk crosses back over it.
        /// </summary>
        public static bool TryFindVoltage( this ILink link, out int voltageInVolts, int linkMax )
        {
            voltageInVolts = link.VoltageInVolts;
            if( voltageInVolts > 0 )
                return true;
            if( link.FromPort is INodePort port )
            {
                voltageInVolts = FindVoltageCore( port, linkMax, [], [link] );
                if( voltageInVolts > 0 )
                    return true;
            }
            if( link.ToPort is INodePort port2 )
            {
                voltageInVolts = FindVoltageCore( port2, linkMax, [], [link] );
                if( voltageInVolts > 0 )
                    return true;
            }
            return voltageInVolts > 0;
        }
        /// <summary>
        /// Depth-first search that returns the first positive voltage it finds. donePorts stops
        /// cycles, and doneLinks is shared across the whole search, so each link is inspected at
        /// most once. linkMax drops by one for each link crossed, so linkMax 3 reaches ports up to
        /// three links away. Stepping to sibling ports on a single-voltage node costs nothing.
        /// Which voltage is found first depends on the enumeration order of Links and Ports.
        /// </summary>
        static int FindVoltageCore( INodePort port, int linkMax, HashSet<object> donePorts, HashSet<object> doneLinks )
        {
            if( donePorts.Contains( port ) )
                return 0;
            donePorts.Add( port );
            int voltageInVolts = port.GetVoltageInVolts();
            if( voltageInVolts > 0 )
                return voltageInVolts;
            if( linkMax > 0 )
            {
                foreach( IGoLink goLink in port.Links )
                {
                    if( doneLinks.Contains( goLink ) )
                        continue;
                    doneLinks.Add( goLink );

                    // A link that carries its own positive voltage ends the search without
                    // visiting its far port.
                    if( goLink is ILink l )
                    {
                        voltageInVolts = l.VoltageInVolts;
                        if( voltageInVolts > 0 )
                            return voltageInVolts;
                    }

                    // Picks the end of the link opposite the current port.
                    if( (goLink.ToPort == port ? goLink.FromPort : goLink.ToPort) is INodePort otherPort )
                    {
                        voltageInVolts = FindVoltageCore( otherPort, linkMax - 1, donePorts, doneLinks );
                        if( voltageInVolts > 0 )
                            return voltageInVolts;
                    }
                }
            }
            // On a node that reports a single voltage, any of its other ports can stand in for
            // this one, with the same remaining link budget.
            if( port.Node.IsSingleVoltage )
            {
                foreach( IGoPort otherPort in port.Node.Ports )
                {
                    if( otherPort is INodePort port2 )
                    {
                        voltageInVolts = FindVoltageCore( port2, linkMax, donePorts, doneLinks );
                        if( voltageInVolts > 0 )
                            return voltageInVolts;
                    }
                }
            }
            return 0;
        }
    }
}
