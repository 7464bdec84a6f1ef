/*
 * Collects CIM model objects in memory and bulk-writes them into PostgreSQL tables with binary
 * COPY, optionally replacing the stored model of one scheme inside a single transaction. Callers
 * feed objects through TakeNode, and through GenerateAndAddNodesForLink for lines drawn between
 * two ports, which routes each accepted object into the resource buffer and at most one
 * type-specific buffer. DbInsertIntoTables only flushes the buffers, while DbUpdateSchemeModel
 * first upserts the scheme's header row, deletes its old rows, flushes, merges interface-node
 * links for a general scheme and then clears the update flag. Both public methods set the shared
 * SqlConnection that every table reads while flushing.
 */
using Dapper;
using Belbeno.Oik.Tm;
using Belbeno.Oik.Tm.Native;
using Belbeno.Oik.Utils;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using static AppNs.AppInfrastructure;

namespace AppNs.Io
{
    /// <summary>
    /// Buffers are only ever appended to, so flushing the same instance twice writes the same rows
    /// a second time.
    /// </summary>
    internal class DbWriter : IDisposable
    {
        /// <summary>
        /// Application-wide singleton captured in the constructor, used for CIM class lookups, for
        /// completing class info on nodes and for creating SQL contexts.
        /// </summary>
        public AppInfrastructure Infr { get; }


        /// <summary>
        /// Non-generic base so that _tables can hold tables of different item types and flush them
        /// in one loop.
        /// </summary>
        abstract class DbTableBase
        {
            public abstract void DbWrite();
        }


        // Дженерик класс для записи в БД.
        // Описывает базовые операции работы с таблицей и
        // обеспечивает вызово правильного метода INSERT для разных записей.
        abstract class DbTable<T>: DbTableBase
            where T : CimResource
        {
            protected readonly DbWriter _dbWriter;
            /// <summary>
            /// Rows are copied in the order AddItem received them.
            /// </summary>
            protected readonly List<T> Items = new List<T>();
            /// <summary>
            /// Resolved through the owning writer at flush time, so it is whatever connection the
            /// running public method assigned.
            /// </summary>
            protected AppNs.TmServices.OikSqlConnection SqlConnection => _dbWriter.SqlConnection;

            /// <summary>
            /// TableName and ColumnList are pasted into the COPY text; DbInsert must write exactly
            /// one value per listed column, in the same order.
            /// </summary>
            protected abstract string TableName { get; }
            protected abstract string ColumnList { get; }
            // Метод INSERT в рамках операции binary import
            // (Npgsql 4.1 writes a nullable value only when it is passed boxed, as object)
            protected abstract void DbInsert(NpgsqlBinaryImporter writer, T item);

            public DbTable(DbWriter dbWriter)
            {
                _dbWriter = dbWriter;
            }

            protected string GetCommandText()
            {
                // For ResourceTable this yields "COPY oik_cim_resource (id, class_id, class_name,
                // name, scheme_id) FROM STDIN (FORMAT BINARY)".
                return "COPY " + TableName + " (" + ColumnList + ") FROM STDIN (FORMAT BINARY)";
            }

            public void AddItem(T item)
            {
                Items.Add(item);
            }

            /// <summary>
            /// An empty table is skipped, so no COPY is started for it. Complete commits the import.
            /// Closing or disposing without Complete cancels the COPY.
            /// </summary>
            public override void DbWrite()
            {
                if (Items.Count == 0)
                    return;

#pragma warning disable 612
                // Runs on the connection of the caller's SqlContext, after it began a transaction,
                // so the copied rows belong to that transaction.
                using (NpgsqlBinaryImporter writer = SqlConnection.DbConnection.BeginBinaryImport(GetCommandText()))
                {
                    // Записываем все записи
                    foreach (T item in Items)
                    {
                        // An implementation may write no row for an item by returning before
                        // StartRow, as ConnectivityNodeTable does.
                        DbInsert(writer, item);
                    }

                    writer.Complete();
                    writer.Close();
                }
#pragma warning restore 612
            }
        }


        // Обработчики вставок разных объектов в таблицы.
        // Для этого нужно определить класс двигрирующийся от DbTable
        // с нужным т-шаблоном и обеспечить:
        // 1) корректность метода GetCommandText()
        // 2) логику вставки в методе DbInsert
        //
        // Затем этот класс нужно добавить в список обработчиков _tables

        // ------------

        class ResourceTable : DbTable<CimResource>
        {
            public ResourceTable(DbWriter dbWriter) : base(dbWriter)
            {
            }

            protected override string TableName
            {
                get { return "oik_cim_resource"; }
            }

            protected override string ColumnList
            {
                get { return "id, class_id, class_name, name, scheme_id"; }
            }

            protected override void DbInsert(NpgsqlBinaryImporter writer, CimResource item)
            {
                // Each DbInsert opens a row first and then writes values in ColumnList order.
                writer.StartRow();

                writer.Write(item.Id, NpgsqlTypes.NpgsqlDbType.Uuid);
                // ClassInfo is not null here because TakeNode drops nodes without it.
                writer.Write(item.ClassInfo.Id, NpgsqlTypes.NpgsqlDbType.Integer);
                writer.Write(item.ClassInfo.Name, NpgsqlTypes.NpgsqlDbType.Varchar);
                writer.Write(item.Name, NpgsqlTypes.NpgsqlDbType.Varchar);
                writer.Write(item.ResultSchemeId, NpgsqlTypes.NpgsqlDbType.Integer);
            }
        }

        class SubstationTable : DbTable<Substation>
        {
            public SubstationTable(DbWriter dbWriter) : base(dbWriter)
            {
            }

            protected override string TableName
            {
                get { return "oik_cim_substation"; }
            }

            protected override string ColumnList
            {
                get { return "id, name, scheme_id"; }
            }

            protected override void DbInsert(NpgsqlBinaryImporter writer, Substation item)
            {
                writer.StartRow();

                writer.Write(item.Id, NpgsqlTypes.NpgsqlDbType.Uuid);
                writer.Write(item.Name, NpgsqlTypes.NpgsqlDbType.Varchar);
                writer.Write(item.ResultSchemeId, NpgsqlTypes.NpgsqlDbType.Integer);
            }
        }

        class EquipmentTable : DbTable<Equipment>
        {
            public EquipmentTable(DbWriter dbWriter) : base(dbWriter)
            {
            }

            protected override string TableName
            {
                get { return "oik_cim_equipment"; }
            }

            protected override string ColumnList
            {
                get
                {
                    return "id, class_id, category, name,container_id, substation_id, voltagelevel_id, basevoltage_id, voltage_in_volts," +
                           "scheme_id, scheme_item_type, scheme_item_id, scheme_item_subtype, bay_name, bus_name," +
                           "aux_terminal_id, terminals, cnodes, switch_normalopen, tmlink";
                }
            }

            protected override void DbInsert(NpgsqlBinaryImporter writer, Equipment item)
            {
                writer.StartRow();

                writer.Write(item.Id, NpgsqlTypes.NpgsqlDbType.Uuid);
                writer.Write(item.ClassInfo.Id, NpgsqlTypes.NpgsqlDbType.Integer);
                // The category is cast to short to match the smallint column.
                writer.Write((short)item.ClassInfo.Category, NpgsqlTypes.NpgsqlDbType.Smallint);
                writer.Write(item.Name, NpgsqlTypes.NpgsqlDbType.Varchar);
                // container_id and substation_id both receive the substation's id, or null when
                // the equipment has no substation.
                writer.Write((object)item.Substation?.Id, NpgsqlTypes.NpgsqlDbType.Uuid);
                writer.Write((object)item.Substation?.Id, NpgsqlTypes.NpgsqlDbType.Uuid);
                writer.Write((object)item.VoltageLevel?.Id, NpgsqlTypes.NpgsqlDbType.Uuid);
                writer.Write((object)item.ResultBaseVoltage?.Id, NpgsqlTypes.NpgsqlDbType.Uuid);
                // Falls back to -1 when there is no resulting base voltage; with one whose
                // VoltageInVolts is 110000 the column gets 110000.
                writer.Write(item.ResultBaseVoltage?.VoltageInVolts ?? -1, NpgsqlTypes.NpgsqlDbType.Integer);
                writer.Write(item.ResultSchemeId, NpgsqlTypes.NpgsqlDbType.Integer);

                // scheme_item_type and scheme_item_id come from the scheme model item the
                // equipment was built from.
                writer.Write(item.ItemType, NpgsqlTypes.NpgsqlDbType.Integer);
                writer.Write(item.ItemId, NpgsqlTypes.NpgsqlDbType.Integer);
                writer.Write((object)item.ItemSubtype, NpgsqlTypes.NpgsqlDbType.Integer);
                writer.Write(item.BayName, NpgsqlTypes.NpgsqlDbType.Varchar);
                writer.Write(item.BusName, NpgsqlTypes.NpgsqlDbType.Varchar);

                writer.Write((object)item.AuxTerminal?.Id, NpgsqlTypes.NpgsqlDbType.Uuid);

                // Example: terminals T1 and T2 on node N1 plus a disabled T3 give terminals [T1,
                // T2] and cnodes [N1], since node ids are de-duplicated.
                if (item.IsConductingEquipment)
                {
                    Terminal[] terminals = item.Terminals?
                        .Where(t => !t.IsDisabled && t.ResultConnectivityNodeId.HasValue)
                        .ToArray();
                    Guid[] cnIds = terminals?
                        .Where(t => t.ResultConnectivityNodeId.HasValue)
                        .Select(it => it.ResultConnectivityNodeId.Value).Distinct().ToArray();

                    writer.Write(terminals?.Select(it => it.Id).ToArray(), NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Uuid);
                    writer.Write(cnIds, NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Uuid);
                }
                else
                {
                    // Equipment that is not conducting gets a null terminals column; its cnodes
                    // column holds only the node of its auxiliary terminal, or null.
                    writer.WriteNull();
                    Guid? cnId = item.AuxTerminal?.ResultConnectivityNode?.Id;
                    if (cnId.HasValue)
                    {
                        writer.Write(new Guid[] { cnId.Value },
                            NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Uuid);
                    }
                    else
                    {
                        writer.WriteNull();
                    }
                }

                writer.Write(item.SwitchNormalopen, NpgsqlTypes.NpgsqlDbType.Boolean);
                writer.Write(item.TmLinkText, NpgsqlTypes.NpgsqlDbType.Varchar);
            }
        }

        class TransformerEndTable : DbTable<TransformerEnd>
        {
            public TransformerEndTable(DbWriter dbWriter) : base(dbWriter)
            {
            }

            protected override string TableName
            {
                get { return "oik_cim_transformer_end"; }
            }

            protected override string ColumnList
            {
                get { return "id, transformer_id, terminal_id, basevoltage_id, scheme_id, scheme_item_id"; }
            }

            protected override void DbInsert(NpgsqlBinaryImporter writer, TransformerEnd item)
            {
                writer.StartRow();

                writer.Write(item.Id, NpgsqlTypes.NpgsqlDbType.Uuid);
                // Missing transformer, terminal or base voltage references become nulls;
                // scheme_item_id is the owning transformer's ItemId.
                writer.Write((object)item.Transformer?.Id, NpgsqlTypes.NpgsqlDbType.Uuid);
                writer.Write((object)item.Terminal?.Id, NpgsqlTypes.NpgsqlDbType.Uuid);
                writer.Write((object)item.BaseVoltage?.Id, NpgsqlTypes.NpgsqlDbType.Uuid);
                writer.Write(item.ResultSchemeId, NpgsqlTypes.NpgsqlDbType.Integer);
                writer.Write((object)item.Transformer?.ItemId, NpgsqlTypes.NpgsqlDbType.Integer);
            }
        }

        class TerminalTable : DbTable<Terminal>
        {
            public TerminalTable(DbWriter dbWriter) : base(dbWriter)
            {
            }

            protected override string TableName
            {
                get { return "oik_cim_terminal"; }
            }

            protected override string ColumnList
            {
                get
                {
                    return
                        "id, equipment_id, sequence_number, cn_id, transformer_end,  basevoltage_id,scheme_id, scheme_item_id, aux_equipments";
                }
            }

            protected override void DbInsert(NpgsqlBinaryImporter writer, Terminal item)
            {
                writer.StartRow();

                writer.Write(item.Id, NpgsqlTypes.NpgsqlDbType.Uuid);
                writer.Write((object)item.Equipment?.Id, NpgsqlTypes.NpgsqlDbType.Uuid);
                writer.Write(item.SequenceNumber, NpgsqlTypes.NpgsqlDbType.Integer);
                // cn_id is the resulting connectivity node id and is null when the terminal is not
                // connected.
                writer.Write((object)item.ResultConnectivityNodeId, NpgsqlTypes.NpgsqlDbType.Uuid);
                writer.Write((object)item.TransformerEnd?.Id, NpgsqlTypes.NpgsqlDbType.Uuid);
                writer.Write((object)item.ResultBaseVoltage?.Id, NpgsqlTypes.NpgsqlDbType.Uuid);
                writer.Write(item.ResultSchemeId, NpgsqlTypes.NpgsqlDbType.Integer);
                writer.Write((object)item.Equipment?.ItemId, NpgsqlTypes.NpgsqlDbType.Integer);
                // aux_equipments holds the ids of the auxiliary equipments attached to this
                // terminal.
                writer.Write(item.AuxEquipments?.Select(it => it.Id).ToArray(), NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Uuid);
            }
        }

        class ConnectivityNodeTable : DbTable<ConnectivityNode>
        {
            public ConnectivityNodeTable(DbWriter dbWriter) : base(dbWriter)
            {
            }

            protected override string TableName
            {
                get { return "oik_cim_cn"; }
            }

            protected override string ColumnList
            {
                get
                {
                    return "id, container_id, substation_id, basevoltage_id, scheme_id, terminals, is_interface";
                }
            }

            protected override void DbInsert(NpgsqlBinaryImporter writer, ConnectivityNode item)
            {
                // A node with no real terminals gets no row and is only counted in _cnLostCount;
                // StartRow is not called, so the COPY stream stays consistent.
                List<Terminal> realTerminals = item.GetRealTerminals();
                if (realTerminals == null || realTerminals.Count == 0)
                {
                    _dbWriter._cnLostCount++;
                    return;
                }

                writer.StartRow();

                writer.Write(item.Id, NpgsqlTypes.NpgsqlDbType.Uuid);
                writer.Write((object)item.Substation?.Id, NpgsqlTypes.NpgsqlDbType.Uuid);
                writer.Write((object)item.Substation?.Id, NpgsqlTypes.NpgsqlDbType.Uuid);
                writer.Write((object)item.BaseVoltage?.Id, NpgsqlTypes.NpgsqlDbType.Uuid);
                writer.Write(item.ResultSchemeId, NpgsqlTypes.NpgsqlDbType.Integer);

                // The terminals column lists only the real terminals, not every entry in
                // item.Terminals.
                writer.Write(realTerminals.Select(it => it.Id).ToArray(),
                    NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Uuid);

                writer.Write(item.IsInterface, NpgsqlTypes.NpgsqlDbType.Boolean);
            }
        }

        // ссылка на соединение с БД
        protected AppNs.TmServices.OikSqlConnection SqlConnection { get; private set; }


        /// <summary>
        /// Flushed in list order: resources, substations, equipment, terminals, connectivity nodes,
        /// transformer ends.
        /// </summary>
        private readonly List<DbTableBase> _tables = new List<DbTableBase>();
        private readonly DbWriterTarget _target;
        private readonly bool _updateModel;
        private readonly DbWriter.ResourceTable _resourceTable;
        private readonly DbWriter.SubstationTable _substationTable;
        private readonly DbWriter.EquipmentTable _equipmentTable;
        private readonly DbWriter.TerminalTable _terminalTable;
        private readonly DbWriter.ConnectivityNodeTable _connectivityNodeTable;
        private readonly DbWriter.TransformerEndTable _transformerEndTable;
        /// <summary>
        /// Maps a connectivity node id to the ids of generated line terminals attached to it; null
        /// unless the target is GeneralScheme and the model is updated, in which case the link
        /// helpers below do nothing.
        /// </summary>
        private readonly Dictionary<Guid, List<Guid>> _externalLinks;
        /// <summary>
        /// Filled only by TakeNode calls with addToCache set; lets generated line terminals be
        /// attached to nodes already taken.
        /// </summary>
        private readonly Dictionary<Guid, CimResource> _cache = new Dictionary<Guid, CimResource>();
        /// <summary>
        /// Set by DbUpdateSchemeModelCore and used for the rest of that update.
        /// </summary>
        private Substation _substation;
        /// <summary>
        /// Reset at the start of every flush and incremented by ConnectivityNodeTable for each node
        /// skipped.
        /// </summary>
        private int _cnLostCount;


        /// <summary>
        /// Returns false both when the id is not cached and when the cached object is not of type
        /// T.
        /// </summary>
        private bool TryFindInCache<T>(Guid id, out T node) where T : CimResource
        {
            node = null;
            CimResource resource;
            if (!_cache.TryGetValue(id, out resource))
            {
                return false;
            }

            T typedResource = resource as T;
            if (typedResource == null)
            {
                return false;
            }

            node = typedResource;
            return true;
        }

        /// <summary>
        /// Hands back the stored list itself rather than a copy.
        /// </summary>
        private bool TryGetExternalLinks(Guid cnId, out IReadOnlyCollection<Guid> terminalIds)
        {
            terminalIds = null;
            if (_externalLinks == null)
            {
                return false;
            }

            List<Guid> guids;
            if (!_externalLinks.TryGetValue(cnId, out guids))
            {
                return false;
            }

            terminalIds = guids;
            return true;
        }

        /// <summary>
        /// Appends without checking for duplicates, so the same terminal added twice is stored
        /// twice.
        /// </summary>
        private void AddExternalLink(Guid cnId, Guid terminalId)
        {
            if (_externalLinks == null)
            {
                return;
            }

            List<Guid> guids;
            if (!_externalLinks.TryGetValue(cnId, out guids))
            {
                guids = new List<Guid>();
                _externalLinks.Add(cnId, guids);
            }

            guids.Add(terminalId);
        }

        /// <summary>
        /// Defaults to updating the model, so DbUpdateSchemeModel replaces the scheme's rows.
        /// </summary>
        public DbWriter(DbWriterTarget target) : this(target, true)
        {
        }

        public DbWriter(DbWriterTarget target, bool updateModel)
        {
            _target = target;
            _updateModel = updateModel;
            Infr = AppInfrastructure.Instance;

            _resourceTable = new ResourceTable(this);
            _substationTable = new SubstationTable(this);
            _equipmentTable = new EquipmentTable(this);
            _terminalTable = new TerminalTable(this);
            _connectivityNodeTable = new ConnectivityNodeTable(this);
            _transformerEndTable = new TransformerEndTable(this);

            _tables.Add(_resourceTable);
            _tables.Add(_substationTable);
            _tables.Add(_equipmentTable);
            _tables.Add(_terminalTable);
            _tables.Add(_connectivityNodeTable);
            _tables.Add(_transformerEndTable);

            // External links are gathered only when both conditions hold; any other combination
            // leaves _externalLinks null.
            if (target == DbWriterTarget.GeneralScheme && updateModel)
            {
                _externalLinks = new Dictionary<Guid, List<Guid>>();
            }
        }

        /// <summary>
        /// Row shape read by Dapper from oik_cim_cn; Terminals is rewritten in memory before the
        /// row is updated.
        /// </summary>
        class ExternalLinksDto
        {
            public Guid Id { get; set; }
            public int SchemeId { get; set; }
            public Guid[] Terminals { get; set; }
        }

        /// <summary>
        /// Completes the node's id and class info, then silently drops it if either is still
        /// missing.
        /// </summary>
        public void TakeNode(CimResource node, bool addToCache = false)
        {
            node.CompleteId();
            node.CompleteClassInfo(Infr);

            // Игнорируем ресурс без идентификатора
            if (!node.HasId())
                return;

            // Игнорируем ресурс типа, которого нет в справочнике CimClass
            if (node.ClassInfo == null)
                return;
            
            if (addToCache)
            {
                // Dictionary.Add throws on a duplicate id, so a node may be cached only once.
                _cache.Add(node.Id, node);
            }

            // Every accepted node gets a resource row, whatever its type.
            _resourceTable.AddItem(node);

            // At most one typed table is chosen by the first matching case; other types get only
            // the resource row.
            switch (node)
            {
                case Equipment equipment:
                    _equipmentTable?.AddItem(equipment);
                    break;
                case Terminal terminal:
                    _terminalTable?.AddItem(terminal);
                    break;
                case ConnectivityNode cn:
                    _connectivityNodeTable?.AddItem(cn);
                    break;
                case Substation substation:
                    _substationTable?.AddItem(substation);
                    break;
                case TransformerEnd transformerEnd:
                    _transformerEndTable?.AddItem(transformerEnd);
                    break;
            }
        }

        // Вставка всех записей в БД (рег. пакетная вставка) все таблицы
        public void DbInsertIntoTables()
        {
            // The transaction is committed only after every table is written; an exception skips
            // the commit.
            using (TmServices.SqlContext sqlContext = Infr.CreateSqlContext(true))
            {
                sqlContext.OpenConnection();
                sqlContext.BeginTransaction();

                // Must be assigned before the tables flush, since they read the connection through
                // this property.
                SqlConnection = sqlContext.OikSqlConnection;

                DbInsertIntoTablesCore();

                sqlContext.CommitTransaction();
            }
        }

        /// <summary>
        /// Replaces the stored model of one scheme with the buffered objects and stamps it with
        /// timestamp, all in one transaction.
        /// </summary>
        public void DbUpdateSchemeModel(Substation substation, DateTime timestamp)
        {
            using (TmServices.SqlContext sqlContext = Infr.CreateSqlContext(true))
            {
                sqlContext.OpenConnection();
                sqlContext.BeginTransaction();

                SqlConnection = sqlContext.OikSqlConnection;

                DbUpdateSchemeModelCore(substation, timestamp);

                sqlContext.CommitTransaction();
            }
        }

        private void DbInsertIntoTablesCore()
        {
            // Lost-node count starts from zero for this flush.
            _cnLostCount = 0;
            foreach (DbTableBase dbTable in _tables)
            {
                dbTable.DbWrite();
            }
        }

        private void DbUpdateSchemeModelCore(Substation substation, DateTime timestamp)
        {
            // A null substation throws before anything is written.
            _substation = substation ?? throw new BelbenoException();
            _substation.CompleteId();
            _substation.CompleteClassInfo(Infr);
            using (NpgsqlCommand command = SqlConnection.CreateCommand())
            {
                // A general scheme is upserted into oik_cim_gscheme by scheme_id along with its
                // XML; otherwise resource and substation rows are upserted by id. Either way the
                // row is flagged as needing a model update.
                if (_substation.IsGeneralScheme)
                {
                    command.CommandText =
                        "INSERT INTO oik_cim_gscheme(scheme_id, name, xml1, model_need_update) " +
                        "VALUES(@scheme_id, @name, @xml1, true) " +
                        "ON CONFLICT(scheme_id) DO UPDATE SET name=@name, xml1 = @xml1, model_need_update=true;";
                }
                else
                {
                    command.CommandText =
                        "INSERT INTO oik_cim_resource(id, name, class_id, class_name, scheme_id) " +
                        "VALUES(@id, @name, @class_id, @class_name, @scheme_id ) " +
                        "ON CONFLICT(id) DO UPDATE SET name=@name;" +
                        "INSERT INTO oik_cim_substation(id, name, scheme_id, model_need_update) " +
                        "VALUES(@id, @name, @scheme_id, true ) ON CONFLICT(id) DO UPDATE SET name=@name, model_need_update=true;";
                }
                // All eight parameters are declared regardless of the statement, so the same
                // command serves the upsert, the deletes and the final update with only
                // CommandText changed.
                command.Parameters.Add("id", NpgsqlTypes.NpgsqlDbType.Uuid);
                command.Parameters.Add("name", NpgsqlTypes.NpgsqlDbType.Varchar);
                command.Parameters.Add("class_id", NpgsqlTypes.NpgsqlDbType.Integer);
                command.Parameters.Add("class_name", NpgsqlTypes.NpgsqlDbType.Varchar);
                command.Parameters.Add("scheme_id", NpgsqlTypes.NpgsqlDbType.Integer);
                command.Parameters.Add("model_need_update", NpgsqlTypes.NpgsqlDbType.Boolean);
                command.Parameters.Add("model_timestamp", NpgsqlTypes.NpgsqlDbType.TimestampTz);
                command.Parameters.Add("xml1", NpgsqlTypes.NpgsqlDbType.Xml);

                command.Parameters["id"].Value = _substation.Id;
                command.Parameters["name"].Value = _substation.Name.ToDbNull();
                command.Parameters["class_id"].Value = _substation.ClassInfo.Id;
                command.Parameters["class_name"].Value = _substation.ClassInfo.Name.ToDbNull();
                command.Parameters["scheme_id"].Value = _substation.SchemeId;
                command.Parameters["model_need_update"].Value = true;
                command.Parameters["model_timestamp"].Value = DBNull.Value;
                command.Parameters["xml1"].Value = _substation.Xml.ToDbNull();
                
                command.ExecuteNonQuery();
                // Without a model update the header row is saved still flagged as needing one, and
                // the buffered tables are not written.
                if (!_updateModel)
                {
                    return;
                }


                // A general scheme clears terminals, equipment, nodes and resources of its
                // scheme_id.
                if (_substation.IsGeneralScheme)
                {
                    command.CommandText =
                        "DELETE FROM oik_cim_terminal WHERE scheme_id=@scheme_id;" +
                        "DELETE FROM oik_cim_equipment WHERE scheme_id=@scheme_id;" +
                        "DELETE FROM oik_cim_cn WHERE scheme_id=@scheme_id;" +
                        "DELETE FROM oik_cim_resource WHERE scheme_id=@scheme_id;";
                }
                else
                {
                    // A substation scheme also clears transformer ends and voltage levels, and
                    // keeps resource rows whose class_id is 1.
                    command.CommandText =
                        "DELETE FROM oik_cim_transformer_end WHERE scheme_id=@scheme_id;" +
                        "DELETE FROM oik_cim_terminal WHERE scheme_id=@scheme_id;" +
                        "DELETE FROM oik_cim_equipment WHERE scheme_id=@scheme_id;" +
                        "DELETE FROM oik_cim_cn WHERE scheme_id=@scheme_id;" +
                        "DELETE FROM oik_cim_voltagelevel WHERE scheme_id=@scheme_id;" +
                        "DELETE FROM oik_cim_resource WHERE scheme_id=@scheme_id AND class_id != 1;";
                }
                command.ExecuteNonQuery();
                // Buffered rows are copied in only after the old rows are gone, within the same
                // transaction.
                DbInsertIntoTablesCore();
                if (_substation.IsGeneralScheme)
                {
                    // Interface nodes are reconciled only after the new node rows exist.
                    DbUpdateExternalLinks();
                }

                // Clears the update flag and records the timestamp, keyed by scheme_id for a
                // general scheme and by id for a substation.
                command.CommandText = _substation.IsGeneralScheme
                    ? "UPDATE oik_cim_gscheme SET model_need_update=false, model_timestamp=@model_timestamp WHERE scheme_id=@scheme_id;"
                    : "UPDATE oik_cim_substation SET model_need_update=false, model_timestamp=@model_timestamp WHERE id=@id;";
                command.Parameters["model_need_update"].Value = false;
                command.Parameters["model_timestamp"].Value = new NpgsqlTypes.NpgsqlDateTime(timestamp);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads every interface node row, whatever its scheme, and rewrites its terminal list when
        /// its general-scheme terminals differ from those gathered during this run.
        /// </summary>
        private void DbUpdateExternalLinks()
        {
            IEnumerable<ExternalLinksDto> query =
                SqlConnection.DbConnection.Query<ExternalLinksDto>("SELECT id, scheme_id, terminals FROM oik_cim_cn WHERE is_interface=true");
            List<ExternalLinksDto> linksToUpdate = new List<ExternalLinksDto>();

            foreach (ExternalLinksDto externalLinksDto in query)
            {
                List<Guid> storedGeneralIds = new List<Guid>();
                List<Guid> keptIds = new List<Guid>();

                // Splits stored terminal ids into those TerminalHelper classifies as
                // general-scheme and all others, which are kept unchanged.
                foreach (Guid terminalId in externalLinksDto.Terminals)
                {
                    if (TerminalHelper.IsGeneralScheme(terminalId))
                    {
                        storedGeneralIds.Add(terminalId);
                    }
                    else
                    {
                        keptIds.Add(terminalId);
                    }
                }

                storedGeneralIds?.Sort();

                List<Guid> gatheredIdsSorted = null;
                IReadOnlyCollection<Guid> gatheredIds;
                // Gathered ids are sorted into a copy, so the lists can be compared position by
                // position while the original order is used for the new value.
                if (TryGetExternalLinks(externalLinksDto.Id, out gatheredIds))
                {
                    gatheredIdsSorted = new List<Guid>(gatheredIds);
                    gatheredIdsSorted.Sort();
                }

                // Example: stored [A, X] with A general, and gathered [B], differ, so the row
                // becomes [X, B]. Stored [X] with nothing gathered is equal, and nothing is
                // written.
                if (!IdsEquals(storedGeneralIds, gatheredIdsSorted))
                {
                    if (gatheredIds != null && gatheredIds.Count > 0)
                    {
                        // An empty or missing gathered set leaves only the kept ids, which drops
                        // stale general-scheme terminals.
                        keptIds.AddRange(gatheredIds);
                    }
                    externalLinksDto.Terminals = keptIds.ToArray();
                    linksToUpdate.Add(externalLinksDto);
                }
            }

            // No statement is prepared when nothing changed.
            if (linksToUpdate.Count == 0)
            {
                return;
            }

            using (NpgsqlCommand command = SqlConnection.CreateCommand())
            {
                command.CommandText = "UPDATE oik_cim_cn SET terminals = @terminals WHERE id = @id";
                command.Parameters.Add("id", NpgsqlTypes.NpgsqlDbType.Uuid);
                command.Parameters.Add("terminals", NpgsqlTypes.NpgsqlDbType.Array | NpgsqlTypes.NpgsqlDbType.Uuid);
                // One prepared statement is executed once per changed node.
                command.Prepare();
                foreach (ExternalLinksDto externalLinksDto in linksToUpdate)
                {
                    command.Parameters["id"].Value = externalLinksDto.Id;
                    command.Parameters["terminals"].Value = externalLinksDto.Terminals.ToDbNull();
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Treats null as an empty list and compares position by position, so both inputs must
        /// already be sorted; [a, b] and [b, a] are unequal.
        /// </summary>
        private static bool IdsEquals(IList<Guid> list1, IList<Guid> list2)
        {
            int count1 = list1?.Count ?? 0;
            int count2 = list2?.Count ?? 0;

            if (count1 != count2)
            {
                return false;
            }

            if (count1 == 0)
            {
                return true;
            }

            for (int i = 0; i < count1; ++i)
            {
                if (list1[i] != list2[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Builds an ACLineSegment with two terminals joining the connectivity nodes behind
        /// fromPort and toPort and buffers all three; returns without adding anything when either
        /// port is null.
        /// </summary>
        internal void GenerateAndAddNodesForLink(Substation substation, IServerModelItem modelItem, BaseVoltage baseVoltage,
            AppNs.Model.LinkRoamingData roamingData, Northwoods.Go.IGoPort fromPort, Northwoods.Go.IGoPort toPort)
        {
            if (fromPort == null || toPort == null)
            {
                return;
            }

            // The class info is looked up from the class id, and the scheme item fields come from
            // modelItem so the line's rows can be traced to the scheme element.
            Equipment connLineEqpt = new Equipment
            {
                ClassInfo = Infr.FindCimClass((int)CimClassId.ACLineSegment),
                ProceedType = EquipmentProceedType.RealConductingEquipment,
                Substation = substation,
                ItemType = modelItem.ItemType,
                ItemId = modelItem.ItemId,
                OriginBaseVoltage = baseVoltage
            };
            // Name, line type and length are filled only when roaming data is present; otherwise
            // they keep their defaults.
            if (roamingData != null)
            {
                connLineEqpt.Name = roamingData.Name;
                connLineEqpt.LineType = roamingData.LineType;
                connLineEqpt.LineLengthInMeter = roamingData.LengthInMeter;
            }

            connLineEqpt.CompleteId();

            Guid? cnId;
            string portId;

            // portId is returned only to name the port in the error message below.
            cnId = fromPort.GetConnectivityNodeId(out portId);
            // A port without a node id aborts the whole link with a BelbenoException, before any
            // terminal is created.
            if (cnId.IsEmpty())
            {
                throw new BelbenoException("Не найден ConnectivityNode для: " + portId + ". Нужно обновить этот узел на схеме.");
            }
            Guid cn1Id = cnId.Value;

            cnId = toPort.GetConnectivityNodeId(out portId);
            if (cnId.IsEmpty())
            {
                throw new BelbenoException("Не найден ConnectivityNode для: " + portId + ". Нужно обновить этот узел на схеме.");
            }
            Guid cn2Id = cnId.Value;

            Terminal terminal1 = new Terminal
            {
                Substation = substation,
                Equipment = connLineEqpt,
                SequenceNumber = 1,
                PatchConnectivityNodeId = cn1Id,
                OriginBaseVoltage = baseVoltage
            };
            terminal1.CompleteClassInfo(Infr);
            terminal1.CompleteId();
            ConnectivityNode cn1;
            // A node that was cached through TakeNode also gets the new terminal in its own
            // Terminals list.
            if (TryFindInCache(cn1Id, out cn1))
            {
                cn1.Terminals.Add(terminal1);
            }

            Terminal terminal2 = new Terminal
            {
                Substation = substation,
                Equipment = connLineEqpt,
                SequenceNumber = 2,
                PatchConnectivityNodeId = cn2Id,
                OriginBaseVoltage = baseVoltage
            };
            terminal2.CompleteClassInfo(Infr);
            terminal2.CompleteId();
            ConnectivityNode cn2;
            if (TryFindInCache(cn2Id, out cn2))
            {
                cn2.Terminals.Add(terminal2);
            }

            // Sequence numbers 1 and 2 match the order of this array.
            connLineEqpt.Terminals = new[] { terminal1, terminal2 };

            // Taken without caching, so they go to the resource, equipment and terminal buffers
            // only.
            TakeNode(connLineEqpt);
            TakeNode(terminal1);
            TakeNode(terminal2);
            // Line ends on nodes that ConnectivityNodeHelper does not classify as general-scheme
            // are recorded as external links for DbUpdateExternalLinks.
            if (_externalLinks != null)
            {
                if (!ConnectivityNodeHelper.IsGeneralScheme(cn1Id))
                {
                    AddExternalLink(cn1Id, terminal1.Id);
                }

                if (!ConnectivityNodeHelper.IsGeneralScheme(cn2Id))
                {
                    AddExternalLink(cn2Id, terminal2.Id);
                }
            }
        }

        /// <summary>
        /// Holds nothing to release; connections are opened and disposed inside each flush method.
        /// </summary>
        public void Dispose()
        {

        }
    }

    /// <summary>
    /// Only GeneralScheme changes behaviour here, enabling external link gathering when combined
    /// with a model update.
    /// </summary>
    public enum DbWriterTarget
    {
        Custom = 0,
        Substation,
        GeneralScheme
    }

    enum SqlTableId
    {
        Unknown = 0,
        Resource,
        Substation,
        VoltageLevel,
        Bay,
        Equipment,
        Terminal,
        ConnectivityNode,
        BaseVoltage,
        TransformerEnd
    }
}
