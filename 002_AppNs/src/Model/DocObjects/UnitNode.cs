/*
 * Lays out and draws a diagram block for one scheme: the scheme's name sits in a middle zone, and
 * its connection points are grouped into up to four side zones, each point getting a label and a
 * port for links. BuilderData collects the points, either from the model or from the block's
 * current state, and assigns voltage-level groups to sides clockwise from HiVoltageSide.
 * BuildNodeCore then turns it into measured zones, port positions and child objects. Rotation,
 * port reordering and refresh all rebuild through RefreshDataCore, which detaches links, rebuilds,
 * then reattaches each link by scheme item id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AppNs.Forms;
using AppNs.Ui.Canvas;
using Belbeno.Oik.Utils;
using Northwoods.Go;
using NpgsqlTypes;

namespace AppNs.Model.DocObjects
{
    /// <summary>
    /// The block's size is fixed by its own layout rather than by its children: ComputeBounds and
    /// the Bounds setter both use _size, and Initialize turns resizing off.
    /// </summary>
    [Serializable]
    public class UnitNode : GoNode, INode, IGoNode, IGoGraphPart, IViewObject, INodeDecoration
    {
        /// <summary>
        /// Rounded frame drawn inside the block, inset by BorderOffset on each side; its outline
        /// colour shows the Marked state.
        /// </summary>
        private GoRoundedRectangle _borderRect;

        /// <summary>
        /// Gap between the block's bounds and the rounded frame; it is applied on every side, so it
        /// adds twice its value to both width and height.
        /// </summary>
        private const float BorderOffset = 6f;
        /// <summary>
        /// Space between the frame and the zones; like BorderOffset it counts twice in each
        /// dimension, so together the two add 28 to the laid-out width and height.
        /// </summary>
        private const float BorderPadding = 8f;
        /// <summary>
        /// Thickness of one connection point across its edge: the height of a label on the top,
        /// left and right sides, and the width of a rotated label on the bottom.
        /// </summary>
        private const float ItemHeight = 24f;

        // основные части блока
        private UnitZone _topZone;
        /// <summary>
        /// Side zones, one per side code (0 top, 1 right, 2 bottom, 3 left), each holding
        /// connection points; a slot is null when the builder data gives that side no zone.
        /// _middleZone holds only the title area.
        /// </summary>
        private UnitZone _leftZone;
        private UnitZone _rightZone;
        private UnitZone _bottomZone;
        private UnitZoneBase _middleZone;

        // Вспомогательные переменные для рисования
        // Шрифты заголовков и т.д.
        private float _fontSize;
        /// <summary>
        /// These drawing resources are created by Initialize, which disposes the previous fonts and
        /// family first, so a rebuild replaces them rather than stacking new ones on old ones.
        /// </summary>
        private FontFamily _fontFamily;
        private StringFormat _leftStringFormat;
        private StringFormat _rightStringFormat;
        private StringFormat _centerStringFormat;
        private Font _font;
        private Font _titleFont;


        // Выделен при показе цепи
        private bool _marked;


        /// <summary>
        /// Timestamp подстанции, которая была положена в основе создания блока. 
        /// </summary>
        public NpgsqlDateTime? ModelTimestamp { get; set; }


        /// <summary>
        /// Имя подстанции
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Ссылка на подстанцию
        /// </summary>
        public int SchemeId { get; set; }


        /// <summary>
        /// Подстанция одного уровня напряжения
        /// Всегда ложь, так как документ открывается всегда - "Схема"
        /// Не приходится поддерживать "ПО" 
        /// </summary>
        public bool IsSingleVoltage => false;

        /// <summary>
        /// Напряжение на котром показывается схема
        /// </summary>
        public int VoltageInVolts
        {
            get => 0;
            set { }
        }


        /// <summary>
        /// На какой стороне блока расположен Ввод ВН: 0 - верх, 1 - право, 2 - низ, 3 - лево. 
        /// </summary>
        public int HiVoltageSide { get; set; }


        //
        // GoNode's interface


        /// <summary>
        /// Текст это имя подстанции
        /// Не даёт открыть документ InplaceEditor`ом по двойному клику
        /// </summary>
        public override string Text => Name;


        /// <summary>
        /// Laid-out size of the whole block; it stays at 100 by 100 until ProceedModel computes it
        /// from the zones.
        /// </summary>
        private SizeF _size = new SizeF(100, 100);

        /// <summary>
        /// Setting Size only stores the value; no re-layout happens, and the new size takes effect
        /// the next time Bounds is set or the bounds are computed.
        /// </summary>
        public SizeF Size { get => _size; set => _size = value; }


        //
        // INodeDecoration's interface


        /// <summary>
        /// Признак, что узел "выделен" графически
        /// Не используется по назначению
        /// </summary>
        bool INodeDecoration.Highlit
        {
            get => false;
            set { }
        }


        /// <summary>
        /// Признак, что узел "выделен" графически
        /// </summary>
        public bool Marked
        {
            get => _marked;
            set
            {
                // SkipsUndoManager is raised for the change and then restored to whatever it was
                // before, so marking a block is not recorded as an undoable edit, yet a caller
                // that had already suppressed undo stays suppressed.
                bool skipsUndoManager = SkipsUndoManager;
                SkipsUndoManager = true;
                _marked = value;
                ResolveColors();
                InvalidateViews();
                SkipsUndoManager = skipsUndoManager;
            }
        }


        /// <summary>
        /// Any size passed in is replaced by _size, so moving keeps the layout size and an outside
        /// attempt to resize changes only the position.
        /// </summary>
        public override RectangleF Bounds
        {
            get => base.Bounds;
            set
            {
                if (value.Size != _size)
                {
                    value.Size = _size;
                }
                base.Bounds = value;
            }
        }



        internal UnitZoneBase MiddleZone => _middleZone;


        /// <summary>
        /// Конструктор
        /// </summary>
        public UnitNode()
        {
            // Copyable false keeps this block out of copy operations.
            Copyable = false;
        }


        /// <summary>
        /// Копирует это и всё содержимое и возвращает результат.
        /// </summary>
        /// <param name="env">Карта между оригинальными и копированными объектами.</param>
        /// <returns>Копия этого объекта.</returns>
        /// <remarks>
        /// Это НЕ копирует связанные узлы, если это не подключенная связь.
        /// Пользовательские данные (обычно) не копируются.
        /// Для каждого оригинального объекта в результирующую карту добавляется запись
        /// от этого оригинального объекта до полученной копии.  Если этот объект имеет
        /// поддержку связанных узлов (например, <see cref="GoNode"/>), то все
        /// Связанные узлы в копию не включаются.
        /// Так как переопределены функции CopyObject и CopyChildren требуется переопределить и конструктор копий
        /// </remarks>
        public override GoObject CopyObject(GoCopyDictionary env)
        {
            // Delegates entirely to the base copy; the block-specific adjustments happen in
            // CopyChildren.
            return base.CopyObject(env);
        }


        /// <summary>
        /// Копирует групповые свойства этой группы в новую группу.
        /// </summary>
        /// <param name="newgroup">The new <see cref="GoGroup"/> to copy
        /// members and properties to.</param>
        /// <param name="env">The <see cref="GoCopyDictionary"/> being used to guide the copy process.</param>
        /// <remarks>
        /// Родительский метод должен быть вызван всегда. 
        /// </remarks>
        protected override void CopyChildren(GoGroup newgroup, GoCopyDictionary env)
        {
            base.CopyChildren(newgroup, env);

            // The base copy has already copied the children and recorded them in env, so the
            // copy's _borderRect is pointed at its own copied frame instead of the original's.
            var copy = (UnitNode)newgroup;
            copy._borderRect = (GoRoundedRectangle)env[_borderRect];

            // Zones are not carried over, so a copy has none until it is built again: the finders
            // return null on it and Paint draws no labels or title.
            copy._topZone = null;
            copy._leftZone = null;
            copy._rightZone = null;
            copy._bottomZone = null;
            copy._middleZone = null;

        }



        /// <summary>
        /// Replaces the title zone directly; no re-layout or port update follows.
        /// </summary>
        internal void SetMiddleZone(UnitZoneBase zone)
        {
            _middleZone = zone;
        }


        /// <summary>
        /// Stores a zone in the slot given by its Side; a null zone, or a side outside 0 to 3,
        /// leaves every slot unchanged.
        /// </summary>
        internal void SetZone(UnitZone zone)
        {
            if (zone == null)
            {
                return;
            }
            switch (zone.Side)
            {
                case 0:
                    _topZone = zone;
                    break;
                case 1:
                    _rightZone = zone;
                    break;
                case 2:
                    _bottomZone = zone;
                    break;
                case 3:
                    _leftZone = zone;
                    break;
            }
        }



        /// <summary>
        /// Сomputes the bounding rectangle of the object.
        /// This method only computes a value, it does not modify the <see cref="GoObject.Bounds"/> property.
        /// </summary>
        /// <returns>the rectangle boundaries of this object</returns>
        /// <remarks>
        /// Перегружаем метод, т.к. размеры узла не зависят от размеров нутренних объектов,
        /// а наоборот - размеры внутренних объектов определяются размерами блока
        /// </remarks>
        protected override RectangleF ComputeBounds()
        {
            // Example: at Position (10, 20) with _size 178 by 100 the bounds are (10, 20, 178,
            // 100), whatever extent the children have.
            return new RectangleF(Position, _size);
        }


        /// <summary>
        /// Create new node. 
        /// </summary>
        /// <param name="scheme">Подстанция - основа созданий нового блока</param>
        public void BuildNewNode(Scheme scheme)
        {
            // A new block starts with the high-voltage group on top (side 0) and takes its
            // SchemeId from the scheme.
            BuildNodeCore(BuilderData.CreateForNewNode(scheme));
        }

        /// <summary>
        /// Initialize must run first because ProceedModel measures labels with the fonts it
        /// creates; CreateChildren must run last because it reads _size and each point's
        /// PortPosition, which ProceedModel computes.
        /// </summary>
        internal void BuildNodeCore(BuilderData builderData)
        {
            // Initializing stays raised for the whole build, so the children added below are added
            // while the node is flagged as initializing.
            Initializing = true;
            Initialize();
            ProceedModel(builderData);
            CreateChildren();
            Initializing = false;
        }

        public void Initialize()
        {
            // Resizing is turned off so the size worked out by ProceedModel cannot be changed by
            // dragging.
            Resizable = false;
            _fontSize = 8;
            // Scales the 8-point base size against a 96 dpi baseline: at 144 dpi, 8 / (144 / 96)
            // gives about 5.33.
            float dpiX = AppInfrastructure.Instance.DpiX;
            if (dpiX != 96f)
            {
                _fontSize = _fontSize / (dpiX / 96f);
            }
            // The old fonts and family are disposed before being replaced, since this method runs
            // again on every rebuild.
            _font?.Dispose();
            _titleFont?.Dispose();
            _fontFamily?.Dispose();
            _fontFamily = new FontFamily("Verdana");
            _font = new Font(_fontFamily, _fontSize, FontStyle.Regular);
            // The title font is 8 points larger than the label font.
            _titleFont = new Font(_fontFamily, _fontSize + 8, FontStyle.Regular);
            _leftStringFormat = new StringFormat(StringFormat.GenericDefault) { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, };
            _rightStringFormat = new StringFormat(StringFormat.GenericDefault) { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center, };
            _centerStringFormat = new StringFormat(StringFormat.GenericDefault) { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        }


        /// <summary>
        /// Turns builder data into measured zones: each point's size comes from its label, each
        /// zone's size from its points, and the block's size from the zones; then each zone's
        /// rectangle inside the frame and each point's port offset are set.
        /// </summary>
        private void ProceedModel(BuilderData builderData)
        {
            HiVoltageSide = builderData.HiVoltageSide;

            // Определяем содержимое зон
            Scheme scheme = builderData.Scheme;
            // With no scheme, the existing Name, SchemeId and ModelTimestamp are kept.
            if (scheme != null)
            {
                // Only a new block takes the scheme's id; a refresh keeps the id the block already
                // has.
                if (builderData.IsNewNode)
                {
                    SchemeId = scheme.SchemeId;
                }
                ModelTimestamp = scheme.ModelTimestamp;
                Name = scheme.Name;
            }

            // This Graphics from the document view is used only to measure text, and it is
            // disposed once all zones are created.
            Graphics g = AppInfrastructure.Instance.DocView.CreateGraphics();

            // сначала средняя зона (название подстанции)
            _middleZone = new UnitZoneBase();
            SizeF titleSize = g.MeasureString(Name, _titleFont);
            // The title area is the measured text plus 18 in height and 22 in width, which leaves
            // room around the name.
            titleSize.Height += 18;
            titleSize.Width += 44 / 2;
            _middleZone.TmpSize = titleSize;

            // A side zone is null when its builder zone is absent or has no point list.
            _topZone = TryCreateZone(builderData.TopZone, g);
            _rightZone = TryCreateZone(builderData.RightZone, g);
            _bottomZone = TryCreateZone(builderData.BottomZone, g);
            _leftZone = TryCreateZone(builderData.LeftZone, g);
            g.Dispose();


            // Размер
            float leftW = (_leftZone != null) ? _leftZone.TmpSize.Width : 0;
            float rightW = (_rightZone != null) ? _rightZone.TmpSize.Width : 0;
            float topH = (_topZone != null) ? _topZone.TmpSize.Height : 0;
            float bottomH = (_bottomZone != null) ? _bottomZone.TmpSize.Height : 0;

            // Width: the middle row is left zone plus title plus right zone, and the top or bottom
            // zone can make it wider. Example: title 100, left 50, right 0 and top 120 give
            // max(150, 120) = 150.
            float w = _middleZone.TmpSize.Width + leftW + rightW;

            float topW = (_topZone != null) ? _topZone.TmpSize.Width : 0;
            float bottomW = (_bottomZone != null) ? _bottomZone.TmpSize.Width : 0;
            w = Math.Max(Math.Max(w, topW), bottomW);

            // Height: the middle row is the tallest of the title, left and right zones, and then
            // the top and bottom rows are added. Example: title 30, left 48, right 0 and top 24
            // give max(30, 48) + 24 = 72.
            float h = _middleZone.TmpSize.Height;
            float leftH = (_leftZone != null) ? _leftZone.TmpSize.Height : 0;
            float rightH = (_rightZone != null) ? _rightZone.TmpSize.Height : 0;
            h = Math.Max(Math.Max(h, leftH), rightH);
            h += topH + bottomH;

            //
            // Финальная расстановка элементов
            //
            float leftRightSize = h - topH - bottomH;
            // Space left for the middle row once the side zones are taken: with the numbers above,
            // leftRightSize = 72 - 24 = 48 and topBottomSize = 150 - 50 = 100.
            float topBottomSize = w - leftW - rightW;

            if (_topZone != null)
            {
                // Spreads the spare width evenly across the top points by adding to each point's
                // own width. Example: with w 150 and a top zone 120 wide holding 2 points, each
                // point grows by 15.
                AddItemsWidth(_topZone, (w - _topZone.TmpSize.Width) / _topZone.Points.Length);
                _topZone.BoundsInBorder = new RectangleF(0, 0, w, topH);
            }

            if (_leftZone != null)
            {
                // Left and right points share the middle-row height equally, replacing their own
                // heights: 48 over 2 points gives 24 each.
                SetItemsHeight(_leftZone, leftRightSize / _leftZone.Points.Length);
                _leftZone.BoundsInBorder = new RectangleF(0, topH, leftW, leftRightSize);
            }

            if (_rightZone != null)
            {
                SetItemsHeight(_rightZone, leftRightSize / _rightZone.Points.Length);
                _rightZone.BoundsInBorder = new RectangleF(w - rightW, topH, rightW, leftRightSize);
            }

            if (_bottomZone != null)
            {
                // Bottom points share the full width equally, replacing their own widths; their
                // height stays the length of the rotated text.
                SetItemsWidth(_bottomZone, w / _bottomZone.Points.Length);
                _bottomZone.BoundsInBorder = new RectangleF(0, h - bottomH, w,  bottomH);
            }

            // The title area is whatever the four side zones leave in the middle.
            _middleZone.BoundsInBorder = new RectangleF(leftW, topH, topBottomSize, leftRightSize);

            // The final size adds the frame gap and the padding on both sides: 150 + 2*6 + 2*8 =
            // 178 wide and 72 + 28 = 100 high.
            _size = new SizeF(w + UnitNode.BorderOffset * 2 + UnitNode.BorderPadding * 2,
                              h + UnitNode.BorderOffset * 2 + UnitNode.BorderPadding * 2);


            // Port offsets depend on the zone rectangles and point sizes set above, so they are
            // computed last.
            CalculatePortPositions();
        }




        /// <summary>
        /// Computes each point's PortPosition relative to the block's top-left corner, walking the
        /// points along their edge and centring each port on its point. With snapToGrid, the
        /// coordinate along the edge is moved to the nearest point of the view's background grid.
        /// Only side zones are visited, because the plain UnitZoneBase that ProceedModel makes for
        /// the title is not a UnitZone.
        /// </summary>
        internal void CalculatePortPositions(bool snapToGrid = true)
        {
            GoGrid grid = AppInfrastructure.Instance.DocView.BackgroundGrid;

            // Рассчитываем координаты портов
            IEnumerator<UnitZone> zones = GetZoneEnumerator<UnitZone>();
            while (zones.MoveNext())
            {
                UnitZone zone = zones.Current;
                RectangleF zoneBounds = zone.BoundsInBorder;
                PointF position = PointF.Empty;
                // The walk along the edge starts past the frame gap and padding, 14 in all; top
                // and bottom zones sit at x 0 in the frame, so nothing more is added for them.
                float offset = UnitNode.BorderOffset + UnitNode.BorderPadding;

                switch (zone.Side)
                {
                    // правая сторона 
                    case 1:
                        // Right-side ports sit on the block's right edge and start below the top
                        // zone.
                        position = new PointF(position.X + _size.Width, position.Y);
                        offset += zoneBounds.Y;
                        break;

                    // нижняя сторона 
                    case 2:
                        // Bottom-side ports sit on the block's bottom edge.
                        position = new PointF(position.X, position.Y + _size.Height);
                        break;

                    // левая сторона 
                    case 3:
                        // Left-side ports stay at x 0 and, like the right side, start below the
                        // top zone.
                        offset += zoneBounds.Y;
                        break;
                }

                foreach (var point in zone.Points)
                {
                    // выравниваем по сетке
                    float length;
                    PointF portPosition;
                    if (zone.Side == 0 || zone.Side == 2)
                    {
                        length = point.Size.Width;
                        // Example: top points 40 and 60 wide give ports at x 14 + 20 = 34 and 14 +
                        // 40 + 30 = 84 before snapping.
                        portPosition = new PointF(position.X + offset + length / 2, position.Y);
                        if (snapToGrid)
                        {
                            // Only the coordinate along the edge is snapped, so the port stays on
                            // its edge.
                            portPosition.X = grid.FindNearestGridPoint(portPosition, null).X;
                        }
                    }
                    else
                    {
                        length = point.Size.Height;
                        portPosition = new PointF(position.X, position.Y + offset + length / 2);
                        if (snapToGrid)
                        {
                            portPosition.Y = grid.FindNearestGridPoint(portPosition, null).Y;
                        }
                    }
                    point.PortPosition = portPosition;
                    offset += length;
                }
            }
        }


        /// <summary>
        /// Adds to each point's current width, which keeps the differences between label widths.
        /// </summary>
        private static void AddItemsWidth(UnitZone zone, float value)
        {
            foreach (var it in zone.Points)
            {
                it.Size = new SizeF(it.Size.Width + value, it.Size.Height);
            }
        }

        /// <summary>
        /// Overwrites each point's width, which makes all points in the zone equally wide.
        /// </summary>
        private static void SetItemsWidth(UnitZone zone, float value)
        {
            foreach (var it in zone.Points)
            {
                it.Size = new SizeF(value, it.Size.Height);
            }
        }

        /// <summary>
        /// Overwrites each point's height, which makes all points in the zone equally high.
        /// </summary>
        private static void SetItemsHeight(UnitZone zone, float value)
        {
            foreach (var it in zone.Points)
            {
                it.Size = new SizeF(it.Size.Width, value);
            }
        }

        /// <summary>
        /// Returns null when there is no builder zone or it has no point list; an empty point list
        /// still yields a zone, one with no points.
        /// </summary>
        private UnitZone TryCreateZone(BuilderDataZone sourceZone, Graphics g)
        {
            if (sourceZone == null)
            {
                return null;
            }
            List<UnitZonePoint> points = null;
            CollectZonePoints(ref points, sourceZone, g);
            return points == null ? null : CreateZone(sourceZone.Side, points);
        }


        /// <summary>
        /// Sums the point sizes along the edge and takes the largest size across it: top and bottom
        /// zones sum widths, left and right zones sum heights. Each point also gets a back
        /// reference to its zone, which ShiftPoint, MovePoint and the side settings form read.
        /// </summary>
        private UnitZone CreateZone(int side, List<UnitZonePoint> points)
        {
            var zone = new UnitZone { Side = side, Points = points.ToArray() };
            float w = 0;
            float h = 0;
            if (side == 0 || side == 2)
            {
                foreach (var it in points)
                {
                    it.Zone = zone;
                    w += it.Size.Width;
                    if (h < it.Size.Height)
                    {
                        h = it.Size.Height;
                    }
                }
            }
            else
            {
                foreach (var it in points)
                {
                    it.Zone = zone;
                    h += it.Size.Height;
                    if (w < it.Size.Width)
                    {
                        w = it.Size.Width;
                    }
                }
            }
            zone.TmpSize = new SizeF(w, h);
            return zone;
        }



        /// <summary>
        /// Builds one UnitZonePoint per model point, in list order, sizing it from its bay name
        /// measured in the label font plus 1 in each direction.
        /// </summary>
        private void CollectZonePoints(ref List<UnitZonePoint> points, BuilderDataZone sourceZone, Graphics g)
        {
            if (sourceZone.Points == null)
            {
                return;
            }
            int side = sourceZone.Side;
            if (points == null)
            {
                points = new List<UnitZonePoint>();
            }
            foreach (SchemePoint it in sourceZone.Points)
            {
                var zonePoint = new UnitZonePoint
                {
                    EquipmentId = it.EquipmentId,
                    ConnectivityNodeId = it.ConnectivityNodeId,
                    SchemeItemId = it.ItemId,
                    BayName = it.BayName,
                    Name = it.Name,
                    VoltageId = it.BaseVoltage.Id,
                    VoltageInVolts = it.BaseVoltage.VoltageInVolts
                };

                // A stored lead length is kept on the point until CreatePorts applies it to the
                // port.
                if (it.EndSegmentLength != null)
                {
                    zonePoint.TmpEndSegmentLength = Convert.ToInt32(it.EndSegmentLength.Value);
                }
                SizeF sz = g.MeasureString(zonePoint.BayName, _font);
                sz.Height += 1;
                sz.Width += 1;
                // Top labels get 8 extra width; top, left and right points are ItemHeight (24)
                // high. Bottom labels are drawn rotated, so width and height swap: such a point is
                // 24 wide and as tall as its text is long.
                switch (side)
                {
                    case 0:
                        sz = new SizeF(sz.Width + 8, UnitNode.ItemHeight);
                        break;
                    case 1:
                        sz = new SizeF(sz.Width, UnitNode.ItemHeight);
                        break;
                    case 2:
                        sz = new SizeF(UnitNode.ItemHeight, sz.Width);
                        break;
                    case 3:
                        sz = new SizeF(sz.Width, UnitNode.ItemHeight);
                        break;
                }
                zonePoint.Size = sz;
                // Index is the position within the zone; CreatePorts numbers it again the same
                // way.
                zonePoint.Index = points.Count;
                points.Add(zonePoint);
            }
        }




        /// <summary>
        /// Adds the frame first and then the ports, so the ports come later in the child order.
        /// Needs _size and PortPosition from ProceedModel.
        /// </summary>
        public void CreateChildren()
        {
            _borderRect = new GoRoundedRectangle { Selectable = false, AutoRescales = false };
            _borderRect.Corner = new SizeF(14, 14);
            Add(_borderRect);


            RectangleF bounds = new RectangleF(Position, _size);
            // The frame is inset 6 on every side: a 178 by 100 block gets a 166 by 88 frame.
            bounds.Inflate(-UnitNode.BorderOffset, -UnitNode.BorderOffset);
            _borderRect.Bounds = bounds;

            CreatePorts();

            // Colours are set only after the children exist, because ResolveColors writes to
            // _borderRect.
            ResolveColors();
        }


        /// <summary>
        /// The fill always comes from the document settings; the outline uses the settings'
        /// foreground colour while Marked and black otherwise.
        /// </summary>
        private void ResolveColors()
        {
            _borderRect.BrushColor = DocSettings.Level1BackColor;
            _borderRect.PenColor = _marked ? DocSettings.ForeColor : Color.Black;
        }



        /// <summary>
        /// Re-applies the colours so a change in document settings shows without rebuilding the
        /// block.
        /// </summary>
        void IViewObject.RefreshView()
        {
            ResolveColors();
        }



        //
        // Creating of port's
        //

        private void CreatePorts()
        {
            // Creates one port per side-zone point, facing out of its side, and places it at the
            // block's position plus the point's PortPosition.
            IEnumerator<UnitZone> zones = GetZoneEnumerator<UnitZone>();
            while (zones.MoveNext())
            {
                UnitZone zone = zones.Current;
                // The spot maps the side code to the edge the port faces; links leave and enter
                // from that edge.
                int spot = 0;
                switch (zone.Side)
                {
                    case 0: spot = GoObject.TopSide;
                        break;
                    case 1: spot = GoObject.RightSide;
                        break;
                    case 2: spot = GoObject.BottomSide;
                        break;
                    case 3: spot = GoObject.LeftSide;
                        break;
                }

                int i = 0;
                foreach (var point in zone.Points)
                {
                    // Index is renumbered here as the point's final position in its zone;
                    // LoadCustomData later uses it to keep the order across a refresh.
                    point.Index = i++;

                    Port port = CreatePort(zone, point, spot);

                    // Restores a lead length that came from the model or from the previous build
                    // of the block.
                    if (point.TmpEndSegmentLength != null)
                    {
                        port.EndSegmentLength = point.TmpEndSegmentLength.Value;
                    }

                    // The port is added to the group before it is positioned, and it is linked
                    // both ways with its point, so FindPoint(IGoPort) and Port.ZonePoint agree.
                    Add(port);
                    point.Port = port;
                    // Example: a block at (100, 50) with PortPosition (34, 0) places the port's
                    // spot for its side at (134, 50).
                    port.SetSpotLocation(spot,
                                         new PointF(Position.X + point.PortPosition.X, Position.Y + point.PortPosition.Y));
                }
            }
        }

        /// <summary>
        /// The port colour follows the point's voltage, looked up by id first and then by value in
        /// volts; when neither is found it uses the document foreground colour.
        /// </summary>
        private Port CreatePort(UnitZone zone, UnitZonePoint point, int spot)
        {
            var p = new Port
                {
                    ZonePoint = point,
                    FromSpot = spot,
                    ToSpot = spot
                };
            var voltage = AppInfrastructure.Instance.VoltageCollection.Find(point.VoltageId) ??
                          AppInfrastructure.Instance.VoltageCollection.Find(point.VoltageInVolts);
            p.BrushColor = voltage?.Color ?? DocSettings.ForeColor;
            return p;
        }


        /// <summary>
        /// Если за пределом кадра, или коэфициент масштабирования слишком мелкий, то не отображаем детали блока
        /// </summary>
        /// <param name="view">Представление, где нужно отображаются детали блока</param>
        /// <returns>Вернёт истину, если нужно отображать детали блока</returns>
        private bool NeedPaintDetails(GoView view)
        {
            float scale = view.DocScale;
            float min = 0.17f; // default
            if (view.IsPrinting)
            {
                min = min / 4;
            }
            // Example: at a scale of 0.2 the details are drawn; at 0.1 they are drawn only when
            // printing, where the threshold drops to 0.0425.
            return scale > min;
        }


        /// <summary>
        /// Paint this object.
        /// </summary>
        /// <param name="g">The <see cref="Graphics"/>.</param>
        /// <param name="view">The <see cref="GoView"/>.</param>
        public override void Paint(Graphics g, GoView view)
        {
            // base.Paint is not called, so the frame, labels, title and ports are each drawn here
            // in turn.
            bool isInAltMode = false;
            Font altFont = null;
            // Alternate mode shows each point's Name instead of its BayName, in a font sized 6 /
            // DocScale so the text keeps about the same size on screen: at scale 0.5 the font is
            // 12.
            if (view is DocView docView && docView.AltMode)
            {
                float fontSize = 6 / view.DocScale;
                altFont = new Font(_fontFamily, fontSize, FontStyle.Regular);
                isInAltMode = true;
            }

            RectangleF bounds = _borderRect.Bounds;
            // Zone rectangles are relative to the frame shrunk by the padding, so each one is
            // offset by this rectangle's corner before drawing.
            bounds.Inflate(-UnitNode.BorderPadding, -UnitNode.BorderPadding);
            // The frame is drawn at every zoom; only the parts after it are skipped when zoomed
            // out.
            _borderRect.Paint(g, view);

            if (!NeedPaintDetails(view))
            {
                // The alternate font is disposed on both exits from this method.
                altFont?.Dispose();
                return;
            }
            if (_topZone != null)
            {
                RectangleF zoneBounds = _topZone.BoundsInBorder;
                zoneBounds.Offset(bounds.X, bounds.Y);
                float x = zoneBounds.X;
                float y = zoneBounds.Y;
                // Top labels run left to right, each within its own point width; normal labels are
                // centred and alternate ones left-aligned.
                foreach (UnitZonePoint it in _topZone.Points)
                {
                    float w = it.Size.Width;
                    if (isInAltMode)
                    {
                        g.DrawString(it.Name, altFont, DocSettings.Level1ForeBrush, new RectangleF(x, y, w, it.Size.Height), _leftStringFormat);
                    }
                    else
                    {
                        g.DrawString(it.BayName, _font, DocSettings.Level1ForeBrush, new RectangleF(x, y, w, it.Size.Height), _centerStringFormat);
                    }
                    x = x + w;
                }
            }

            if (_bottomZone != null)
            {
                RectangleF zoneBounds = _bottomZone.BoundsInBorder;
                zoneBounds.Offset(bounds.X, bounds.Y);

                // it is required for rotate
                var container = g.BeginContainer();
                g.TranslateTransform(zoneBounds.X, zoneBounds.Bottom);
                // Rotating by -90 about the zone's bottom-left corner makes the local x axis point
                // up and the y axis point right, so each label reads from bottom to top. In this
                // frame, a rectangle (0, x, height, width) spans the point's text length upward
                // and its width rightward.
                g.RotateTransform(-90);

                float x = 0;
                foreach (UnitZonePoint it in _bottomZone.Points)
                {
                    if (isInAltMode)
                    {
                        g.DrawString(it.Name, altFont, DocSettings.Level1ForeBrush, new RectangleF(0, x, it.Size.Height, it.Size.Width), _leftStringFormat);
                    }
                    else
                    {
                        g.DrawString(it.BayName, _font, DocSettings.Level1ForeBrush, new RectangleF(0, x, it.Size.Height, it.Size.Width), _leftStringFormat);
                    }
                    x = x + it.Size.Width;
                }

                // Ending the container undoes the transform, so the later zones draw unrotated.
                g.EndContainer(container);
            }

            // Left labels run top to bottom, left-aligned within each point's own width.
            if (_leftZone != null)
            {
                RectangleF zoneBounds = _leftZone.BoundsInBorder;
                zoneBounds.Offset(bounds.X, bounds.Y);
                float x = zoneBounds.X;
                float y = zoneBounds.Y;
                foreach (UnitZonePoint it in _leftZone.Points)
                {
                    float h = it.Size.Height;
                    if (isInAltMode)
                    {
                        g.DrawString(it.Name, altFont, DocSettings.Level1ForeBrush, new RectangleF(x, y, it.Size.Width, it.Size.Height), _leftStringFormat);
                    }
                    else
                    {
                        g.DrawString(it.BayName, _font, DocSettings.Level1ForeBrush, new RectangleF(x, y, it.Size.Width, it.Size.Height), _leftStringFormat);
                    }
                    y = y + h;
                }
            }

            if (_rightZone != null)
            {
                RectangleF zoneBounds = _rightZone.BoundsInBorder;
                zoneBounds.Offset(bounds.X, bounds.Y);
                float x = zoneBounds.X;
                float y = zoneBounds.Y;
                foreach (UnitZonePoint it in _rightZone.Points)
                {
                    float h = it.Size.Height;
                    if (isInAltMode)
                    {
                        // Right labels use the whole zone width and are right-aligned, so they
                        // line up against the block's right edge.
                        g.DrawString(it.Name, altFont, DocSettings.Level1ForeBrush, new RectangleF(x, y, zoneBounds.Width, it.Size.Height), _rightStringFormat);
                    }
                    else
                    {
                        g.DrawString(it.BayName, _font, DocSettings.Level1ForeBrush,
                            new RectangleF(x, y, zoneBounds.Width, it.Size.Height), _rightStringFormat);
                    }
                    y = y + h;
                }
            }

            // The title is centred in the area the side zones leave free.
            if (_middleZone != null)
            {
                RectangleF zoneBounds = _middleZone.BoundsInBorder;
                zoneBounds.Offset(bounds.X, bounds.Y);
                g.DrawString(Name, _titleFont, DocSettings.Level1ForeBrush, zoneBounds, _centerStringFormat);
            }

            // Ports are drawn last so they appear over the labels.
            foreach (IGoPort port in Ports)
            {
                port.GoObject.Paint(g, view);
            }
            altFont?.Dispose();
        }



        //
        // Реакция на действия пользователя
        //

        //
        // Контекстное меню блока

        public override ContextMenuStrip GetContextMenuStrip(GoView view)
        {
            var menu = new ContextMenuStrip();
            var showLinkagesMenuItem = new ToolStripMenuItem { Text = @"Выделить связи узла", Image = Properties.Resources.BulbOn };
            showLinkagesMenuItem.Click += (s, ea) => ShowLinkagesCommand();
            menu.Items.Add(showLinkagesMenuItem);
            var markMenuItem = new ToolStripMenuItem { Text = @"Выделить узел", Image = Properties.Resources.BulbOn };
            markMenuItem.Click += (s, ea) => MarkCommand();
            menu.Items.Add(markMenuItem);
            // Rotation codes 1, 2 and 3 select clockwise, anticlockwise and 180 degrees in
            // RotateCommand.
            menu.Items.Add(new ToolStripMenuItem(@"Повернуть на 90 по часовой стрелке", null, (s, e) => RotateCommand(1)));
            menu.Items.Add(new ToolStripMenuItem(@"Повернуть на 90 против часовой стрелке", null, (s, e) => RotateCommand(2)));
            menu.Items.Add(new ToolStripMenuItem(@"Повернуть на 180", null, (s, e) => RotateCommand(3)));
            menu.Items.Add(@"-");
            menu.Items.Add(new ToolStripMenuItem(@"Обновить", null, RefreshCommand));
           
            return menu.Items.Count > 0 ? menu : null;
        }

        /// <summary>
        /// Marking and link display are handled by the document view; the block only passes itself.
        /// </summary>
        private void MarkCommand()
        {
            AppInfrastructure.Instance.DocView.MarkObject(this);
        }

        private void ShowLinkagesCommand()
        {
            AppInfrastructure.Instance.DocView.ShowConductingLinkages(this);
        }


        
        /// <summary>
        /// Rotates by rebuilding from the block's current state with a new HiVoltageSide; points
        /// keep their order and lead lengths, and RefreshDataCore reattaches the links. A
        /// checkpoint is recorded before the rebuild.
        /// </summary>
        private void RotateCommand(int code)
        {
            // CreateForCustomize reads the block's own zones rather than the model, so a rotation
            // does not pick up model changes.
            BuilderData data = BuilderData.CreateForCustomize(this);
            switch (code)
            {
                case 1:
                    data.Rotate90Clockwise();
                    break;
                case 2:
                    data.Rotate90AntiClockwise();
                    break;
                case 3:
                    data.Rotate180();
                    break;
            }

            AppInfrastructure.Instance.CheckpointManager.AddCheckpoint(true, @"Вращение");
            RefreshDataCore(data);
        }





        public override void Clear()
        {
            // After the base removes all children, the zone references are dropped as well, so the
            // enumerators and finders return nothing until the block is built again.
            base.Clear();
            _topZone = null;
            _leftZone = null;
            _rightZone = null;
            _bottomZone = null;
            _middleZone = null;

        }


        /// <summary>
        /// Yields zones in the order top, left, right, bottom, middle, skipping null slots and any
        /// zone that is not of type T.
        /// </summary>
        public IEnumerator<T> GetZoneEnumerator<T>() where T : UnitZoneBase
        {
            if (_topZone is T zone1)
            {
                yield return zone1;
            }
            if (_leftZone is T zone2)
            {
                yield return zone2;
            }
            if (_rightZone is T zone3)
            {
                yield return zone3;
            }
            if (_bottomZone is T zone4)
            {
                yield return zone4;
            }
            if (_middleZone is T zone5)
            {
                yield return zone5;
            }
        }


        /// <summary>
        /// Flattens the side zones into one sequence of points, in the zone order above and in each
        /// zone's point order.
        /// </summary>
        public IEnumerator<UnitZonePoint> GetPointEnumerator()
        {
            IEnumerator<UnitZone> zones = GetZoneEnumerator<UnitZone>();
            while (zones.MoveNext())
            {
                UnitZone zone = zones.Current;
                if (zone.Points == null)
                {
                    continue;
                }
                foreach (var point in zone.Points)
                {
                    yield return point;
                }
            }
        }


        public UnitZonePoint FindPoint(int schemeItemId)
        {
            // Zero means no item id, so it never matches; otherwise the first point in enumeration
            // order with that id is returned, or null if there is none.
            if (schemeItemId == 0)
            {
                return null;
            }
            IEnumerator<UnitZonePoint> e = GetPointEnumerator();
            while (e.MoveNext())
            {
                UnitZonePoint zonePoint = e.Current;
                if (zonePoint.SchemeItemId == schemeItemId)
                {
                    return zonePoint;
                }
            }
            return null;
        }


        /// <summary>
        /// Matches by reference to each point's port; a port that this block did not create gives
        /// null.
        /// </summary>
        public UnitZonePoint FindPoint(IGoPort port)
        {
            IEnumerator<UnitZonePoint> e = GetPointEnumerator();
            while (e.MoveNext())
            {
                UnitZonePoint zonePoint = e.Current;
                if (zonePoint.Port == port)
                {
                    return zonePoint;
                }
            }
            return null;
        }


        /// <summary>
        /// Collects every point at the given voltage across all side zones; the list is empty when
        /// none match.
        /// </summary>
        public List<UnitZonePoint> FindPoints(int voltageInVolts)
        {
            List<UnitZonePoint> points = new List<UnitZonePoint>();
            IEnumerator<UnitZonePoint> e = GetPointEnumerator();
            while (e.MoveNext())
            {
                UnitZonePoint zonePoint = e.Current;
                if (zonePoint.VoltageInVolts == voltageInVolts)
                {
                    points.Add(zonePoint);
                }
            }
            return points;
        }


        //
        // Обновление данных блока при изменении данных модели.
        //
        // Этот узел не меняют свой id (не становится новым), 
        // меняется только содержимое или унаследованные сущности


        #region -"Обновление" -

        private void RefreshCommand(object sender, EventArgs e)
        {
            RefreshData();
        }

        public void RefreshData()
        {
            // Looks up this block's scheme by SchemeId and rebuilds from it, keeping
            // HiVoltageSide, point order and lead lengths.
            Scheme scheme = AppInfrastructure.Instance.GetSchemeCollection(false, false, true).Find(SchemeId);
            if (scheme == null)
            {
                // A block whose scheme is missing from the model is not rebuilt; the exception
                // goes on to the caller.
                throw new BelbenoException($@"Подстанции (SchemeId:{SchemeId}) нет в CIM-модели");
            }

            RefreshDataCore(BuilderData.CreateForRefresh(scheme, this));
        }


        public void RefreshData(Scheme sub)
        {
            // Rebuilds only when the given scheme has this block's SchemeId, so the same scheme
            // can be offered to every block and only the matching one changes.
            if (SchemeId != sub.SchemeId)
            {
                return;
            }
            RefreshDataCore(BuilderData.CreateForRefresh(sub, this));
        }

        

        // Данная процедура позволяет безопасно удалить все дочерние элементы данного узла
        // при этом кэшируем все связи с клеммами данного узла
        // данные связи будут удалены
        // Затем создаём содержимое узла заново (возможно такие клеммы тоже будут свежими)
        // затем восстанавливаем удалённые связи с этими клеммами (поиск клемм по идентификатору)
        // в результате получаем узел с обновленными данными (если узел был не разорван, торчащие свзяи 
        // будут удалены)

        internal void RefreshDataCore(BuilderData builderData)
        {
            // Undo history is cleared and recording is suspended during the rebuild, so the
            // rebuild itself is not undoable; the previous SkipsUndoManager value is put back in
            // finally.
            bool oldSkipsUndoManager = false;
            var doc = Document as Doc;
            if (doc != null)
            {
                doc.UndoManager.Clear();
                oldSkipsUndoManager = doc.SkipsUndoManager;
                doc.SkipsUndoManager = true;
            }


            try
            {
                List<IGoLink> cachedLinks = new List<IGoLink>();

                // кэшируем связи и их конечные порты
                // у каждой связи свойство UserFlags указывает сохранённый идентификатор порта
                // если UserFlags содержит отрицательное число, связь входит в порт (в IN клемму)
                IEnumerator<UnitZonePoint> e = GetPointEnumerator();
                while (e.MoveNext())
                {
                    UnitZonePoint zonePoint = e.Current;
                    Port port = zonePoint.Port;
                    foreach (IGoLink link in port.DestinationLinks)
                    {
                        // Links are made movable while they are detached, and made immovable again
                        // once they are reattached below.
                        link.GoObject.Movable = true;
                        // Example: a link leaving the port of item 57 stores 57, and one entering
                        // that port stores -57. A port whose item id is 0 stores 0, which
                        // FindPoint rejects, so such links are unlinked below.
                        link.UserFlags = zonePoint.SchemeItemId;
                        cachedLinks.Add(link);
                    }
                    foreach (IGoLink link in port.SourceLinks)
                    {
                        link.GoObject.Movable = true;
                        link.UserFlags = -zonePoint.SchemeItemId;
                        cachedLinks.Add(link);
                    }

                }

                // Caching must come before Clear, because Clear removes the old ports and drops
                // the zones that the enumeration above walks.
                Clear();  // отключает доску
                // The builder data was prepared from the old state before this call, since it may
                // read old points and ports that Clear has now removed.
                BuildNodeCore(builderData);  // создаёт содержимое
                
                // восстанавливаем ранее удалённые связи
                foreach (IGoLink it in cachedLinks)
                {
                    int id = (it.UserFlags < 0) ? -it.UserFlags : it.UserFlags;
                    UnitZonePoint point = FindPoint(id);  // находим порт по сохранённому статическому идентификатору
                    // Links whose item no longer exists in the rebuilt block are removed rather
                    // than left hanging.
                    if (point == null)  // если нет удаляем связь
                    {
                        it.Unlink();
                        continue;
                    }
                    // входящая или исходящая связь
                    if (it.UserFlags > 0)
                    {
                        it.FromPort = point.Port; // соединяем это с найденным портом
                        it.GoObject.Movable = false; // запискиронваем
                    }
                    else
                    {
                        it.ToPort = point.Port; // соединяем это с найденным портом
                        it.GoObject.Movable = false; // запискиронваем
                    }

                }
            }
            finally
            {
                if (doc != null)
                {
                    doc.SkipsUndoManager = oldSkipsUndoManager;
                    // The document is marked modified even though undo was suppressed, and the
                    // main form's tools are refreshed.
                    doc.ForceModifiedToTrue();

                    MainForm.Instance.UpdateTools();
                }
            }
        }

        #endregion

        #region -  Port  -

        /// <summary>
        /// Class of data and methods to interconnection of IGo objects. 
        /// </summary>
        [Serializable]
        public class Port : GoPort, INodePort
        {

            /// <summary>
            /// Ports cannot be selected on their own, are 11 by 11 ellipses and accept links in
            /// both directions; CreatePort replaces the red brush with a voltage colour.
            /// </summary>
            public Port()
            {
                Selectable = false;
                AutoRescales = false;

                Size = new SizeF(11, 11);
                Style = GoPortStyle.Ellipse;
                BrushColor = Color.Red;

                IsValidFrom = true;
                IsValidTo = true;
            }


            /// <summary>
            /// Данные порта
            /// </summary>
            public UnitZonePoint ZonePoint { get; set; }


            /// <summary>
            /// Блок
            /// </summary>
            public new UnitNode Node => (UnitNode)base.Node;
            INode INodePort.Node => Node;


            /// <summary>
            /// Gives the lead length as a whole number for the integer input form; Convert.ToInt32
            /// rounds to the nearest integer.
            /// </summary>
            public int EndSegmentLengthAsInteger() => Convert.ToInt32(EndSegmentLength);


            /// <summary>
            /// Adds nothing to the base hover handling.
            /// </summary>
            public override bool OnHover(GoInputEventArgs evt, GoView view)
            {
                return base.OnHover(evt, view);
            }


            /// <summary>
            /// The tooltip shows the point's full Name, while the block draws its BayName.
            /// </summary>
            public override string GetToolTip(GoView view)
            {
                if (ZonePoint != null)
                {
                    return ZonePoint.Name;
                }
                return base.GetToolTip(view);
            }


            public override bool OnDoubleClick(GoInputEventArgs evt, GoView view)
            {
                // A double-click opens the bay chooser only on an unlinked port, and it reports
                // the event as handled either way.
                if (LinksCount == 0)
                {
                    ChoiceLinkToCommand(view);
                }
                return true;
            }


            public override ContextMenuStrip GetContextMenuStrip(GoView view)
            {
                var menu = new ContextMenuStrip();

                // The menu depends on whether the port is linked: unlinked ports offer the bay
                // chooser and linked ones the link display. Linking to a remembered port appears
                // only while a port is remembered.
                if (LinksCount == 0)
                {
                    menu.Items.Add(new ToolStripMenuItem(@"Соединить с ячейкой подстанции", null, (s, e) => ChoiceLinkToCommand(view)));
                    menu.Items.Add(@"-");
                }
                else
                {
                    menu.Items.Add(new ToolStripMenuItem(@"Выделить связи ячейки", Properties.Resources.BulbOn, (s, e) => ShowLinkagesCommand()));
                    menu.Items.Add(@"-");
                }
                menu.Items.Add(new ToolStripMenuItem(@"Запомнить порт как #1", null, RememberPortCommand));
                if (AppInfrastructure.Instance.MemPort != null)
                {
                    menu.Items.Add(new ToolStripMenuItem(@"Соединить с портом #1", null, LinkToRememberedPortCommand));
                }
                menu.Items.Add(@"-");
                menu.Items.Add(new ToolStripMenuItem(@"Настроить ячейки", null, (s, e) => CustomizeSideCommand(view)));
                menu.Items.Add(new ToolStripMenuItem(@"Изменить длину ввода", null, (s, e) => ChangeEndSegmentLengthCommand(view)));
                menu.Items.Add(new ToolStripMenuItem(@"Переместить порт вперед", null, (s, e) => MovePortCommand(+1)));
                menu.Items.Add(new ToolStripMenuItem(@"Переместить порт назад", null, (s, e) => MovePortCommand(-1)));
               
                return menu.Items.Count > 0 ? menu : null;
            }

            private void ChoiceLinkToCommand(GoView view)
            {
                // The chooser opens at the screen point of the last input and lists bays at this
                // port's voltage; a null result creates no link.
                var pt = view.PointToScreen(view.LastInput.ViewPoint);
                UnitZonePoint point = ChoiceBayForm.Execute(ZonePoint.VoltageInVolts, @"Соединить с ячейкой подстанции", pt);
                if (point != null)
                {
                    AppInfrastructure.Instance.DocView.CreateLink(this, point.Port);
                }
            }

            /// <summary>
            /// Shows each attached link that is a LinkBase; other link types are skipped.
            /// </summary>
            private void ShowLinkagesCommand()
            {
                DocView docView = AppInfrastructure.Instance.DocView;
                foreach (IGoLink it in Links)
                {
                    if (it is LinkBase link)
                    {
                        docView.ShowConductingLinkage(link);
                    }
                }
            }


            /// <summary>
            /// Opens the side settings for the zone that this port's point belongs to.
            /// </summary>
            private void CustomizeSideCommand(GoView view)
            {
                CustomizeNodeSideForm.Execute(Node, ZonePoint.Zone);
            }


            /// <summary>
            /// The remembered port is shared application state and is kept until a link to it is
            /// made.
            /// </summary>
            private void RememberPortCommand(object sender, EventArgs e)
            {
                AppInfrastructure.Instance.MemPort = this;
            }


            private void LinkToRememberedPortCommand(object sender, EventArgs e)
            {
                var port = AppInfrastructure.Instance.MemPort;
                if (port == null)
                {
                    return;
                }
                AppInfrastructure.Instance.DocView.CreateLink(this, port);
                // After linking, the remembered port is forgotten, so each remembered port serves
                // one link.
                AppInfrastructure.Instance.MemPort = null;
            }


            private void ChangeEndSegmentLengthCommand(GoView view)
            {
                int value = EndSegmentLengthAsInteger();
                // Accepts a length from 0 to 500; on cancel nothing changes.
                if (InputIntegerForm.Execute("", "Длина ввода", 0, 500, ref value))
                {
                    // The length change and the rerouting form one view transaction.
                    view.StartTransaction();
                    EndSegmentLength = value;
                    // Only the first link is rerouted; when there is no routable first link, no
                    // route is computed.
                    if (Links.First is IGoRoutable route)
                    {
                        route.CalculateRoute();
                    }
                    view.FinishTransaction("");
                }
            }


            private void MovePortCommand(int shift)
            {
                UnitNode node = Node;
                
                // Reorders by rebuilding: the builder is made from the block's current state, so
                // each entry still knows its old point and ShiftPoint can find it.
                BuilderData data = BuilderData.CreateForCustomize(node);
                data.ShiftPoint(ZonePoint, shift);
                node.RefreshDataCore(data);

            }


            /// <summary>
            /// The voltage comes from the point this port belongs to.
            /// </summary>
            public int GetVoltageInVolts()
            {
                return ZonePoint.VoltageInVolts;
            }

            public override bool IsValidLink(IGoPort toPort)
            {
                // A link is refused when the other end is a node port and IsValidLinkWith rejects
                // the pair; otherwise the base rules decide.
                if (toPort is INodePort nodePort && !this.IsValidLinkWith(nodePort))
                {
                    return false;
                }
                return base.IsValidLink(toPort);
            }

            public override void Paint(Graphics g, GoView view)
            {
                base.Paint(g, view);
                // Unlinked ports get a goldenrod outline over the normal fill, which makes open
                // connections visible.
                if (LinksCount == 0)
                {
                    RectangleF r = Bounds;
                    GoShape.DrawEllipse(g, view, Pens.Goldenrod, Brush, r.X, r.Y, r.Width, r.Height);
                }
            }

        }

        #endregion


        #region - BuilderData -

        /// <summary>
        /// Holds the four side groups of model points and HiVoltageSide before a build. It is made
        /// only through the static factories, which take the data from the model, from the model
        /// plus the old block, or from the block alone.
        /// </summary>
        internal class BuilderData
        {

            /// <summary>
            /// Only a new-node build lets ProceedModel copy the scheme's id.
            /// </summary>
            public bool IsNewNode { get; private set; }

            /// <summary>
            /// Сторона, где должен отображаться ввод первичного рапряжения
            /// </summary>
            /// <remarks>
            /// По умолчанию - сверху.
            /// Параметр отвечает также за разворот изображения. Вращение изображения задаётся этим параметром.
            /// </remarks>
            public int HiVoltageSide { get; private set; }


            /// <summary>
            /// Null for data from CreateForCustomize, so ProceedModel keeps the block's name and
            /// id.
            /// </summary>
            public Scheme Scheme { get; private set; }

            /// <summary>
            /// Zone slots by side; a slot is null when no group is placed on that side.
            /// </summary>
            public BuilderDataZone TopZone { get; private set; }
            public BuilderDataZone BottomZone { get; private set; }
            public BuilderDataZone RightZone { get; private set; }
            public BuilderDataZone LeftZone { get; private set; }


            /// <summary>
            /// Данные для нового блока
            /// </summary>
            /// <param name="scheme"></param>
            /// <returns></returns>
            public static BuilderData CreateForNewNode(Scheme scheme)
            {
                // A new block always puts the high-voltage group on top.
                BuilderData data = CreateForSubstation(scheme, 0, null);
                data.IsNewNode = true;
                return data;
            }


            /// <summary>
            /// Данные для обновления данных отчёта
            /// </summary>
            /// <param name="scheme"></param>
            /// <param name="node"></param>
            /// <returns></returns>
            public static BuilderData CreateForRefresh(Scheme scheme, UnitNode node)
            {
                // Keeps the block's current orientation; with a null node the high-voltage group
                // goes on top and no custom data is loaded.
                return CreateForSubstation(scheme, node?.HiVoltageSide ?? 0, node);
            }



            /// <summary>
            /// Groups are loaded from the model first; custom data from the old block then copies
            /// lead lengths and point order onto them.
            /// </summary>
            private static BuilderData CreateForSubstation(Scheme scheme, int hiVoltageSide, UnitNode node)
            {
                BuilderData data = new BuilderData();
                data.LoadSubstation(scheme, hiVoltageSide);
                if (node != null)
                {
                    data.LoadCustomData(node);
                }
                return data;
            }


            /// <summary>
            /// Uses only the block's current state; the model is not consulted.
            /// </summary>
            public static BuilderData CreateForCustomize(UnitNode node)
            {
                BuilderData data = new BuilderData();
                data.LoadData(node);
                return data;

            }



            /// <summary>
            /// Private, so data is made only through the factories above.
            /// </summary>
            private BuilderData()
            {
            }



            /// <summary>
            /// As in UnitNode.SetZone, a null zone or a side outside 0 to 3 is ignored.
            /// </summary>
            internal void SetZone(BuilderDataZone zone)
            {
                if (zone == null)
                {
                    return;
                }
                switch (zone.Side)
                {
                    case 0:
                        TopZone = zone;
                        break;
                    case 1:
                        RightZone = zone;
                        break;
                    case 2:
                        BottomZone = zone;
                        break;
                    case 3:
                        LeftZone = zone;
                        break;
                }
            }



            //
            // Данные подстанции
            //

            private void LoadSubstation(Scheme scheme, int hiVoltageSide)
            {
                HiVoltageSide = hiVoltageSide;
                Scheme = scheme;

                // Places the composition groups clockwise from the high-voltage side: high at
                // HiVoltageSide, the additional levels one step on, low two steps on and trans
                // three. Example: HiVoltageSide 1 puts high on the right, the additional levels at
                // the bottom, low on the left and trans on top.
                scheme.CollectComposition
                    (
                        out SchemeVoltageLevel high, 
                        out SchemeVoltageLevel low, 
                        out SchemeVoltageLevel trans, 
                        out List<SchemeVoltageLevel> additionals
                    );


                List<SchemePoint> items;
                // A group with no points makes no zone, so its side stays empty.
                if (TryCollectItems(out items, high))
                {
                    SetZone(CreateZone(hiVoltageSide%4, items));
                }

                if (TryCollectItems(out items, additionals))
                {
                    SetZone(CreateZone((hiVoltageSide+1)%4, items));
                }

                if (TryCollectItems(out items, low))
                {
                    SetZone(CreateZone((hiVoltageSide+2)%4, items));
                }

                if (TryCollectItems(out items, trans))
                {
                    SetZone(CreateZone((hiVoltageSide+3)%4, items));
                }
            }


            private static bool TryCollectItems(out List<SchemePoint> points, List<SchemeVoltageLevel> voltageLevels)
            {
                points = null;
                if (voltageLevels == null)
                {
                    return false;
                }
                // All additional levels share one side: each level's points are sorted by bay name
                // and appended in level order.
                foreach (SchemeVoltageLevel it in voltageLevels)
                {
                    CollectItems(ref points, it);
                }
                // True only when at least one point was found.
                return points != null && points.Count > 0;
            }


            private static bool TryCollectItems(out List<SchemePoint> points, SchemeVoltageLevel voltageLevel)
            {
                points = null;
                if (voltageLevel == null)
                {
                    return false;
                }
                CollectItems(ref points, voltageLevel);
                return points != null && points.Count > 0;
            }



            /// <summary>
            /// Создаёт клеммы подстанции
            /// Записывает записанные ранее (если таковые были) размеры линий
            /// </summary>
            /// <param name="points"></param>
            /// <param name="voltageLevel"></param>
            private static void CollectItems(ref List<SchemePoint> points, SchemeVoltageLevel voltageLevel)
            {
                // A missing level, or a level without points, adds nothing and leaves points as it
                // was.
                if (voltageLevel == null)
                {
                    return;
                }

                if (voltageLevel.Points == null)
                {
                    return;
                }

                // После объединения уровней, порты с одинаковыми названиями ячеек будучи записаны ves-ом нужно выравнять
                List<SchemePoint> list = voltageLevel.Points.ToList();
                // Sorts a new list of the level's points by bay name using ordinal comparison, so
                // the order of the level's own collection is not changed.
                list.Sort((it1, it2) => string.Compare(it1.BayName, it2.BayName, StringComparison.Ordinal));

                // The list is created on first use, so callers see null when no level had points.
                if (points == null)
                {
                    points = new List<SchemePoint>();
                }

                foreach (SchemePoint sourcePoint in list)
                {
                    // These are the level's own SchemePoint instances, not copies. BaseVoltage,
                    // and later EndSegmentLength and SourceZonePoint, are written onto the model objects.
                    sourcePoint.BaseVoltage = voltageLevel.BaseVoltage;
                    points.Add(sourcePoint);
                }
            }





            private BuilderDataZone CreateZone(int side, List<SchemePoint> points)
            {
                return new BuilderDataZone { Side = side, Points = points };
            }


            /// <summary>
            /// Pairs each new zone with the old block's zone in the same slot, so matches are found
            /// only on the same side.
            /// </summary>
            private void LoadCustomData(UnitNode node)
            {
                LoadCustomData(TopZone, node._topZone);
                LoadCustomData(RightZone, node._rightZone);
                LoadCustomData(BottomZone, node._bottomZone);
                LoadCustomData(LeftZone, node._leftZone);
            }


            private void LoadCustomData(BuilderDataZone zone, UnitZone sourceZone)
            {
                // Nothing is done when either the new or the old zone is missing.
                if (zone == null || sourceZone == null)
                {
                    return;
                }
                if (zone.Points == null)
                {
                    return;
                }
                // заполнили данными
                foreach (SchemePoint destPoint in zone.Points)
                {
                    // Points without an item id cannot be matched to the old block.
                    if (destPoint.ItemId == 0)
                    {
                        continue;
                    }
                    UnitZonePoint sourcePoint = sourceZone.FindPoint(destPoint.ItemId);

                    if (sourcePoint == null)
                    {
                        continue;
                    }
                    // A matched point takes its lead length from the old port, so a length set by
                    // the user survives a refresh.
                    destPoint.EndSegmentLength = sourcePoint.Port.EndSegmentLength;
                    destPoint.SourceZonePoint = sourcePoint;

                }
                // отсортировали
                zone.Points.Sort((it1, it2) =>
                {
                    // Matched points come first, in their old order, and unmatched (new) points go
                    // after them. Example: an old order B, A with new points A, B, C gives B, A,
                    // C.
                    if (it1.SourceZonePoint != null)
                    {
                        return it2.SourceZonePoint != null ? it1.SourceZonePoint.Index.CompareTo(it2.SourceZonePoint.Index) : -1;
                    }
                    return it2.SourceZonePoint != null ? 1 : 0;
                });
                // очистили данными
                foreach (SchemePoint it in zone.Points)
                {
                    // The links back to the old points are cleared, so data built for a refresh
                    // finds nothing in ShiftPoint or MovePoint.
                    it.SourceZonePoint = null;
                }       
            }





            //
            //  Данные уже существующего объекта
            //

            private void LoadData(UnitNode sourceNode)
            {
                // Builds only from the node's current state, with no model lookup. SourceZonePoint points
                // back at the old UnitZonePoint, so ShiftPoint and MovePoint can find the entry to
                // move.
                HiVoltageSide = sourceNode.HiVoltageSide;
                // Each zone keeps the side slot it had in the block.
                TopZone = TryCreateZone(0, sourceNode._topZone);
                RightZone = TryCreateZone(1, sourceNode._rightZone);
                BottomZone = TryCreateZone(2, sourceNode._bottomZone);
                LeftZone = TryCreateZone(3, sourceNode._leftZone);
            }


            private BuilderDataZone TryCreateZone(int side, UnitZone sourceZone)
            {
                if (sourceZone == null)
                {
                    return null;
                }
                // An absent zone, or one without a point list, gives null.
                if (sourceZone.Points == null)
                {
                    return null;
                }

                List<SchemePoint> points = new List<SchemePoint>();

                foreach (UnitZonePoint sourcePoint in sourceZone.Points)
                {
                    // The voltage is looked up by id and then by value in volts, as in CreatePort;
                    // it can be null.
                    BaseVoltage voltage = AppInfrastructure.Instance.VoltageCollection.Find(sourcePoint.VoltageId) ??
                                          AppInfrastructure.Instance.VoltageCollection.Find(sourcePoint.VoltageInVolts);

                    // The lead length is read from the existing port, so the block must already
                    // have been built with ports.
                    var point = new SchemePoint
                        {
                            EquipmentId = sourcePoint.EquipmentId,
                            ConnectivityNodeId = sourcePoint.ConnectivityNodeId,
                            ItemId = sourcePoint.SchemeItemId,
                            Name = sourcePoint.Name, 
                            BayName = sourcePoint.BayName,
                            BaseVoltage = voltage,
                            EndSegmentLength = sourcePoint.Port.EndSegmentLength,
                            SourceZonePoint = sourcePoint
                        };
                    points.Add(point);
                }

                return new BuilderDataZone { Side = side, Points = points };
            }



            /// <summary>
            /// Переворачивает изображение
            /// </summary>
            public void Rotate90Clockwise()
            {
                // One step clockwise: top becomes right, right becomes bottom, and 3 wraps to 0.
                ChangeHiVoltageSide((HiVoltageSide + 1) % 4);
            }


            /// <summary>
            /// Adding 3 modulo 4 is one step anticlockwise, so 0 becomes 3.
            /// </summary>
            public void Rotate90AntiClockwise()
            {
                ChangeHiVoltageSide((HiVoltageSide + 3) % 4);
            }


            /// <summary>
            /// Two steps in either direction: top and bottom swap, and so do left and right.
            /// </summary>
            public void Rotate180()
            {
                ChangeHiVoltageSide((HiVoltageSide + 2) % 4);
            }




            /// <summary>
            /// Moves every zone by the same number of steps, which keeps the zones' positions
            /// relative to each other; nothing changes when the side is already newValue.
            /// </summary>
            public void ChangeHiVoltageSide(int newValue)
            {
                int oldValue = HiVoltageSide;
                if (oldValue == newValue)
                {
                    return;
                }
                // Adding 4 keeps the difference non-negative: going from 3 to 0 gives a shift of
                // (4 + 0 - 3) % 4 = 1.
                int shift = (4 + newValue - oldValue) % 4;

                BuilderDataZone tzone = TopZone; 
                BuilderDataZone rzone = RightZone;
                BuilderDataZone bzone = BottomZone; 
                BuilderDataZone lzone = LeftZone;
                // All slots are cleared first, so a slot that receives no zone after the shift
                // ends up empty instead of keeping its old zone.
                TopZone = null;
                RightZone = null;
                BottomZone = null;
                LeftZone = null;

                ShiftZone(tzone ,shift);
                ShiftZone(rzone, shift);
                ShiftZone(bzone, shift);
                ShiftZone(lzone, shift);

                HiVoltageSide = newValue;

            }

            private void ShiftZone(BuilderDataZone zone, int shift)
            {
                if (zone == null)
                {
                    return;
                }
                // Example: a left zone (3) shifted by 1 becomes the top zone (0).
                zone.Side = (zone.Side + shift) % 4;
                SetZone(zone);
            }




            /// <summary>
            /// Moves the entry for sourcePoint by shift places within its zone, clamped to the
            /// ends; it finds only entries whose SourceZonePoint was set by CreateForCustomize, and
            /// does nothing when there is no match.
            /// </summary>
            public void ShiftPoint(UnitZonePoint sourcePoint, int shift)
            {
                // The zone is chosen by the old point's side, which matches the slot as long as no
                // rotation happened after the data was built.
                BuilderDataZone zone = GetZone(sourcePoint.Zone.Side);
                if (zone == null)
                {
                    return;
                }

                for (int i = 0; i < zone.Points.Count; i++)
                {
                    SchemePoint point = zone.Points[i];
                    if (sourcePoint == point.SourceZonePoint)
                    {
                        // удаляем что нужно переместить
                        zone.Points.RemoveAt(i);
                        
                        // рассчитали новую позицию
                        int idx = i + shift;
                        // The new position is taken in the list with the entry already removed.
                        // Example: among three entries, moving the last by +1 gives 3, clamped to
                        // 2, so it stays last; moving the first by -1 clamps to 0.
                        if (idx < 0)
                        {
                            idx = 0;
                        }
                        if (idx > zone.Points.Count)
                        {
                            idx = zone.Points.Count;
                        }

                        zone.Points.Insert(idx, point);
                        return;
                    }
                }
            }


            /// <summary>
            /// Like ShiftPoint, but to an absolute index clamped between 0 and the list length
            /// after removal; nothing happens if the point is not found.
            /// </summary>
            public void MovePoint(UnitZonePoint sourcePoint, int newIndex)
            {
                BuilderDataZone zone = GetZone(sourcePoint.Zone.Side);
                if (zone == null)
                {
                    return;
                }

                for (int i = 0; i < zone.Points.Count; i++)
                {
                    SchemePoint point = zone.Points[i];
                    if (sourcePoint == point.SourceZonePoint)
                    {
                        // удаляем что нужно переместить
                        zone.Points.RemoveAt(i);

                        // рассчитали новую позицию
                        if (newIndex < 0)
                        {
                            newIndex = 0;
                        }
                        if (newIndex > zone.Points.Count)
                        {
                            newIndex = zone.Points.Count;
                        }

                        zone.Points.Insert(newIndex, point);
                        return;
                    }
                }
            }




            /// <summary>
            /// Side codes outside 0 to 3 give null.
            /// </summary>
            internal BuilderDataZone GetZone(int side)
            {
                switch (side)
                {
                    case 0: return TopZone;
                    case 1: return RightZone;
                    case 2: return BottomZone;
                    case 3: return LeftZone;
                    default: return null;
                }
            }


        }





        /// <summary>
        /// Side code and model points for one zone; the point list is edited in place by sorting,
        /// shifting and moving.
        /// </summary>
        internal class BuilderDataZone
        {
            /// <summary>
            /// Side code: 0 top, 1 right, 2 bottom, 3 left.
            /// </summary>
            public int Side { get; set; }
            public List<SchemePoint> Points { get; set; }
        }

        #endregion

    }


}
