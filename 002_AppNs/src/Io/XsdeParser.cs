/*
 * Parses an XML scheme document into an in-memory electrical model of one substation and writes
 * that model to the database. DbUpdateCim is the entry point: it sets the scheme id on the shared
 * Substation, runs Parse, then SaveResults. Parse runs ParseCore first, which fills the equipment
 * lists and the connectivity node dictionary, and then ProceedModel, which merges nodes and
 * assigns voltages. SaveResults reads the same collections. None of them is ever cleared, so a
 * second Parse on the same instance adds to what the first left behind.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Belbeno.Oik.Utils;
using Belbeno.WinForms.Common.TmServices;

namespace AppNs.Io
{
    internal class XsdeParser
    {
        /// <summary>
        /// Source of type lookups (FindModusType) and of the voltage collection used to resolve
        /// voltage keys.
        /// </summary>
        private readonly AppInfrastructure _infr;
        /// <summary>
        /// May be null; every use goes through the null-conditional operator.
        /// </summary>
        private readonly WatchContext _watchContext;

        public int SchemeId => _substation.SchemeId;

        /// <summary>
        /// Root object; every Equipment, Terminal, ConnectivityNode and TransformerEnd built here
        /// points back to it.
        /// </summary>
        private readonly Substation _substation = new Substation();
        
        /// <summary>
        /// Equipment is sorted into these three lists by its class info; an item whose class fits
        /// none of them is not kept in any list and is never saved.
        /// </summary>
        private readonly List<Equipment> _conductingEquipments = new List<Equipment>();
        private readonly List<Equipment> _pseudoEquipments = new List<Equipment>();
        private readonly List<Equipment> _auxiliaryEquipments = new List<Equipment>();
        
        /// <summary>
        /// Keyed by the node number from an item's "nodes" attribute, so items listing the same
        /// number share one node. Being sorted, ProceedModel and SaveResults visit nodes in
        /// ascending number order.
        /// </summary>
        private readonly SortedDictionary<int, ConnectivityNode> _connectivityNodes = new SortedDictionary<int, ConnectivityNode>();

        /// <summary>
        /// Gets the sTag of every item with at least one connected terminal, including -1 when the
        /// tag is missing.
        /// </summary>
        private readonly HashSet<int> _itemIds = new HashSet<int>();

        public XsdeParser(WatchContext watchContext)
        {
            _infr = AppInfrastructure.Instance;
            _watchContext = watchContext;
        }

        /// <summary>
        /// The id is checked before anything else, and UpdateId and CompleteClassInfo run before
        /// parsing. whereText is non-null only while parsing, so a parse failure gets the message
        /// "Разбор XML: &lt;message&gt;" while a save failure carries only the original message.
        /// </summary>
        public void DbUpdateCim(int schemeId, string xsdeContent)
        {
            if (schemeId <= 0)
                throw new BelbenoException();

            _substation.SchemeId = schemeId;
            _substation.UpdateId();
            _substation.CompleteClassInfo(_infr);

            string whereText = null;
            try
            {
                whereText = "Разбор XML";
                Parse(xsdeContent);
                whereText = null;
                SaveResults();
            }
            catch (Exception exc)
            {
                if (whereText != null)
                    whereText += ": ";

                // Only the message is passed on; the caught exception is not attached as an inner
                // exception.
                throw new BelbenoException(whereText + exc.Message);
            }
        }

        internal void Parse(string xsdeContent)
        {
            _watchContext?.AddMessage("Parse BEG");

            // ProceedModel relies on ParseCore having filled the lists and the node dictionary.
            ParseCore(xsdeContent);
            ProceedModel();

            _watchContext?.AddMessage("Parse END");
        }

        private void ParseCore(string xsdeContent)
        {
            // A malformed document throws here, and DbUpdateCim then reports it with the parse
            // prefix.
            var doc = XDocument.Parse(xsdeContent, LoadOptions.None);
            if (doc.Root?.Name.LocalName != "SDEDocument")
            {
                throw new BelbenoException("отсутствует заголовок редактора Модус");
            }

            var sdeDocument = doc.Root;

            // Missing Counters element or lastSTag attribute gives 0. The value is raised further
            // below to the largest item id seen.
            _substation.ItemIdLast = sdeDocument.Element("Counters")
                ?.Attribute("lastSTag")
                ?.Value
                .Parse(0) 
                                     ?? 0;

            // Only the first Page element is read.
            var page = sdeDocument.Element("Pages")?.Element("Page");
            if (page == null)
                throw new BelbenoException("некорректная структура");

            _substation.Name = page.Attribute("title")?.Value;
            if (_substation.Name == null)
                throw new BelbenoException("отсутствует заголовок схемы");

            _watchContext?.AddMessage("title: " + _substation.Name);

            // Without SDEObjects nothing is built; ProceedModel then runs over empty collections
            // and SaveResults writes only the scheme model.
            var types = page.Element("SDEObjects")?.Elements("Type");
            if (types == null)
                return;

            foreach (var typeElement in types)
            {
                // Each child of a Type element is one item, and its type code comes from the
                // parent's typ attribute.
                foreach (var item in typeElement.Elements())
                {
                    var nodes = item.Attribute("nodes")?.Value;
                    if (nodes == null)
                        continue;

                    // One terminal per space-separated number, in order. For example, "12 0 15"
                    // gives three terminals, and the second one stays unconnected because 0 is not
                    // positive.
                    var nodeNumberStrs = nodes.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (nodeNumberStrs.Length == 0)
                        continue;

                    // A missing or unparsable typ or sTag becomes -1.
                    var typeId = typeElement.Attribute("typ")?.Value.ParseInt(-1) ?? -1;
                    var itemId = item.Attribute("sTag")?.Value.ParseInt(-1) ?? -1;

                    var equipment = new Equipment
                    {
                        Substation = _substation,
                        Terminals = new Terminal[nodeNumberStrs.Length]
                    };

                    var ixTerminal = 0;
                    var atLeastOneConnected = false;
                    foreach (var nodeNumberStr in nodeNumberStrs)
                    {
                        var nodeNumber = nodeNumberStr.ParseInt();
                        var terminal = new Terminal()
                        {
                            Substation = _substation, 
                            Equipment = equipment,
                            SequenceNumber = ixTerminal + 1
                        };
                        equipment.Terminals[ixTerminal++] = terminal;
                        // The terminal keeps its slot in Terminals but joins no node and gets no
                        // OriginalConnectivityNode, which SaveResults later uses to skip it.
                        if (nodeNumber <= 0)
                            continue;

                        atLeastOneConnected = true;

                        if (!_connectivityNodes.TryGetValue(nodeNumber, out var cn))
                        {
                            cn = new ConnectivityNode
                            {
                                Substation = _substation,
                                NodeNumber = nodeNumber
                            };
                            _connectivityNodes.Add(nodeNumber, cn);
                        }

                        // An interface-point item flags every node it touches.
                        if (typeId == (int)ModusElementType.SchemeInterfacePoint)
                            cn.IsInterface = true;

                        cn.Terminals.Add(terminal);
                        terminal.OriginalConnectivityNode = cn;
                    }
                    
                    // When no terminal is connected, the item is dropped and none of its terminals
                    // were added to a node.
                    if (!atLeastOneConnected)
                        continue;

                    equipment.ItemType = typeId;
                    equipment.ItemId = itemId;

                    _itemIds.Add(itemId);

                    // From here on a skipped item is in no list and is never saved, yet its
                    // terminals already sit in node terminal lists.
                    if (typeId < 0 || itemId < 0)
                        continue;

                    var modusType = _infr.FindModusType(typeId);
                    if (modusType == null)
                        continue;

                    var classInfo = modusType.CimClassInfo;
                    if (classInfo == null)
                        continue;

                    equipment.ClassInfo = classInfo;

                    var techElement = item.Element("Tech");
                    if (techElement != null)
                    {
                        equipment.Name = techElement.Attribute("DispName")?.Value;

                        // The text before the first '&' is split on ';'. "A;B&x" gives BayName "A"
                        // and BusName "B". Empty parts are removed, so ";B" gives BayName "B".
                        var dispNum = techElement.Attribute("fDispNum")?.Value;
                        if (dispNum != null)
                        {
                            // только если темная тема в Модус, бывает ' : 0 : 1 &0025 
                            var ampIndex = dispNum.IndexOf('&');
                            if (ampIndex != -1)
                                dispNum = dispNum.Substring(0, ampIndex);

                            var dispNumParts = dispNum.Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries);
                            if (dispNumParts.Length > 0)
                                equipment.BayName = dispNumParts[0];
                            if (dispNumParts.Length > 1)
                                equipment.BusName = dispNumParts[1];
                        }

                        var baseVoltageKey = techElement.Attribute("voltage")?.Value;
                        // The empty check keeps a null key out of the dictionary lookup. An
                        // unknown key leaves the voltage null.
                        equipment.OriginBaseVoltage = !string.IsNullOrEmpty(baseVoltageKey)
                            ? _infr.VoltageCollection.Find(baseVoltageKey)
                            : null;

                        TmaStruct tm = default;
                        // TmLink is set only when the keyLink text parses.
                        if (TmaStruct.TryParse(techElement.Attribute("keyLink")?.Value, ref tm))
                            equipment.TmLink = tm;

                        var windingNo = techElement.Attribute("windingNo")?.Value.ParseInt(-1) ?? -1;
                        // windingNo is only a switch; the code reads all TransformerWinding
                        // children regardless of its value.
                        if (windingNo > 0)
                        {
                            var windings = techElement.Elements("TransformerWinding");

                            var transformerEnds = new List<TransformerEnd>();
                            BaseVoltage highestWindingVoltage = null;

                            foreach (var winding in windings)
                            {
                                var windingVoltageKey = winding.Attribute("voltage")?.Value;
                                var windingVoltage = !string.IsNullOrEmpty(windingVoltageKey)
                                    ? _infr.VoltageCollection.Find(windingVoltageKey)
                                    : null;

                                // Tracks the highest known winding voltage; windings with an
                                // unresolved voltage are ignored here.
                                if (windingVoltage != null)
                                {
                                    if (highestWindingVoltage == null)
                                        highestWindingVoltage = windingVoltage;
                                    else if (windingVoltage.VoltageInVolts > highestWindingVoltage.VoltageInVolts)
                                        highestWindingVoltage = windingVoltage;
                                }

                                // For a potential transformer only the first winding is read. Its
                                // voltage is used only if the item had none of its own, and no
                                // TransformerEnd is made.
                                if (classInfo.Id == (int)CimClassId.PotentialTransformer)
                                {
                                    if (equipment.OriginBaseVoltage != null)
                                        break;

                                    equipment.OriginBaseVoltage = windingVoltage;
                                    break;
                                }

                                // WindingNumber is 1-based in element order; BaseVoltage may be
                                // null.
                                var newEnd = new TransformerEnd()
                                {
                                    Substation = _substation,
                                    WindingNumber = transformerEnds.Count + 1,
                                    BaseVoltage = windingVoltage,
                                    WindingType = winding.Attribute("windingType")?.Value,
                                    Transformer = equipment
                                };
                                transformerEnds.Add(newEnd);
                            }

                            // Fallback: with windings at 110 kV and 10 kV and no voltage on the
                            // item itself, the item gets 110 kV.
                            if (equipment.OriginBaseVoltage == null)
                                equipment.OriginBaseVoltage = highestWindingVoltage;

                            // для трасформаторов окончания обмоток
                            if (classInfo.IsPowerTransformer && transformerEnds.Count > 0)
                            {
                                equipment.TransformerEnds = transformerEnds;

                                // Winding i is paired with terminal i. With three windings and two
                                // terminals, the third end keeps a null Terminal; extra terminals
                                // get no end.
                                for (var ixWinding = 0; ixWinding < transformerEnds.Count; ixWinding++)
                                {
                                    if (equipment.Terminals.Length <= ixWinding)
                                        break;

                                    var transformerEnd = transformerEnds[ixWinding];
                                    var terminal = equipment.Terminals[ixWinding];

                                    transformerEnd.Terminal = terminal;
                                    
                                    terminal.TransformerEnd = transformerEnd;
                                    // Each transformer side thus brings its own voltage into the
                                    // node it touches.
                                    terminal.OriginBaseVoltage = transformerEnd.BaseVoltage;
                                }
                            }
                        }
                    }

                    // Keeps ItemIdLast at least as large as every saved item's id, even if
                    // lastSTag was lower.
                    if (equipment.ItemId > _substation.ItemIdLast)
                        _substation.ItemIdLast = equipment.ItemId;

                    // добавляем в соответствующую коллекцию
                    if (classInfo.IsPseudoConductingEquipment)
                    {
                        // The pseudo test comes first, so an item whose class is both pseudo and
                        // conducting goes into the pseudo list.
                        equipment.ProceedType = EquipmentProceedType.PseudoConductingEquipment;
                        equipment.DisableTerminalsButFirst();
                        _pseudoEquipments.Add(equipment);
                    }
                    else if (classInfo.IsConductingEquipment)
                    {
                        equipment.ProceedType = EquipmentProceedType.RealConductingEquipment;
                        _conductingEquipments.Add(equipment);
                    }
                    else if (classInfo.IsAuxiliaryEquipment)
                    {
                        equipment.ProceedType = EquipmentProceedType.AuxiliaryEquipment;
                        equipment.DisableTerminals();
                        _auxiliaryEquipments.Add(equipment);
                    }
                }
            }
        }

        /// <summary>
        /// Обработка электрической модели
        /// </summary>
        private void ProceedModel()
        {
            // Pseudo equipment is merged first, then auxiliary. Every node one such item touches
            // is folded into a single node before voltages are assigned.
            foreach (var equipment in _pseudoEquipments)
            {
                MergeConnectivityNodes(equipment);
            }

            foreach (var equipment in _auxiliaryEquipments)
            {
                MergeConnectivityNodes(equipment);
            }

            foreach (var cn in _connectivityNodes.Values)
            {
                // A redirected node's terminals were already copied into its target, which handles
                // them.
                if (cn.IsRedirected)
                    continue;

                BaseVoltage baseVoltage = null;

                // поиск напряжения в узле
                // поиск основного оборудования в узле
                cn.IterateRealTerminals(t =>
                {
                    // MainTerminal starts as the first terminal visited and is replaced by the
                    // first one that carries a voltage. The lambda returns false at that point and
                    // true otherwise.
                    if (cn.MainTerminal == null)
                        cn.MainTerminal = t;

                    if (t.OriginBaseVoltage != null)
                    {
                        baseVoltage = t.OriginBaseVoltage;
                        cn.MainTerminal = t;
                        cn.BaseVoltage = baseVoltage;
                        return false;
                    }

                    return true;
                });

                // A node with no terminal visited is marked invalid, and SaveResults skips it.
                if (cn.MainTerminal == null)
                {
                    cn.IsInvalid = true;
                    cn.ErrorText = "MainTerminal isn't resolved";
                }

                // The node voltage becomes OverrideBaseVoltage on every visited terminal. It also
                // fills in the voltage of any equipment lacking one; for example, a breaker
                // without a voltage attribute on a 110 kV node gets 110 kV.
                if (baseVoltage != null)
                {
                    // Распространение напряжения кВ в каждом узле
                    cn.IterateRealTerminals(t =>
                    {
                        t.OverrideBaseVoltage = baseVoltage;
                        if (t.Equipment.OriginBaseVoltage == null)
                            t.Equipment.OriginBaseVoltage = baseVoltage;

                        return true;
                    });
                }
            }

            // Распространение свойств КТ во вспомогательное оборудование
            foreach (var equipment in _auxiliaryEquipments)
            {
                // Terminals[0] exists because an aux item is kept only with at least one connected
                // terminal. The item attaches to the main terminal of that terminal's resulting
                // node.
                equipment.AuxTerminal = equipment.Terminals[0].ResultConnectivityNode?.MainTerminal;
                if (equipment.AuxTerminal == null)
                    equipment.ErrorText = "not in topology";
                else
                    equipment.AuxTerminal.AddAuxEquipment(equipment);
            }
        }

        private void MergeConnectivityNodes(Equipment equipment)
        {
            // With fewer than two terminals there is nothing to join.
            if ((equipment.Terminals?.Length ?? 0) < 2)
                return;

            ConnectivityNode targetNode = null;
            foreach (var terminal in equipment.Terminals)
            {
                var cn = terminal.ResultConnectivityNode;
                if (cn != null)
                {
                    if (targetNode == null)
                    {
                        // The first terminal that has a node sets the target; every other distinct
                        // node is folded into it. Terminals on nodes 5, 7 and 5 merge 7 into 5.
                        targetNode = cn;
                    }
                    else
                    {
                        if (!ReferenceEquals(cn, targetNode))
                            MergeConnectivityNodes(targetNode, cn);
                    }
                }
            }
        }

        private void MergeConnectivityNodes(ConnectivityNode targetNode, ConnectivityNode victimNode)
        {
            // Both sides are resolved to the end of their redirect chains first, so a node merged
            // earlier is represented by its current root.
            targetNode = GetDeadEnd(targetNode);
            victimNode = GetDeadEnd(victimNode);

            if (ReferenceEquals(victimNode, targetNode))
                return;

            // Only roots are ever redirected, and never onto themselves, so the chains GetDeadEnd
            // follows cannot loop.
            victimNode.RedirectToConnectivityNode = targetNode;
            if (victimNode.IsInterface)
                targetNode.IsInterface = true;

            // The victim's list already contains the terminals of nodes merged into it earlier, so
            // they too are now redirected straight to the new root. The victim's own list is left
            // as is.
            foreach (var terminal in victimNode.Terminals)
            {
                terminal.RedirectToConnectivityNode = targetNode;
                targetNode.Terminals.Add(terminal);
            }
        }

        private ConnectivityNode GetDeadEnd(ConnectivityNode node)
        {
            while (node.RedirectToConnectivityNode != null)
            {
                node = node.RedirectToConnectivityNode;
            }

            return node;
        }

        /// <summary>
        /// Запись результатов работы в основную базу oik_cim (шаблонная схема)
        /// </summary>
        private void SaveResults()
        {
            _watchContext?.AddMessage("SQL Write BEG");

            // The writer is disposed even if a write throws. The order is: conducting equipment
            // with their transformer ends and terminals, then pseudo equipment with terminals,
            // then auxiliary equipment without terminals, then nodes, then the scheme model.
            using (var writer = new DbWriter(DbWriterTarget.Substation))
            {
                foreach (var equipment in _conductingEquipments)
                {
                    writer.TakeNode(equipment);

                    if (equipment.TransformerEnds != null)
                    {
                        foreach (var transformerEnd in equipment.TransformerEnds)
                        {
                            writer.TakeNode(transformerEnd);
                        }
                    }

                    if(equipment.Terminals != null)
                    {
                        foreach (var terminal in equipment.Terminals)
                        {
                            // Terminals that are disabled or never connected (node number not
                            // positive) are not written.
                            if (terminal.IsDisabled)
                                continue;

                            if (terminal.OriginalConnectivityNode == null)
                                continue;

                            writer.TakeNode(terminal);
                        }
                    }
                }

                foreach (var equipment in _pseudoEquipments)
                {
                    writer.TakeNode(equipment);

                    if(equipment.Terminals != null)
                    {
                        foreach (var terminal in equipment.Terminals)
                        {
                            if (terminal.IsDisabled)
                                continue;

                            if (terminal.OriginalConnectivityNode == null)
                                continue;

                            writer.TakeNode(terminal);
                        }
                    }
                }

                foreach (var equipment in _auxiliaryEquipments)
                {
                    writer.TakeNode(equipment);
                }

                // Записываем только необходимые ConnectivityNode
                foreach (var cn in _connectivityNodes.Values)
                {
                    // Merged-away and invalid nodes are left out; only roots that resolved a
                    // MainTerminal are written.
                    if (cn.IsRedirected)
                        continue;

                    if (cn.IsInvalid)
                        continue;

                    writer.TakeNode(cn);
                }

                // Stamped with local time.
                writer.DbUpdateSchemeModel(_substation, DateTime.Now);
            }

            _watchContext?.AddMessage("SQL Write END");
        }
    }
}
