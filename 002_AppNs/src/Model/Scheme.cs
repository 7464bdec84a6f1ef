/*
 * Describes one scheme: its identity, flags for model and data state, its voltage levels, and the
 * document node it is drawn as. The status texts are derived from those flags and from comparing
 * the scheme's ModelTimestamp with the document node's. CollectComposition orders the voltage
 * levels by voltage and hands them out as top, bottom, left and right groups. SchemeVoltageLevel
 * pairs a voltage with its points, and SchemePoint ties a point to an item id, equipment and node.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AppNs.Model.DocObjects;
using AppNs.TmServices;
using Belbeno.Oik.Utils;
using Belbeno.WinForms.Common.TmServices;

namespace AppNs.Model
{
    public class Scheme
    {
        public Guid SubstationId { get; set; }
        public int SchemeId { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// <b>OIK_CIM SIDE</b><br/>
        /// <br/>
        /// Время создания модели, только для чтения, 
        /// меняется при создании модели. <br/>
        /// Нет отдельных поля, что схема Modus 
        /// изменилась с момента создании модели.
        /// </summary>
        public NpgsqlTypes.NpgsqlDateTime? ModelTimestamp { get; set; }

        public bool ModelNeedUpdate { get; set; }
        public bool IsJob { get; set; }
        public bool IsDataError { get; set; }
        public int HiVoltageSide { get; set; }

        public SchemeVoltageLevel[] VoltageLevels { get; set; }

        public UnitNode DocNode { get; set; }
        

        public Scheme()
        {
        }

        public override string ToString()
        {
            return $"[{SchemeId}] {Name}";
        }

        public UsedDataStatus InDocStatus()
        {
            // No document node means the scheme is not drawn.
            if (DocNode == null)
                return UsedDataStatus.NoUsed;

            // A document node without a timestamp, or with a timestamp differing from the scheme's
            // (including a null on the scheme side), counts as needing an update.
            if(DocNode.ModelTimestamp == null || DocNode.ModelTimestamp != ModelTimestamp)
                return UsedDataStatus.NeedUpdate;

            return UsedDataStatus.TheSame;
        }

        public string InModelStatusText
        {
            get
            {
                if (!ModelNeedUpdate)
                    return string.Empty;

                return "Требуется обновление модели";
            }
        }

        public string InDocStatusText
        {
            get
            {
                switch (InDocStatus())
                {
                    case UsedDataStatus.NoUsed:
                        return "Отсутствует на схеме";
                    case UsedDataStatus.NeedUpdate:
                        return "Требуется обновление на схеме";
                    default:
                        return string.Empty;
                }
            }
        }

        public string DataErrorText
        {
            get
            {
                if (!IsDataError)
                    return "";

                return "Ошибка";
            }
        }

        /// <summary>
        /// Every out value starts as null; one level fills only top. Each level needs a non-null
        /// BaseVoltage for the sort. For levels 110, 10, 35 and 6 kV, the sorted order is 110, 35,
        /// 10, 6, giving top 110, left 35, right [10] and bottom 6. With three levels, right stays
        /// null.
        /// </summary>
        public void CollectComposition(out SchemeVoltageLevel top,
            out SchemeVoltageLevel bottom, out SchemeVoltageLevel left, out List<SchemeVoltageLevel> right)
        {
            left = null;
            top = bottom = null;
            right = null;

            if (VoltageLevels == null || VoltageLevels.Length == 0)
                return;

            if (VoltageLevels.Length == 1)
            {
                top = VoltageLevels[0];
                return;
            }

            // The sort works on a copy, so the order of VoltageLevels is untouched.
            var list = VoltageLevels.ToList();
            list.Sort((it1, it2) => it2.BaseVoltage.VoltageInVolts.CompareTo(it1.BaseVoltage.VoltageInVolts));
            
            top = list[0];
            bottom = list[list.Count - 1];

            if (VoltageLevels.Length == 2)
                return;

            left = list[1];

            if (VoltageLevels.Length == 3)
                return;

            right = new List<SchemeVoltageLevel>();
            for (var i = 2; i < list.Count - 1; i++)
            {
                right.Add(list[i]);
            }
        }
    }

    public class SchemeVoltageLevel
    {
        public BaseVoltage BaseVoltage { get; set; }
        public SchemePoint[] Points { get; set; }
        
        public static int NameToVolts(string voltageLevelName)
        {
            return XsdeUtil.VoltageLevelNameToVolts(voltageLevelName);
        }
    }

    public class SchemePoint
    {
        public int ItemId { get; set; }
        public Guid EquipmentId { get; set; }
        public Guid ConnectivityNodeId { get; set; }
        public string BayName { get; set; }
        public string Name { get; set; }
        public BaseVoltage BaseVoltage { get; set; }
        public float? EndSegmentLength { get; set; }

        /// <summary>
        /// Вспомогательное поле
        /// </summary>
        public UnitZonePoint SourceZonePoint { get; set; }

        /// <summary>
        /// Elements that are not SchemePoint are skipped. Returns the first point with that ItemId,
        /// or null.
        /// </summary>
        public static SchemePoint FindInCollection(ICollection collection, int globalId)
        {
            return collection.OfType<SchemePoint>()
                .FirstOrDefault(item => item.ItemId == globalId);
        }
    }
}
