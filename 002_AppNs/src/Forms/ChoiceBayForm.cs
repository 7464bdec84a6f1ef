using System.Drawing;
using System.Linq;
using AppNs.Model.DocObjects;

namespace AppNs.Forms
{
    /// <summary>
    /// Выбор ячейки подстанции с заданным напряжением.
    /// </summary>
    public static class ChoiceBayForm
    {
        /// <summary>
        /// Свободная ячейка блоков подстанций схемы с напряжением voltageInVolts, или null.
        /// </summary>
        public static UnitZonePoint Execute(int voltageInVolts, string caption, Point screenLocation)
        {
            var items = AppInfrastructure.Instance.GetDoc().FindObjects<UnitNode>()
                .SelectMany(node => node.FindPoints(voltageInVolts))
                .Where(point => point.LinksCount == 0)
                .Select(point => new BayItem { Point = point })
                .ToList();
            return ChoiceItemForm.Execute(caption, items, screenLocation)?.Point;
        }

        private class BayItem
        {
            public UnitZonePoint Point { get; set; }
            public string Name => $"{Point.Port?.Node?.Name}: {Point.BayName} {Point.Name}";
        }
    }
}
