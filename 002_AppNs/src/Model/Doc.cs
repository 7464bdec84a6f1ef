using System;
using System.Drawing;
using System.Linq;
using System.Collections.Generic;
using AppNs;
using AppNs.Io;
using AppNs.Model;
using AppNs.Model.DocObjects;
using Belbeno.Oik.Utils;
using Northwoods.Go;


namespace AppNs.Model
{
    /// <summary>
    /// Document for one scheme. Besides the diagram, it keeps the scheme-wide counter for item ids
    /// and the merged-chain records for links that run through PinNode ports.
    /// </summary>
    [Serializable]
    public class Doc : GoDocument
    {
        /// <summary>
        /// Last issued scheme item id. Ids are only ever increased, so an id is not handed out
        /// twice within a session.
        /// </summary>
        int _nextGlobalId;
        public string SchemeName { get; set; }
        public int XmlDocVersion { get; set; }
        public DateTime? XmlDocTimestamp { get; set; }

        public const int ChangedTestString = 10023;
        string _testString = "";

        private const int ChangedUndoableEditPresentationName = 108;
        private const int ChangedLinkFromNode = 902;
        private const int ChangedLinkRouting = 903;

        UnitedLinkCollection _unitedLinkCollection = new UnitedLinkCollection();


        public Doc()
        {
            // The links layer is inserted before the default layer, so links are drawn beneath the
            // nodes they connect.
            this.LinksLayer = this.Layers.CreateNewLayerBefore(this.Layers.Default);
            this.LinksLayer.Identifier = "Links";

            // Initialise as unmodified
            this.IsModified = false;
            
            // GetNextGlobalId pre-increments, so the first id issued by a new document is 502.
            _nextGlobalId = 501;
        }
        
        public void CompleteAfterLoad()
        {
            
        }

        public void Complete()
        {
            // prepare for diagram editing
            this.UndoManager = new AppNs.Ui.Canvas.MyUndoManager();

            // Clear modified flag since we just did an edit
            this.IsModified = false;
        }

        public override GoDocument Copy()
        {
            GoDocument d = base.Copy();
            ((Doc)d)._unitedLinkCollection = new UnitedLinkCollection();
            return d;
        }

        public UnitedLinkCollection UnitedLinkCollection
        {
            get { return _unitedLinkCollection; }
            internal set { _unitedLinkCollection = value; }
        }

        public int GetNextGlobalId()
        {
            return ++_nextGlobalId;
        }

        public void RegisterGlobalId(int id)
        {
            if (_nextGlobalId <= id)
            {
                _nextGlobalId = id + 1;
            }
        }

        public string TestString
        {
            get { return _testString; }
            set
            {
                var v = _testString;
                if (v != value)
                {
                    _testString = value;
                    this.RaiseChanged(ChangedTestString, 0, null, 0, v, GoDocument.NullRect, 0, value, GoDocument.NullRect);
                }
            }
        }

        public void ForceModifiedToFalse()
        {
            GoUndoManager undoMan = this.UndoManager;
            // Open transactions are closed before the flag is cleared. Otherwise finishing them
            // later could mark the document as modified again.
            if (undoMan != null && undoMan.CurrentEdit != null)
            {
                while (undoMan.TransactionLevel > 0)
                {
                    undoMan.FinishTransaction("");
                }
            }
            this.IsModified = false;
        }

        public void ForceModifiedToTrue()
        {
            if (this.IsModified)
                return;
            // drop any pending transactions and edits
            if (this.UndoManager != null)
            {
                GoUndoManager undoman = this.UndoManager;
                this.UndoManager = null;
                this.UndoManager = undoman;
            }
            this.IsModified = true;
        }


        /// <summary>Called when any object in the document changes in some way that could be undone.
        /// <para>Do not change any document or object properties or call any code that might trigger any
        /// notification events (in other words, no calling those 'set' property procedures) that are
        /// not part of the undoexecutor.  Also do not use any code in this framework that might construct
        /// a new object or add a new object to the document.</para></summary>
        public override void RaiseChanging(int hint, int subhint, object obj)
        {
            base.RaiseChanging(hint, subhint, obj);
        }


        public override void RaiseChanged(int hint, int subhint, object obj,
                                          int oldI, object oldVal, RectangleF oldRect,
                                          int newI, object newVal, RectangleF newRect)
        {
            base.RaiseChanged(hint, subhint, obj, oldI, oldVal, oldRect, newI, newVal, newRect);
        }

        /// <summary>
        ///  This method is called whenever changes are made to this document,
        ///  causing the corresponding <code>GoDocument.Changed</code> event to be raised.
        /// </summary>
        protected override void OnChanged(GoChangedEventArgs evt)
        {
            base.OnChanged(evt);

            switch (evt.Hint)
            {
                    case ChangedUndoableEditPresentationName:
                        return;
                    case ChangedLinkFromNode:
                        return;
                    case ChangedLinkRouting:
                        return;
                    case GoLayer.InsertedObject:
                    case GoLayer.RemovedObject:
                        if (evt.Object is UnitNode)
                        {
                            AppInfrastructure.Instance.InvalidateDocNodes();
                        }
                        return;
            }
        }

        // Called when something has been inserted on linkLayer by another node.
        public void InsertNodeOnLink(LinkBase link, PointF newPoint, GoNode newNode)
        {
            var goLink = link.RealLink;
            var newDataNode = newNode as INode;
            if (newDataNode != null)
            {
                newDataNode.VoltageInVolts = link.VoltageInVolts;
            }

            // ищем угол под которым линия входит в новую PointNode 
            // (может быть линия короче радиуса разрыва связи и "входит" в новую PointNode раньше, чем следовало бы в конце своей цепочки сегментов)
            int direction = 2;
            var segmentNearPoint = goLink.GetSegmentNearPoint(newPoint);
            if (segmentNearPoint >= 0)
            {
                var fromPoint = goLink.GetPoint(segmentNearPoint);
                if (goLink.PointsCount > segmentNearPoint + 1)
                {
                    var toPoint = goLink.GetPoint(segmentNearPoint + 1);

                    // для правильного определения угла корректируем точку входа в PointNode 
                    GoStroke.NearestPointOnLine(fromPoint, toPoint, newPoint, out newPoint);

                    // GoStroke.GetAngle gives degrees clockwise from +X in screen coordinates (Y
                    // grows downward). So 1 = rightward, 2 = downward, 3 = leftward, 4 = upward.
                    // Angles at or above 315 wrap back to 1.
                    float dirAngle = GoStroke.GetAngle(toPoint.X - fromPoint.X, toPoint.Y - fromPoint.Y);
                    if (dirAngle < 45)
                    {
                        direction = 1;
                    }
                    else if (dirAngle < 135)
                    {
                        direction = 2;
                    }
                    else if (dirAngle < 225)
                    {
                        direction = 3;
                    }
                    else if (dirAngle < 315)
                    {
                        direction = 4;
                    }
                    else
                    {
                        direction = 1;
                    }

                }
            }

            newNode.Center = newPoint;

            var asPointNode = newNode as PointNode;
            if (asPointNode != null)
            {
                switch (direction)
                {
                    // The old link ends on the port facing where the line comes from. The new link
                    // leaves from the opposite port. For a rightward line that is LeftPort in,
                    // RightPort out.
                    case 1:
                        SplitLink(link, asPointNode.LeftPort, asPointNode.RightPort);
                        break;
                    case 2:
                        SplitLink(link, asPointNode.TopPort, asPointNode.BottomPort);                        
                        break;
                    case 3:
                        SplitLink(link, asPointNode.RightPort, asPointNode.LeftPort);
                        break;
                    case 4:
                        SplitLink(link, asPointNode.BottomPort, asPointNode.TopPort);
                        break;
                }
            }
            else
            {
                var asPinNode = newNode as PinNode;
                if (asPinNode != null)
                {
                    var port1 = asPinNode.Port1;
                    var port2 = asPinNode.Port2;
                    switch (direction)
                    {
                        case 1:
                            // LinkDir is set so each port points back along the line it receives.
                            port1.LinkDir = 180;
                            port2.LinkDir = 0;
                            break;
                        case 2:
                            port1.LinkDir = 270;
                            port2.LinkDir = 90;
                            break;
                        case 3:
                            port1.LinkDir = 0;
                            port2.LinkDir = 180;
                            break;
                        case 4:
                            port1.LinkDir = 90;
                            port2.LinkDir = 270;
                            break;
                    }
                    // A PinNode keeps the chain continuous, so the merged link is not recomputed
                    // or broken here.
                    SplitLink(link, port1, port2, false);
                }
                else if (newNode.Ports.Count == 1)
                {
                    var singlePort = newNode.Ports.FirstOrDefault();
                    // A single-port node takes both halves on the same port.
                    SplitLink(link, singlePort, singlePort);
                }
            }
        }

        /// <summary>
        /// Redirects link to end at p1 and creates a new link from p2 to link's former end. The
        /// voltage is copied from link.
        /// </summary>
        private LinkBase SplitLink(LinkBase link, IGoPort p1, IGoPort p2, bool isRealSplit = true)
        {
            var oldTo = link.ToPort;
            link.ToPort = p1;
            if (isRealSplit)
            {
                UpdateUnitedLink(link);
                BreakUnitedLink(oldTo);
            }
            return MakeLink(link, p2, oldTo);
        }

        private LinkBase MakeLink(LinkBase prototype, IGoPort @from, IGoPort to)
        {
            var newLink = new LinkBase()
            {
                FromPort = @from,
                ToPort = to,
            };
            newLink.VoltageInVolts = prototype.VoltageInVolts;
            this.Add(newLink);
            newLink.CalculateRoute();
            return newLink;
        }

        // Событие добавления LinkBase к схеме
        // Связность еще не может быть вычислена - надо смотреть и ждать подключения к портам с обоих концов.
        // Поэтому расчет объединенных связей невозможен - только если становится известна связность в первый раз.
        // Если связность перестанет быть известной - удалить объект объединенных связей из link.UnitedLink.
        // Если связность становится известной - собрать сведения о связности и у всех объединившихся связей
        // сделать связь с одним общим экземпляром UnitedLink
        public void OnLinkAdded(LinkBase addedLink)
        {
            // Links that do not qualify for merging get no UnitedLink here.
            if (addedLink.IsSubjectOfUnited())
            {
                UpdateUnitedLink(addedLink);
            }
        }

        // Событие удаления LinkBase из схемы
        // Еще до удаления LinkBase нужно убрать ссылку на UnitedLink у link, уменьшить количество инцидентных у united-объекта
        public void OnLinkRemoved(LinkBase removedLink)
        {
            var unitedLink = removedLink.UnitedLink;
            if (unitedLink != null)
            {
                unitedLink.RemoveLink(removedLink);
                // Если остался всего один или ни одного link, удалить united
                LinkBase orphanLink;
                // Once one or zero links remain, the merged record is dissolved. The surviving
                // link takes over the merged item id and roaming data, so its identity is kept.
                if (unitedLink.GetLinkCount(out orphanLink) <= 1)
                {
                    // The orphan is only touched if it still refers to this merged record.
                    if (orphanLink != null && ReferenceEquals(orphanLink.UnitedLink, unitedLink))
                    {
                        orphanLink.UnitedLink = null;
                        orphanLink.UnitedSchemeItemId = unitedLink.SchemeItemId;
                        orphanLink.SelfRoamingData = unitedLink.RoamingData;
                    }
                    this.UnitedLinkCollection.RemoveUnitedLink(unitedLink);
                }
                removedLink.UnitedLink = null;
            }
        }

        // Событие изменения топологии цепочечных связей
        public void UpdateUnitedLink(LinkBase someLink)
        {
            UnitedLinkInfo uli = CollectUnitedLinkInfo(someLink);
            // No chain: the link takes over the id and roaming data of any merged record it held,
            // so that identity survives.
            if (uli == null)
            {
                var oldUnitedLink = someLink.UnitedLink;
                if (oldUnitedLink != null)
                {
                    someLink.UnitedLink = null;
                    someLink.UnitedSchemeItemId = oldUnitedLink.SchemeItemId;
                    someLink.SelfRoamingData = oldUnitedLink.RoamingData;
                }
                return;
            }
            UnitedLink ul = null;
            // The first existing UnitedLink found in the chain is reused, which keeps its id. Any
            // other, different records in the same chain are removed from the collection.
            foreach (var link in uli.Links)
            {
                var oldUl = link.UnitedLink;
                if (oldUl != null)
                {
                    if (ul == null)
                    {
                        ul = oldUl;
                    }
                    else if (!ReferenceEquals(oldUl, ul))
                    {
                        // Это событие в принципе маловероятно, но если произошло - у двух совершенно разных цепочек связей
                        // активированы объединенные связи. Это может случиться, если вернули состояние в undo после удаления/добавления связей
                        this.UnitedLinkCollection.RemoveUnitedLink(oldUl);
                    }
                    // Every link is detached here before the chain is rebuilt from uli.
                    link.UnitedLink = null;
                }

            }
            if (ul == null)
            {
                var unitedLink = new UnitedLink(this, uli);
                _unitedLinkCollection.AddUnitedLink(unitedLink);
            }
            else
            {
                ul.Update(uli);
            }
        }

        /// <summary>
        /// Walks both directions from someLink through PinNode ports. The returned end ports are
        /// null when a chain end is not an INodePort.
        /// </summary>
        internal static UnitedLinkInfo CollectUnitedLinkInfo(LinkBase someLink)
        {
            if (!someLink.IsSubjectOfUnited())
            {
                return null;
            }
            var result = new List<LinkBase> {someLink};
            IGoPort end1 = CollectLinksForUnitedLinkTillEnd(result, someLink.FromPort);
            IGoPort end2 = CollectLinksForUnitedLinkTillEnd(result, someLink.ToPort);
            return new UnitedLinkInfo
            {
                End1Port = end1 as INodePort,
                End2Port = end2 as INodePort,
                Links = result
            };
        }

        // Оборвалась стыковка - нужно брать port
        private void BreakUnitedLink(IGoPort startPort)
        {
            // Detached links lose both the merged reference and the merged item id (set to 0).
            // Unlike OnLinkRemoved, no id is carried over.
            var links = new List<LinkBase>();
            CollectLinksForUnitedLinkTillEnd(links, startPort);

            foreach (var link in links)
            {
                link.UnitedLink = null;
                link.UnitedSchemeItemId = 0;
            }
        }

        /// <summary>
        /// Follows the chain through PinNode ports only: enters one port, leaves through the other
        /// port and takes the first link there. Returns the first port that is not a PinNode.Port,
        /// or the last port reached when no link continues or the chain closes into a ring.
        /// </summary>
        private static IGoPort CollectLinksForUnitedLinkTillEnd(List<LinkBase> resultLinks, IGoPort startPort)
        {
            var currentPort = startPort as PinNode.Port;
            if (currentPort != null)
            {
                currentPort = currentPort.GetOtherPort();
                var otherLink = currentPort.Links.First as LinkBase;
                if (otherLink != null && !resultLinks.Contains(otherLink))
                {
                    resultLinks.Add(otherLink);
                    startPort = otherLink.GetOtherPort(currentPort);
                    startPort = CollectLinksForUnitedLinkTillEnd(resultLinks, startPort);
                }
            }
            return startPort;
        }

        // Собирает связанные линии через PinNode и PointNode.
        // Этот метод нужен, при перебрасывании линий мышью, для формирования их режима (линии каких цепочек также вычисляются, или нет)
        public static HashSet<LinkBase> CollectConductingLinkage(LinkBase link)
        {
            // The HashSet stops revisiting links, so loops through PinNode and PointNode nodes
            // terminate. The walk goes through PinNode and PointNode only and stops at any other
            // node.
            var result = new HashSet<LinkBase> {link};
            CollectConductingLinkage(link.FromNode, result);
            CollectConductingLinkage(link.ToNode, result);
            return result;
        }

        private static void CollectConductingLinkage(IGoNode node, HashSet<LinkBase> doneLinks)
        {
            if (node == null)
            {
                return;
            }
            if (!(node is PinNode || node is PointNode))
            {
                return;
            }
            foreach (IGoLink goLink in node.Links)
            {
                var link = goLink as LinkBase;
                if (link != null && !doneLinks.Contains(link))
                {
                    doneLinks.Add(link);
                    CollectConductingLinkage(goLink.FromNode, doneLinks);
                    CollectConductingLinkage(goLink.ToNode, doneLinks);
                }
            }
        }

        // Для тестирования функционала
        // режим расчета UnitedLink для схемы - НЕ ИНКРЕМЕНТАЛЬНЫЙ! А расчет для каждой цепочки связей
        public List<UnitedLink> TestBuildUnitedLinks()
        {
            var result = new List<UnitedLink>();
            var doneLinks = new HashSet<LinkBase>();
            foreach (GoObject goObject in this.LinksLayer)
            {
                var link = goObject as LinkBase;
                // doneLinks keeps a chain from being built twice when the walk reaches another
                // link of the same chain. Only links touching a PinNode port start a chain.
                if (link != null && !doneLinks.Contains(link))
                {
                    link.UnitedLink = null;
                    if (link.FromPort is PinNode.Port || link.ToPort is PinNode.Port)
                    {
                        var united = TestCreateUnitedLink(link, doneLinks);
                        result.Add(united);
                    }
                }
            }
            return result;
        }

        private UnitedLink TestCreateUnitedLink(LinkBase someLink, HashSet<LinkBase> doneLinks)
        {
            // Unlike UpdateUnitedLink, this merged link is neither registered in the document
            // collection nor given a document reference.
            var unitedLink = new UnitedLink();
            TestAddToUnitedLink(unitedLink, someLink, doneLinks);
            unitedLink.End1Port = TestAddToUnitedLinkTillEnd(unitedLink, someLink.FromPort, doneLinks) as INodePort;
            unitedLink.End2Port = TestAddToUnitedLinkTillEnd(unitedLink, someLink.ToPort, doneLinks) as INodePort;
            return unitedLink;
        }

        private static IGoPort TestAddToUnitedLinkTillEnd(UnitedLink unitedLink, IGoPort startPort, HashSet<LinkBase> doneLinks)
        {
            var currentPort = startPort as PinNode.Port;
            if (currentPort != null)
            {
                currentPort = currentPort.GetOtherPort();
                var otherLink = currentPort.Links.First as LinkBase;
                if (otherLink != null && !doneLinks.Contains(otherLink))
                {
                    TestAddToUnitedLink(unitedLink, otherLink, doneLinks);
                    startPort = otherLink.GetOtherPort(currentPort);
                    startPort = TestAddToUnitedLinkTillEnd(unitedLink, startPort, doneLinks);
                }
            }
            return startPort;
        }

        private static void TestAddToUnitedLink(UnitedLink unitedLink, LinkBase link, HashSet<LinkBase> doneLinks)
        {
            unitedLink.AddLink(link);
            link.UnitedLink = unitedLink;
            doneLinks.Add(link);
        }

        public override void ChangeValue(GoChangedEventArgs e, bool undo)
        {
            // Undo and redo of TestString are applied through the property. Every other hint is
            // left to the base class.
            if (e.Hint == Doc.ChangedTestString)
            {
                TestString = (string)e.GetValue(undo);
            }
            else
            {
                base.ChangeValue(e, undo);
            }
        }
        
        public List<T> FindObjects<T>() where T: GoObject
        {
            // Searches only the default layer, so links on the links layer are not found. An empty
            // result gives null, not an empty list.
            var foundNodes = DefaultLayer.OfType<T>()
                .ToList();
            if (foundNodes.Count > 0)
            {
                return foundNodes;
            }
            return null;
        }

        public void ProceedBeforeSave(Saver saver)
        {
            
        }

        public override bool IsAvoidable(GoObject obj)
        {
          // Automatic routing avoids nodes only. Links may cross other links.
          return obj is IGoNode;
        }

        public override void UpdateRoute(IGoRoutable obj)
        {
            base.UpdateRoute(obj);
        }
        
        public override void DoDelayedRouting(IGoCollection moved)
        {
            base.DoDelayedRouting(moved);
        }
    }
}
