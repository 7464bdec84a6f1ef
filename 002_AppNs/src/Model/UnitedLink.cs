/*
 * Models a united line: several link segments treated as one line with one scheme id, two end
 * ports and shared roaming data. UnitedLinkInfo carries the collected segments and ends into
 * Update, which replaces the segment list and points each segment back at the group. Segments are
 * held by weak reference, so counts, voltage lookup and end calculation pass over segments no
 * longer alive. AddLink and RemoveLink mark the ends stale, and EnsureCalculated recomputes them
 * before the item is validated or turned into nodes. UnitedLinkCollection keeps the groups in a
 * list plus a lookup by id.
 */
using AppNs.Io;
using AppNs.Model.DocObjects;
using Northwoods.Go;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace AppNs.Model
{
    public class UnitedLinkInfo
    {
        public List<LinkBase> Links { get; set; }
        public INodePort End1Port { get; set; }
        public INodePort End2Port { get; set; }
    }

    public class UnitedLink : IServerModelItem, ICimObjectsGenerator
    {
        private Doc _doc;

        /// <summary>Хороший Id (без дырок), в который сохраняются данные и с которым выгружается в CIM</summary>
        public int SchemeItemId { get; internal set; }

        bool _needRecalculate;

        /// <summary>
        /// A weak reference does not keep a segment alive; once the segment is collected,
        /// TryGetTarget fails and the entry stays in the list.
        /// </summary>
        readonly List<WeakReference<LinkBase>> _links = new List<WeakReference<LinkBase>>();
        public List<WeakReference<LinkBase>> Links => _links;

        /// <summary>
        /// Два выводы кабеля, для линии - ЛЭП , может быть null, пока маршрут не замкнут
        /// </summary>
        public INodePort End1Port { get; set; }
        public INodePort End2Port { get; set; }

        public bool NeedRecalculate
        {
            get { return _needRecalculate; }
            set { _needRecalculate = value; }
        }

        LinkRoamingData _roamingData;

        public LinkRoamingData RoamingData
        {
            get { return _roamingData; }
            internal set { _roamingData = value; }
        }

        public LinkRoamingData EnsureRoamingData()
        {
            // Creates the roaming data on first demand, because the object initializer in
            // DocValidator and the two-argument constructor can leave it null.
            return _roamingData ?? (_roamingData = new LinkRoamingData());
        }

        public Doc Doc { get => _doc; set => _doc = value; }

        public UnitedLink()
        {
            _roamingData = new LinkRoamingData();
            _needRecalculate = true;
        }

        public UnitedLink(Doc doc, UnitedLinkInfo info)
        {
            _doc = doc;
            // Update runs first, so the segments already point here. The loop then takes the first
            // non-zero id and the first non-null roaming data, which may come from different
            // segments. Example: ids 0, 9, 4 with data only on the third give SchemeItemId 9 and
            // the third segment's data.
            Update(info);

            LinkRoamingData roamingData = null;
            int itemId = 0;
            foreach (var child in info.Links)
            {
                if (itemId == 0)
                    itemId = child.UnitedSchemeItemId;
                if (roamingData == null)
                    roamingData = child.SelfRoamingData;
                if (itemId != 0 && roamingData != null)
                    break;
            }

            SchemeItemId = itemId;
            _roamingData = roamingData;
        }

        public void Update(UnitedLinkInfo info)
        {
            _links.Clear();
            foreach (var lnk in info.Links)
            {
                _links.Add(new WeakReference<LinkBase>(lnk));
                lnk.UnitedLink = this;
            }

            End1Port = info.End1Port;
            End2Port = info.End2Port;

            _needRecalculate = false;
        }

        public int EnsureGlobalId()
        {
            // An id of 0 means none is assigned yet. One is drawn from the document on first
            // request and kept, or 0 is returned while no document is attached.
            if (SchemeItemId == 0)
            {
                if (_doc == null) return 0;
                SchemeItemId = _doc.GetNextGlobalId();
            }
            return SchemeItemId;
        }

        public void AddLink(LinkBase link)
        {
            _needRecalculate = true;
            _links.Add(new WeakReference<LinkBase>(link));
        }

        public void RemoveLink(LinkBase link)
        {
            _needRecalculate = true;
            // Only the first live entry for this segment is removed, and returning right after
            // Remove stops the foreach from continuing over the changed list. Dead references are
            // left in place.
            foreach (var linkRef in _links)
            {
                if (linkRef.TryGetTarget(out var linkFromList))
                {
                    if (link == linkFromList)
                    {
                        _links.Remove(linkRef);
                        return;
                    }
                }
            }
        }

        public BaseVoltage FindVoltage()
        {
            foreach (var linkRef in _links)
            {
                if (linkRef.TryGetTarget(out var linkFromList))
                {
                    // Segments are searched in list order, so when their voltages differ, the
                    // first non-null voltage wins.
                    var voltage = linkFromList.BaseVoltage;
                    if (voltage != null)
                        return voltage;
                }
            }
            return null;
        }

        public int GetLinkCount()
        {
            // Counts live segments only, so the result can be below Links.Count.
            return _links.Count(linkRef => linkRef.TryGetTarget(out _));
        }

        public int GetLinkCount(out LinkBase anyLink)
        {
            anyLink = null;
            var count = 0;
            foreach (var linkRef in _links)
            {
                if (linkRef.TryGetTarget(out var linkFromList))
                {
                    count++;
                    if (anyLink == null)
                        anyLink = linkFromList;
                }
            }
            return count;
        }

        public void EnsureCalculated()
        {
            if (!_needRecalculate) return;
            _needRecalculate = false;

            IGoPort port1 = null;
            IGoPort port2 = null;

            foreach (WeakReference<LinkBase> linkRef in _links)
            {
                if (linkRef.TryGetTarget(out LinkBase link))
                {
                    // A segment end on a PinNode port is treated as an inner join, not a line end.
                    // The first two other non-null ports found, From before To within each
                    // segment, become the ends, and the scan stops at the second. Example: A from
                    // bus port X to a pin and B from a pin to bus port Y give End1 X and End2 Y.
                    if (!(link.FromPort is PinNode.Port))
                    {
                        IGoPort port = link.FromPort;
                        if (port != null)
                        {
                            if (port1 == null)
                            {
                                port1 = port;
                            }
                            else
                            {
                                port2 = port;
                                break;
                            }
                        }
                    }
                    if (!(link.ToPort is PinNode.Port))
                    {
                        IGoPort port = link.ToPort;
                        if (port != null)
                        {
                            if (port1 == null)
                            {
                                port1 = port;
                            }
                            else
                            {
                                port2 = port;
                                break;
                            }
                        }
                    }
                }
            }
            // A port that is not an INodePort becomes null here, as does a second end that was
            // never found.
            End1Port = port1 as INodePort;
            End2Port = port2 as INodePort;

        }

        #region IServerModelItem

        int IServerModelItem.ItemType => SchemeItemTypeIds.Link;

        /// <summary>
        /// Reading the id through this interface can assign a new id to the group.
        /// </summary>
        int IServerModelItem.ItemId => EnsureGlobalId();

        bool IServerModelItem.IsValid()
        {
            EnsureCalculated();
            return true;
        }

        string[] IServerModelItem.GetProperties()
        {
            var props = new List<string>();

            // Properties are key=value strings, and each key appears only when its value exists.
            // When none apply, the method returns null rather than an empty array.
            if (!string.IsNullOrEmpty(_roamingData?.Name))
            {
                props.Add("n1=" + _roamingData.Name);
            }

            BaseVoltage voltage = FindVoltage();
            if (voltage != null)
            {
                props.Add("vl=" + voltage.VoltageInVolts.ToString());
            }

            string port1id = Utils.GetModelPortIdentity(End1Port);
            if (port1id != null)
            {
                props.Add("fr=" + port1id);
            }

            string port2id = Utils.GetModelPortIdentity(End2Port);
            if (port2id != null)
            {
                props.Add("to=" + port2id);
            }
            if (props.Count == 0)
                return null;
            return props.ToArray();
        }

        string IServerModelItem.GetPortAlias(IGoPort port)
        {
            return null;
        }

        public TobDto ToTobDto()
        {
            var dto = new TobDto();

            if (!string.IsNullOrEmpty(_roamingData?.Name))
                dto.Name = _roamingData.Name;

            dto.Nodes = Utils.ToNodeIds(End1Port, End2Port);

            return dto;
        }

        void ICimObjectsGenerator.GenerateNodes(DbWriter dbWriter, Substation substation)
        {
            EnsureCalculated();

            BaseVoltage voltage = FindVoltage();

            dbWriter.GenerateAndAddNodesForLink(substation,
                                            this,
                                            voltage,
                                            _roamingData,
                                            End1Port,
                                            End2Port);
        }

        #endregion IServerModelItem
    }

    public class UnitedLinkCollection : List<UnitedLink>
    {
        private readonly Hashtable _hashtable;

        public UnitedLinkCollection()
        {
            _hashtable = new Hashtable();
        }

        /// <summary>
        /// Declared with new, so it hides List.Clear: only calls made through a
        /// UnitedLinkCollection reference also empty the id index.
        /// </summary>
        public new void Clear()
        {
            base.Clear();
            _hashtable.Clear();
        }

        public void AddUnitedLink(UnitedLink ulink)
        {
            if (ulink.SchemeItemId != 0)
            {
                // A group with id 0 is kept in the list but not indexed, so Find cannot return it.
                // Hashtable.Add throws ArgumentException if another group already holds the id.
                _hashtable.Add(ulink.SchemeItemId, ulink);
            }
            Add(ulink);
        }

        public void RemoveUnitedLink(UnitedLink ulink)
        {
            _hashtable.Remove(ulink.SchemeItemId);
            Remove(ulink);
        }

        /// <summary>
        /// Возвращает UnitedLink по его SchemeItemId.
        /// </summary>
        public UnitedLink Find(int id)
        {
            // A missing id gives null, since the Hashtable indexer returns null for an absent key.
            return _hashtable[id] as UnitedLink;
        }
    }
}
