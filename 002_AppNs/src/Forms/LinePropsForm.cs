/*
 * Edits a line's name, type and length. The constructor only reads the roaming data, which may be
 * absent, and the dialog shows it. On OK, Apply writes the fields into roaming data supplied by
 * EnsureRoamingData, so nothing is created or written on cancel. The value from FindUnitedGlobalId
 * is shown read-only.
 */
using System;
using System.Windows.Forms;
using AppNs.Model.DocObjects;

namespace AppNs.Forms
{
    /// <summary>
    /// Свойства линии: имя, тип, длина. У объединённой линии правятся данные всей линии.
    /// </summary>
    public class LinePropsForm : DialogForm
    {
        private readonly TextBox _name;
        private readonly ComboBox _lineType;
        private readonly NumericUpDown _length;

        private LinePropsForm(LinkBase link) : base("Свойства линии")
        {
            var data = link.FindRoamingData();
            // The id is shown in a label, so it cannot be edited.
            AddRow("ИД линии", new Label { Text = link.FindUnitedGlobalId().ToString(), AutoSize = true });
            _name = AddRow("Наименование", new TextBox { Text = data?.Name });
            _lineType = AddRow("Тип линии", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
            _lineType.DisplayMember = "Title";
            _lineType.ValueMember = "Value";
            _lineType.DataSource = Utils.CreateLineTypeTable(true);
            // A maximum of int.MaxValue matches the int cast in Execute, so the entered length
            // always fits.
            _length = AddRow("Длина, м", new NumericUpDown { Maximum = int.MaxValue });
            // The type and length are set in Load, after the controls exist and the combo box is
            // bound to its table. Missing data selects LineType.None and length 0.
            Load += (s, e) =>
            {
                _lineType.SelectedValue = (byte)(data?.LineType ?? LineType.None);
                _length.Value = data?.LengthInMeter ?? 0;
            };
        }

        public static void Execute(LinkBase link)
        {
            using (var form = new LinePropsForm(link))
            {
                if (form.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                // The selected value is converted through Int32 back to LineType, whatever numeric
                // type the table column holds.
                Apply(link, form._name.Text, (LineType)Convert.ToInt32(form._lineType.SelectedValue), (int)form._length.Value);
            }
        }

        /// <summary>
        /// Записывает данные в линию, а у объединённой линии - в данные всей линии.
        /// </summary>
        internal static void Apply(LinkBase link, string name, LineType lineType, int lengthInMeter)
        {
            // Here EnsureRoamingData is used, while the constructor used only FindRoamingData; so
            // opening the dialog and cancelling creates no data.
            var data = link.EnsureRoamingData();
            data.Name = name;
            data.LineType = lineType;
            data.LengthInMeter = lengthInMeter;
            // Данные линии не отслеживаются менеджером отмены, поэтому схема помечается
            // изменённой явно.
            AppInfrastructure.Instance.IsExtraModified = true;
        }
    }
}
