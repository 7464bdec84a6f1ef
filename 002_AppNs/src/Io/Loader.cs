/*
 * Reads the scheme data from PostgreSQL and from XML files. LoadDoc fetches the single general
 * scheme row, reports its timestamp and update flag through DbState, and parses the stored XML
 * into a Doc. QuerySchemeList builds one Scheme per substation row, then runs a second query on
 * the same connection that sorts interface points into per-voltage groups. Checkpoint and file
 * loading read XML from disk. Every path ends in DocXmlReader.ReadFile, and database connections
 * come from the shared AppInfrastructure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using AppNs.Model;
using NpgsqlTypes;

namespace AppNs.Io
{
    /// <summary>
    /// Reads the general scheme from the database or from a file, and the list of substation
    /// models. Saver is its counterpart.
    /// </summary>
    public class Loader : IDisposable
    {
        /// <summary>
        /// The shared infrastructure instance supplies the database connections and the base
        /// voltage collection used to resolve voltage ids.
        /// </summary>
        private readonly AppInfrastructure _infr;

        public Loader()
        {
            _infr = AppInfrastructure.Instance;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Returns null when the general scheme row does not exist yet.
        /// </summary>
        public Doc LoadDoc(out DbState dbState)
        {
            // Created before the query so the caller always gets a state object, even when null is
            // returned; on a missing row it keeps its defaults.
            dbState = new DbState();
            string name, xml;
            using (var connection = _infr.CreateOikSqlConnection())
            {
                connection.Open();
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = "SELECT name, model_timestamp, model_need_update, xml1 FROM oik_cim_gscheme WHERE scheme_id=@scheme_id";
                    // Only the single general scheme row, identified by AppConsts.GeneralSchemeId,
                    // is read.
                    cmd.Parameters.AddWithValue("scheme_id", NpgsqlDbType.Integer, AppConsts.GeneralSchemeId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (!reader.Read())
                            return null;

                        name = reader.IsDBNull(0) ? null : reader.GetString(0);
                        dbState.ModelTimestamp = reader.IsDBNull(1) ? (DateTime?)null : reader.GetDateTime(1);
                        dbState.ModelNeedUpdate = reader.GetBoolean(2);
                        xml = reader.IsDBNull(3) ? null : reader.GetString(3);
                    }
                }
            }

            // A row with no XML also gives null, but dbState then already holds that row's
            // timestamp and update flag.
            if (xml == null)
                return null;

            Doc doc;
            // Parsing starts only after the connection is closed, so a slow or failing parse holds
            // no database connection.
            using (var xmlReader = XmlReader.Create(new StringReader(xml)))
            {
                doc = DocXmlReader.ReadFile(xmlReader);
            }

            // The name comes from the table column, not from the XML, and the document's XML
            // version is copied back into dbState.
            doc.SchemeName = name;
            dbState.XmlDocVersion = doc.XmlDocVersion;
            return doc;
        }

        /// <summary>
        /// One scheme per substation model, its interface points grouped by base voltage. A point
        /// whose voltage is unknown is left out and marks the scheme as having a data error.
        /// </summary>
        public ICollection<Scheme> QuerySchemeList()
        {
            var schemes = new List<Scheme>();
            // For each scheme, points grouped by voltage; filled while reading equipment and
            // turned into arrays at the end.
            var levels = new Dictionary<Scheme, Dictionary<BaseVoltage, List<SchemePoint>>>();
            using (var connection = _infr.CreateOikSqlConnection())
            {
                connection.Open();
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = "SELECT id, scheme_id, name, model_timestamp, model_need_update FROM oik_cim_substation ORDER BY scheme_id";
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var scheme = new Scheme
                            {
                                SubstationId = reader.GetGuid(0),
                                SchemeId = reader.GetInt32(1),
                                Name = reader.IsDBNull(2) ? null : reader.GetString(2),
                                ModelTimestamp = reader.IsDBNull(3) ? (NpgsqlDateTime?)null : reader.GetTimeStamp(3),
                                ModelNeedUpdate = reader.GetBoolean(4)
                            };
                            schemes.Add(scheme);
                            // Every scheme gets an empty map here, so the lookups below and the
                            // final conversion never miss a key.
                            levels.Add(scheme, new Dictionary<BaseVoltage, List<SchemePoint>>());
                        }
                    }
                }

                // Maps scheme_id to its scheme for the equipment query; a duplicate scheme_id in
                // the substation table makes ToDictionary throw.
                var bySchemeId = schemes.ToDictionary(it => it.SchemeId);
                using (var cmd = connection.CreateCommand())
                {
                    // cnodes[1] is the first element of the PostgreSQL array, whose indexes start
                    // at 1; ordering by item id keeps each voltage group's points in ascending
                    // item order.
                    cmd.CommandText = "SELECT scheme_id, scheme_item_id, id, cnodes[1], bay_name, name, basevoltage_id FROM oik_cim_equipment WHERE scheme_item_type=@scheme_item_type ORDER BY scheme_id, scheme_item_id";
                    cmd.Parameters.AddWithValue("scheme_item_type", NpgsqlDbType.Integer, SchemeItemTypeIds.SchemeInterfacePoint);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Equipment whose scheme_id has no substation row is skipped without
                            // flagging anything.
                            if (!bySchemeId.TryGetValue(reader.GetInt32(0), out var scheme))
                                continue;

                            var voltage = reader.IsDBNull(6) ? null : _infr.VoltageCollection.Find(reader.GetGuid(6));
                            // Besides an unknown or null voltage, a missing first connectivity
                            // node also drops the point and flags the scheme.
                            if (voltage == null || reader.IsDBNull(3))
                            {
                                scheme.IsDataError = true;
                                continue;
                            }

                            // The first point of a voltage creates its list; later points of that
                            // voltage append to it.
                            if (!levels[scheme].TryGetValue(voltage, out var points))
                            {
                                points = new List<SchemePoint>();
                                levels[scheme].Add(voltage, points);
                            }

                            points.Add(new SchemePoint
                            {
                                ItemId = reader.GetInt32(1),
                                EquipmentId = reader.GetGuid(2),
                                ConnectivityNodeId = reader.GetGuid(3),
                                BayName = reader.IsDBNull(4) ? null : reader.GetString(4),
                                Name = reader.IsDBNull(5) ? null : reader.GetString(5)
                            });
                        }
                    }
                }
            }

            foreach (var scheme in schemes)
            {
                // A scheme with no usable points gets an empty array, not null.
                scheme.VoltageLevels = levels[scheme]
                    .Select(it => new SchemeVoltageLevel { BaseVoltage = it.Key, Points = it.Value.ToArray() })
                    .ToArray();
            }

            return schemes;
        }

        public Doc LoadDocForCheckpoint(CheckpointInfo checkpoint)
        {
            // The checkpoint file is looked up in the replica folder under the name Utils builds
            // for it, then parsed like any other file.
            var filePath = Path.Combine(_infr.GetReplicaTmsPath(), Utils.GetCheckpointFileName(checkpoint));
            return ReadFile(filePath);
        }

        public Doc ReadFile(string filePath)
        {
            using (var xmlReader = XmlReader.Create(filePath))
            {
                return DocXmlReader.ReadFile(xmlReader);
            }
        }
    }
}
