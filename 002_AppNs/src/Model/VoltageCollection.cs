/*
 * Holds the base voltages read from oik_cim_basevoltage and indexes them three ways: by Id, by
 * ModusKey and by volts. The volts index backs the color, pen and brush lookups, which fall back
 * to black for unknown values. The DbUpdate methods insert either this collection or a fixed
 * default set, leaving existing rows alone. Clear empties the list and all three indexes together.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Drawing;
using AppNs.Io;
using AppNs.TmServices;
using Dapper;
using Belbeno.Oik.Utils;
using Belbeno.WinForms.Common.ComponentModel;

namespace AppNs.Model
{
    public class VoltageCollection : BindingListEx<BaseVoltage>
    {
        private readonly AppInfrastructure _infr;

        /// <summary>
        /// Tests the Id index, which is filled in step with the list by AddVoltage.
        /// </summary>
        public bool IsEmpty => _byId.Count == 0;

        private readonly Dictionary<Guid, BaseVoltage> _byId = new Dictionary<Guid, BaseVoltage>();
        private readonly Dictionary<string, BaseVoltage> _byModusKey = new Dictionary<string, BaseVoltage>();
        /// <summary>
        /// A Hashtable, so a missing key yields null. It only holds the first voltage added for
        /// each positive value.
        /// </summary>
        private readonly Hashtable _byVolts = new Hashtable();

        public VoltageCollection(AppInfrastructure infr)
        {
            _infr = infr;
        }

        /// <summary>
        /// Because it hides the base method rather than overriding it, a call through a base-type
        /// reference clears only the list and leaves the indexes filled.
        /// </summary>
        public new void Clear()
        {
            base.Clear();
            _byId.Clear();
            _byModusKey.Clear();
            _byVolts.Clear();
        }

        public void LoadBaseVoltages()
        {
            // Loads only while empty, so repeated calls do nothing until Clear.
            if(_byId.Count != 0)
                return;

            using (var connection = _infr.CreateOikSqlConnection())
            {
                connection.Open();

                const string sql = "select * from oik_cim_basevoltage";

                var items = connection.DbConnection.Query<BaseVoltageDto>(sql);
                foreach (var dto in items)
                {
                    var voltage = new BaseVoltage(dto);
                    voltage.CompleteClassInfo(_infr);
                    voltage.CompletePresentation(_infr);
                    // Duplicate ids or keys in the table are skipped silently, since exceptions
                    // are suppressed.
                    AddVoltage(voltage, true);
                }
            }
        }

        public bool AddVoltage(BaseVoltage item, bool suppressException = true)
        {
            // Both Id and ModusKey must be unique. By default a duplicate returns false; with
            // suppressException false it throws. A null ModusKey throws from the dictionary.
            if (_byId.ContainsKey(item.Id))
            {
                if (!suppressException)
                    throw new BelbenoException("Уже есть такой Id");

                return false;
            }

            if (_byModusKey.ContainsKey(item.ModusKey))
            {
                if (!suppressException)
                    throw new BelbenoException("Уже есть такой Modus Key");

                return false;
            }

            _byId.Add(item.Id, item);
            _byModusKey.Add(item.ModusKey, item);
            
            // A zero-volt entry such as "UGen" is reachable only by Id or ModusKey, not by volts.
            if(item.VoltageInVolts > 0 && !_byVolts.ContainsKey(item.VoltageInVolts))
                _byVolts.Add(item.VoltageInVolts, item);

            Add(item);
            return true;
        }

        public BaseVoltage Find(Guid id)
        {
            if(!_byId.TryGetValue(id, out var result))
                return null;

            return result;
        }

        public BaseVoltage Find(string modusKey)
        {
            if (!_byModusKey.TryGetValue(modusKey, out var result))
                return null;

            return result;
        }

        public BaseVoltage Find(int voltageInVolts)
        {
            // Returns null for an unknown voltage.
            return (BaseVoltage)_byVolts[voltageInVolts];
        }

        public Color GetColor(int voltageInVolts)
        {
            var voltage = (BaseVoltage)_byVolts[voltageInVolts];
            return voltage?.Color ?? Color.Black;
        }

        public Pen GetPen(int voltageInVolts)
        {
            var voltage = (BaseVoltage)_byVolts[voltageInVolts];
            if (voltage == null)
                return Pens.Black;

            return voltage.Pen;
        }

        public Brush GetBrush(int voltageInVolts)
        {
            var voltage = (BaseVoltage)_byVolts[voltageInVolts];
            if (voltage == null)
                return Brushes.Black;

            return voltage.Brush;
        }

        public void DbUpdate()
        {
            using (var connection = _infr.CreateOikSqlConnection())
            {
                connection.Open();
                // Writes every voltage in this collection; rows that already exist are left
                // unchanged.
                DbInsertIfNotExists(connection, this);
            }
        }

        public void DbCompleteBaseVoltagesAuto()
        {
            // These defaults are only inserted into the database; they are not added to this
            // collection.
            var items = new[]
            {
                new BaseVoltage("500кВ", 500000, 0){ColorText = AppInfrastructure.ColorToText(Color.FromArgb(10,15,165))},
                new BaseVoltage("220кВ", 220000, 0){ColorText = AppInfrastructure.ColorToText(Color.FromArgb(0,210,255))},
                new BaseVoltage("110кВ", 110000, 0){ColorText = AppInfrastructure.ColorToText(Color.FromArgb(255,85,85))},
                new BaseVoltage("35кВ", 35000, 0){ColorText = AppInfrastructure.ColorToText(Color.FromArgb(51,102,255))},
                new BaseVoltage("10кВ", 10000, 0){ColorText = AppInfrastructure.ColorToText(Color.FromArgb(51,102,111))},
                new BaseVoltage("6кВ", 6000, 0){ColorText = AppInfrastructure.ColorToText(Color.FromArgb(51,153,102))},
                new BaseVoltage("0,4кВ", 400, 0){ColorText = AppInfrastructure.ColorToText(Color.FromArgb(255,255,0))},
                new BaseVoltage("UGen", 0, 1){ColorText = AppInfrastructure.ColorToText(Color.FromArgb(175,15,15))}
            };
            
            using (var connection = _infr.CreateOikSqlConnection())
            {
                connection.Open();
                DbInsertIfNotExists(connection, items);
            }
        }
        
        private void DbInsertIfNotExists(OikSqlConnection connection, IReadOnlyCollection<BaseVoltage> items)
        {
            // Each item runs two statements: a resource row, then a base-voltage row, and either
            // is skipped on conflict. Dapper binds the parameters from the item's properties by
            // name.
            const string sql = @"INSERT INTO oik_cim_resource(id, name, class_id, class_name) VALUES(@id, @name, @classid, @classname ) ON CONFLICT DO NOTHING;INSERT INTO oik_cim_basevoltage(id, modus_key, name, voltage_in_volts, color) VALUES(@id, @moduskey, @name, @voltageinvolts, @colortext) ON CONFLICT DO NOTHING";
            foreach (var item in items)
            {
                // Fills class info before the insert so the resource row gets its class id and
                // name.
                item.CompleteClassInfo(_infr);
                connection.DbConnection.Execute(sql, item);
            }
        }
    }
}
