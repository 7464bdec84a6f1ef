/*
 * Holds a nominal voltage and its drawing color. The Id is built from the voltage and the flags,
 * and pens and a brush are created from Color only when first needed. An instance made from values
 * computes its Id at once, while one made from a DTO copies the stored Id. In both cases
 * CompletePresentation must set Color from ColorText before Pen, ThinPen or Brush is first read,
 * because each of them is created once and then cached.
 */
using AppNs.Io;
using System.Drawing;

namespace AppNs
{
    /// <summary>
    /// Номинальное напряжение
    /// </summary>
    public class BaseVoltage : CimResource
    {
        #region Поля

        private Pen _pen;

        private Pen _thinPen;

        private Brush _brush;

        #endregion


        #region Свойства

        public string ModusKey { get; set; }

        public int VoltageInVolts { get; set; }

        public int VoltageFlags { get; set; }

        public string ColorText { get; set; }

        #endregion


        #region Фиктивные свойства

        private Color _color;

        /// <summary>
        /// Цвет (дополненное свойство)
        /// </summary>
        public Color Color
        {
            get => _color;
            set => _color = value;
        }

        /// <summary>
        /// The width 2 pen is created on first read and keeps the color it was made with, even if
        /// Color is changed afterwards.
        /// </summary>
        public Pen Pen => _pen ?? (_pen = new Pen(Color, 2));

        public Pen ThinPen => _thinPen ?? (_thinPen = new Pen(Color, 1));

        public Brush Brush => _brush ?? (_brush = new SolidBrush(Color));

        #endregion


        #region Конструкторы

        public BaseVoltage()
        {
        }

        public BaseVoltage(string modusKey, int voltageInVolts, int voltageFlags = 0)
        {
            ModusKey = modusKey;
            VoltageInVolts = voltageInVolts;
            VoltageFlags = voltageFlags;

            // The Id depends only on VoltageInVolts and VoltageFlags, so two instances with a
            // different ModusKey but equal voltage and flags get the same Id.
            this.UpdateId();
        }


        public BaseVoltage(BaseVoltageDto dto)
        {
            Id = dto.Id;
            ModusKey = dto.ModusKey;
            Name = dto.Name;
            VoltageInVolts = dto.VoltageInVolts;
            VoltageFlags = dto.VoltageFlags;
            ColorText = dto.Color;
        }
        #endregion


        #region Интерфейсные методы

        /// <summary>
        /// Строковое представление.
        /// </summary>
        public override string ToString()
        {
            return $"ModusKey={ModusKey}, {VoltageInVolts} В";
        }


        protected override void UpdateIdCore()
        {
            this.Id = BaseVoltageHelper.EncodeGuid(this.VoltageInVolts, this.VoltageFlags);
        }


        protected override void CompleteClassInfoCore(AppInfrastructure infr)
        {
            ClassInfo = infr.FindCimClass((int)CimClassId.BaseVoltage);
        }

        #endregion


        #region Функции доступа

        /// <summary>
        /// Заполнение цветового представления
        /// </summary>
        /// <param name="infr"></param>
        public void CompletePresentation(AppInfrastructure infr)
        {
            // Color.Black is passed as the second argument of TextToColor, and the infr parameter
            // is not used here.
            Color = AppInfrastructure.TextToColor(ColorText, Color.Black);
        }

        #endregion
    }

}
