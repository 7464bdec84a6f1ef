/*
 * Lets the user reorder the bays on one side of a substation unit, then rebuilds the unit in that
 * order. Execute copies the zone's points into a bindable list that the ListBox shows. The up and
 * down buttons move the selected point within that list, not in the node. Only on OK does Reorder
 * pass each new position into builder data and refresh the node, so cancel leaves the node as it
 * was.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using AppNs.Model.DocObjects;
using Belbeno.WinForms.Common.ComponentModel;

namespace AppNs.Forms
{
    /// <summary>
    /// Порядок ячеек одной стороны блока подстанции.
    /// </summary>
    public class CustomizeNodeSideForm : DialogForm
    {
        /// <summary>
        /// The ListBox reads this list as its DataSource; every move acts on this list until
        /// Reorder applies it to the node.
        /// </summary>
        private readonly BindingListEx<UnitZonePoint> _points = new BindingListEx<UnitZonePoint>();

        private CustomizeNodeSideForm(UnitNode node) : base("Настроить ячейки: " + node.Name)
        {
            var list = new ListBox { DisplayMember = "Name", Dock = DockStyle.Fill, DataSource = _points };
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, Dock = DockStyle.Right, Width = 90 };
            var upButton = new Button { Text = "Вверх" };
            var downButton = new Button { Text = "Вниз" };
            upButton.Click += (s, e) => MoveSelected(list, -1);
            downButton.Click += (s, e) => MoveSelected(list, +1);
            buttons.Controls.Add(upButton);
            buttons.Controls.Add(downButton);
            ClientSize = new Size(420, 340);
            // Вместо таблицы полей - список.
            Controls.Remove(Table);
            Controls.Add(buttons);
            Controls.Add(list);
            list.BringToFront();
        }

        private void MoveSelected(ListBox list, int shift)
        {
            if (!(list.SelectedItem is UnitZonePoint point))
            {
                return;
            }

            if (shift < 0)
            {
                _points.MoveUp(point);
            }
            else
            {
                _points.MoveDown(point);
            }

            // The move changes the item's position, so it is selected again; repeated clicks then
            // keep moving the same point.
            list.SelectedItem = point;
        }

        public static void Execute(UnitNode node, UnitZone zone)
        {
            using (var form = new CustomizeNodeSideForm(node))
            {
                foreach (var point in zone.Points)
                {
                    // Points are added after the form is built, into the list the ListBox is
                    // already bound to.
                    form._points.Add(point);
                }

                if (form.ShowDialog() == DialogResult.OK)
                {
                    Reorder(node, form._points);
                }
            }
        }

        /// <summary>
        /// Перестраивает блок так, чтобы ячейки стороны шли в порядке points.
        /// </summary>
        internal static void Reorder(UnitNode node, IList<UnitZonePoint> points)
        {
            var data = UnitNode.BuilderData.CreateForCustomize(node);
            for (var i = 0; i < points.Count; i++)
            {
                // Each point is sent to its index in the edited list; for example, with the order
                // B, A, C, point A gets MovePoint(A, 1).
                data.MovePoint(points[i], i);
            }

            // Перестройка блока очищает историю отмены, поэтому прежний вид сохраняется в
            // контрольной точке.
            AppInfrastructure.Instance.CheckpointManager.AddCheckpoint(true, "Настройка ячеек");
            // The checkpoint is taken before RefreshDataCore, so the saved copy still holds the
            // old bay order; taken after, it would record the new one.
            node.RefreshDataCore(data);
        }
    }
}
