/*
 * Serves as the application-wide hub of a WinForms CIM editing tool. It holds login state, the
 * server and SQL API objects, user settings, the open document view and cached lookup tables, and
 * exposes them through the static Instance. Start-up runs in a fixed order: the constructor, then
 * Initialize (saved settings, login, directories), then OnMainFormLoad, which loads or seeds modus
 * types and CIM classes in one transaction and calls ReloadAllData. When the database holds no
 * document, ReloadAllData uploads the general scheme, rebuilds CIM data for each scheme from its
 * XSDE, saves, and publishes a change notice. The load, save and checkpoint methods share the
 * modified flags, the cached SchemeCollection and DbState.
 */
using AppNs.Forms;
using AppNs.Io;
using AppNs.Model;
using AppNs.Model.DocObjects;
using AppNs.TmServices;
using AppNs.Ui.Canvas;
using Dapper;
using Belbeno.Oik.Tm;
using Belbeno.Oik.Tm.Api;
using Belbeno.Oik.Tm.Helpers;
using Belbeno.Oik.Tm.Interfaces;
using Belbeno.Oik.Tm.Models.OikData;
using Belbeno.Oik.Tm.Native;
using Belbeno.Oik.Tm.Native.Api;
using Belbeno.Oik.Utils;
using Belbeno.Oik.Utils.Services;
using Belbeno.WinForms.Common;
using Belbeno.WinForms.Common.TmServices;
using Northwoods.Go;
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;

namespace AppNs {
    /// <summary>
    /// Central state holder for one application session; the constructor registers the object as
    /// Instance, so the most recently constructed object is the one other code reaches.
    /// </summary>
    public class AppInfrastructure
        : ICommonInfrastructure, IDisposable {
        private bool _disposed;
        protected static readonly object LockThis = 0;
        /// <summary>
        /// Both stay null until OnMainFormLoad runs. Members that touch the form or the document
        /// (IsExtraModified, IsDocModified, SaveDoc, ApplyUserSettings) therefore need that call to
        /// have happened first.
        /// </summary>
        private MainForm _mainForm;
        private DocView _docView;
        private CommandLineArgs _commandLineArgs;
        /// <summary>
        /// Tracks changes that live outside the Doc object; IsModified combines it with the
        /// document's own flag.
        /// </summary>
        private bool _isExtraModified;
        private readonly VoltageCollection _voltageCollection;
        /// <summary>
        /// Lookup tables filled from the database in OnMainFormLoad. Keys are the modus element
        /// type and the CIM class id; the Add helpers keep the first entry for a duplicate key.
        /// </summary>
        private readonly Dictionary<ModusElementType, ModusTypeInfo> _modusTypeDict = new Dictionary<ModusElementType, ModusTypeInfo>();
        private readonly Dictionary<int, CimClassInfo> _cimClassDict = new Dictionary<int, CimClassInfo>();
        /// <summary>
        /// Cached scheme list built lazily by GetSchemeCollection; any method that changes schemes
        /// or the document sets it to null so the next request queries again.
        /// </summary>
        private SchemeCollection _schemeCollection;
        private DummyServerService _serverService;
        private LoginSettingsDto _loginSettings;
        /// <summary>
        /// Set at the end of the first ReloadAllData; SaveDoc does nothing until then, so an empty
        /// view is never written over the stored document.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Set after the first file dialog, so only that dialog gets UserAppDirPath as its initial
        /// directory.
        /// </summary>
        private bool _fileDialogInitialized;

        /// <summary>
        /// Starts true; ParseXsdeTest flips it on each call in developer mode, so successive test
        /// parses alternate between the two modes.
        /// </summary>
        internal bool UseSqlBulk { get; private set; } = true;

        /// <summary>
        /// Returns null rather than throwing when the id is not in the table loaded by
        /// OnMainFormLoad.
        /// </summary>
        public CimClassInfo FindCimClass(int classId) {
            return _cimClassDict.TryGetValue(classId, out var info) ? info : null;
        }

        /// <summary>
        /// Takes a plain int and casts it to ModusElementType for the lookup; unknown values give
        /// null.
        /// </summary>
        public ModusTypeInfo FindModusType(int modusType) {
            return _modusTypeDict.TryGetValue((ModusElementType)modusType, out var info) ? info : null;
        }

        /// <summary>
        /// Reads every row of oik_cim_class and lets Dapper map the columns onto CimClassDto by
        /// name.
        /// </summary>
        private void LoadCimClasses(OikSqlConnection sqlConnection) {
            // Re-call to complete
            if(_cimClassDict.Count != 0) {
                return;
            }

            // The early return above means the table is read only while the dictionary is empty.
            // OnMainFormLoad relies on this: it calls the method again after seeding, and that
            // second call loads only if the first one found no rows.
            var dtos = sqlConnection.DbConnection.Query<CimClassDto>(
                @"select * from oik_cim_class");

            foreach(var dto in dtos) {
                AddCimClass(new CimClassInfo(dto));
            }
        }

        /// <summary>
        /// Skips ids already present instead of letting Dictionary.Add throw, so duplicate rows
        /// keep the first one read.
        /// </summary>
        private void AddCimClass(CimClassInfo info) {
            if(_cimClassDict.ContainsKey(info.Id)) {
                return;
            }

            _cimClassDict.Add(info.Id, info);
        }

        /// <summary>
        /// Follows the same load-once pattern as LoadCimClasses, using oik_cim_modus_type and
        /// keying by ModusType.
        /// </summary>
        private void LoadModusTypes(OikSqlConnection sqlConnection) {
            // Re-call to complete
            if(_modusTypeDict.Count != 0) {
                return;
            }

            var dtos = sqlConnection.DbConnection.Query<ModusTypeDto>(
                @"select * from oik_cim_modus_type");

            foreach(var dto in dtos) {
                AddModusType(new ModusTypeInfo(dto));
            }
        }

        private void AddModusType(ModusTypeInfo info) {
            if(_modusTypeDict.ContainsKey(info.ModusType)) {
                return;
            }

            _modusTypeDict.Add(info.ModusType, info);
        }

        /// <summary>
        /// Seeds oik_cim_class with every built-in class, one INSERT per class. ON CONFLICT DO
        /// NOTHING leaves existing rows as they are, so running it again adds only missing ids.
        /// </summary>
        public void DbCompleteCimClassesAuto(OikSqlConnection sqlConnection) {
            var sql = @"INSERT INTO oik_cim_class(id, name, category, modus_type, is_switch, description) VALUES(@id, @name, @category, @modustype, @isswitch, @description ) ON CONFLICT DO NOTHING;";

            var infos = GetBuiltinCimClasses();
            foreach(var info in infos) {
                sqlConnection.DbConnection.Execute(sql, info.ToDto());
            }
        }

        /// <summary>
        /// Seeds oik_cim_modus_type from the enum attributes in the same row-by-row,
        /// conflict-ignoring way as the CIM class seeding.
        /// </summary>
        public void DbCompleteModusTypesAuto(OikSqlConnection sqlConnection) {
            var sql = @"INSERT INTO oik_cim_modus_type(modus_type, cim_class_id, description) VALUES(@modustype, @cimclassid, @description ) ON CONFLICT DO NOTHING;";

            var infos = GetBuiltinModusTypes();
            foreach(var info in infos) {
                sqlConnection.DbConnection.Execute(sql, info.ToDto());
            }
        }

        /// <summary>
        /// Lets the user pick a stored scheme and rebuilds its CIM data from XSDE. It returns false
        /// when there are no schemes (after a message box), when the choice is cancelled, or when
        /// the chosen id is not positive.
        /// </summary>
        public bool ChooseAndUpdateSchemeCim() {
            var list = QuerySchemes();
            if(list == null || !list.Any()) {
                MessageBox.Show("Схемы Модус не найдены");
                return false;
            }

            var result = ChoiceItemForm.Execute("Выбор схемы Модус", list);
            if(result == null || result.Id <= 0) {
                return false;
            }

            var schemeId = result.Id;

            using(var watchContext = new WatchContext()) {
                DbUpdateSchemeCim(schemeId, watchContext);
                // The scheme data has just been rewritten, so the cached collection is dropped and
                // the next GetSchemeCollection queries afresh.
                _schemeCollection = null;
                MessageBoxUtils.ShowList(watchContext.Messages,
                    $"Обновлены данные CIM-модели для схемы {schemeId}");
            }

            return true;
        }

        /// <summary>
        /// Asks for a scheme id in the range 0 to 65535. Zero, the starting value, counts as no
        /// choice, and so does a cancelled dialog; otherwise it runs a parse-only test and lists
        /// the timing messages.
        /// </summary>
        public void TestXsdeParsing() {
            var schemeId = 0;
            if(!InputIntegerForm.Execute(
                "Выбор схемы Модус", "ИД схемы", 0, 65535, ref schemeId)) {
                return;
            }

            if(schemeId <= 0) {
                return;
            }

            using(var watchContext = new WatchContext()) {
                ParseXsdeTest(schemeId, watchContext);
                MessageBoxUtils.ShowList(watchContext.Messages,
                    $"Parse Xsde, SchemeId={schemeId}");
            }

            return;
        }

        /// <summary>
        /// Fetches the scheme's XSDE text through its own connection, then hands it to
        /// XsdeParser.DbUpdateCim, which writes the CIM data.
        /// </summary>
        public void DbUpdateSchemeCim(int schemeId, WatchContext watchContext = null) {
            watchContext?.EnsureStart();

            DbUpdateSchemeCim(schemeId, GetXsde(schemeId, watchContext), watchContext);

            return;
        }

        private void DbUpdateSchemeCim(int schemeId, string xsdeContent, WatchContext watchContext) {
            watchContext?.EnsureStart();

            // A new parser is created for each call and shares the caller's watch context for its
            // messages.
            var parser = new XsdeParser(watchContext);
            parser.DbUpdateCim(schemeId, xsdeContent);

            return;
        }

        /// <summary>
        /// Test entry point that runs XsdeParser.Parse rather than DbUpdateCim on the XSDE stored
        /// for the scheme.
        /// </summary>
        public void ParseXsdeTest(
            int schemeId, WatchContext watchContext) {
            if(Program.IsDeveloperMode) {
                UseSqlBulk = !UseSqlBulk;
            }

            watchContext?.EnsureStart();

            ParseXsdeTest(GetXsde(schemeId, watchContext), watchContext);
            return;
        }

        public void ParseXsdeTest(string xsdeContent, WatchContext watchContext) {
            watchContext?.EnsureStart();

            var parser = new XsdeParser(watchContext);
            parser.Parse(xsdeContent);

            return;
        }

        /// <summary>
        /// Opens and disposes its own connection for each call. QueryFirstOrDefault yields null
        /// when no oik_doc_scheme row has this scheme_id.
        /// </summary>
        public string GetXsde(int schemeId, WatchContext watchContext = null) {
            using(var sqlConnection = CreateOikSqlConnection()) {
                sqlConnection.Open();
                var query = $"SELECT content_xsde FROM oik_doc_scheme WHERE scheme_id = {schemeId}";
                watchContext?.AddMessage("Get Xsde BEG");
                var xsde = sqlConnection.DbConnection.QueryFirstOrDefault<string>(
                    query);
                watchContext?.AddMessage("Get Xsde END");
                return xsde;
            }
        }

        /// <summary>
        /// Like GetXsde, but it also returns the scheme_id and the name of the oik_doc row whose id
        /// matches the scheme row's id, taken from a correlated subquery. When no row exists, the
        /// default tuple (0, null, null) comes back.
        /// </summary>
        public (int SchemaId, string DocName, string Xsde) GetXsdeExtended(
            int schemeId, WatchContext watchContext = null) {
            using(var sqlConnection = CreateOikSqlConnection()) {
                sqlConnection.Open();
                var query =
                    "SELECT scheme_id, " +
                    "(select name from oik_doc where id = t0.id) doc_name, " +
                    "content_xsde " +
                    $"FROM oik_doc_scheme t0 " +
                    $"WHERE scheme_id = {schemeId}";
                var result = sqlConnection.DbConnection.QueryFirstOrDefault<(int, string, string)>(
                    query);
                watchContext?.AddMessage($"Get Xsde. Doc: {result.Item2}");
                return result;
            }
        }

        /// <summary>
        /// Returns id/name pairs for every scheme joined to its document, sorted by document name.
        /// Dapper's default buffered Query reads all rows before the connection is disposed.
        /// </summary>
        private IEnumerable<IdNamePair> QuerySchemes() {
            using(var sqlConnection = CreateOikSqlConnection()) {
                sqlConnection.Open();
                return sqlConnection.DbConnection.Query<IdNamePair>(
                    @"SELECT t2.scheme_id id, t1.name 
          FROM oik_doc t1 
          INNER JOIN oik_doc_scheme t2 ON t2.id=t1.id 
          ORDER BY t1.name");
            }
        }

        /// <summary>
        /// Удалить данные подстанции из базы
        /// </summary>
        public void DbDeleteSubstation(Guid id, int schemeId) {
            using(var sqlConnection = CreateOikSqlConnection()) {
                sqlConnection.Open();
                using(var cmd = sqlConnection.CreateCommand()) {
                    cmd.CommandText = @"DELETE FROM oik_cim_cn WHERE substation_id=@id; DELETE FROM oik_cim_voltagelevel WHERE substation_id=@id;DELETE FROM oik_cim_terminal WHERE scheme_id=@scheme_id;DELETE FROM oik_cim_transformer_end WHERE scheme_id=@scheme_id;DELETE FROM oik_cim_equipment WHERE substation_id=@id;DELETE FROM oik_cim_substation WHERE id=@id;DELETE FROM oik_cim_resource WHERE id=@id;";
                    cmd.Parameters.Add("id", NpgsqlDbType.Uuid);
                    cmd.Parameters.Add("scheme_id", NpgsqlDbType.Integer);
                    cmd.Parameters["id"].Value = id;
                    cmd.Parameters["scheme_id"].Value = schemeId;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public void UpgradeData() {

        }

        /// <summary>
        /// Returns true only when it inserted the general scheme row. It returns false when a row
        /// with scheme_id 65535 already exists, when the download from the server fails, or when
        /// the downloaded file is absent.
        /// </summary>
        private bool UploadGSchemeIfNotExists() {
            using(var sqlConnection = CreateOikSqlConnection()) {
                sqlConnection.Open();
                using(var cmd = sqlConnection.CreateCommand()) {
                    cmd.CommandText = "SELECT exists(select 1 FROM oik_cim_gscheme WHERE scheme_id=65535)";
                    var result = (bool?)cmd.ExecuteScalar();
                    if(result == true) {
                        return false;
                    }

                    // The file is fetched from TM_SERVER\<TmsName> on the server into the matching
                    // local replica folder, and then read back from there.
                    var relativeFilePath = Utils.GetGeneralSchemeFileName();
                    var localFilePath = GetReplicaTmsPath(relativeFilePath);
                    if(!TryDownloadFile(GetServerRelativeTmsPath(relativeFilePath), localFilePath)) {
                        return false;
                    }

                    if(!File.Exists(localFilePath)) {
                        return false;
                    }

                    var xmlText = File.ReadAllText(localFilePath);

                    // The same command object is reused for the insert, so its parameter list is
                    // cleared first.
                    cmd.Parameters.Clear();
                    cmd.CommandText = @"INSERT INTO oik_cim_gscheme
            (scheme_id, name, model_timestamp, model_need_update, xml1)
            VALUES(65535, @name, @model_timestamp, @model_need_update, @xml1)";
                    cmd.Parameters.Add("name", NpgsqlDbType.Text);
                    cmd.Parameters.Add("model_timestamp", NpgsqlDbType.Timestamp);
                    cmd.Parameters.Add("model_need_update", NpgsqlDbType.Boolean);
                    cmd.Parameters.Add("xml1", NpgsqlDbType.Xml);

                    cmd.Parameters["name"].Value = DBNull.Value;
                    cmd.Parameters["model_timestamp"].Value = DBNull.Value;
                    // The row is stored with no name and no model timestamp, and flagged as
                    // needing a model update.
                    cmd.Parameters["model_need_update"].Value = true;
                    cmd.Parameters["xml1"].Value = xmlText;
                    cmd.ExecuteNonQuery();
                }
            }

            return true;
        }

        #region Addon CIM (auto generated identifiers)

        /// <summary>
        /// Reserves a block of count ids from the counter in oik_vars row 200 and returns the first
        /// one. A missing row or a missing value reads as 0 and is raised to 500, and a count below
        /// 1 is treated as 1. For example, with a stored value of 730 and count 3, the method
        /// writes 733 and returns 730.
        /// </summary>
        public int GetCimNextId(int count = 1) {
            const int initialValue = 500;
            const int idCimNext = 200;

            using(var sqlConnection = CreateOikSqlConnection()) {
                sqlConnection.Open();
                using(var cmd = sqlConnection.CreateCommand()) {
                    cmd.CommandText = $"SELECT exists(select 1 FROM oik_vars WHERE id={idCimNext})";
                    var counterRowExists = (bool?)(cmd.ExecuteScalar() ?? false);

                    cmd.CommandText = $"SELECT integer1 FROM oik_vars WHERE id={idCimNext}";
                    var firstId = (int?)(cmd.ExecuteScalar() ?? 0);
                    if(firstId < initialValue) {
                        firstId = initialValue;
                    }

                    var nextFreeId = firstId + (count < 1 ? 1 : count);

                    // Updates the counter row when it exists and inserts it otherwise. Because of
                    // this, the first call on an empty oik_vars with count 1 stores 501 and
                    // returns 500.
                    cmd.CommandText = counterRowExists == true
                        ? $"UPDATE oik_vars SET integer1={nextFreeId} WHERE id={idCimNext}"
                        : $"INSERT INTO oik_vars(id, integer1) VALUES({idCimNext},{nextFreeId})";
                    cmd.ExecuteNonQuery();
                    // The value read before the increment is returned, so the caller owns ids from
                    // firstId up to nextFreeId minus one.
                    return (int)firstId;
                }
            }
        }

        #endregion

        /// <summary>
        /// Color.Empty becomes "none". Any other colour becomes its signed 32-bit ARGB value as
        /// text, so opaque red (0xFFFF0000) becomes "-65536". TextToColor reads both forms back.
        /// </summary>
        public static string ColorToText(Color color) {
            if(color == Color.Empty) {
                return "none";
            }

            return XmlConvert.ToString(color.ToArgb());
        }

        /// <summary>
        /// A null string gives the supplied default. "none" and "Empty" give Color.Empty. Other
        /// text is first parsed as a signed ARGB integer; if that throws, it is tried as a colour
        /// name, and the default is returned only if that also throws.
        /// </summary>
        public static Color TextToColor(string str, Color def) {
            switch(str) {
                case null:
                    return def;
                case "none":
                case "Empty":
                    return Color.Empty;
            }

            try {
                return Color.FromArgb(XmlConvert.ToInt32(str));
            } catch(Exception) {
                try {
                    return Color.FromName(str);
                } catch(Exception) {
                    return def;
                }
            }
        }

        /// <summary>
        /// Builds one CimClassInfo per CimClassId enum value, skipping the zero (default) value.
        /// </summary>
        private IReadOnlyCollection<CimClassInfo> GetBuiltinCimClasses() {
            var ids = EnumExtensions.GetValues<CimClassId>();
            var result = new List<CimClassInfo>();
            foreach(var id in ids) {
                if(id == default(CimClassId)) {
                    continue;
                }

                result.Add(CimClassInfo.Create(id));
            }

            return result;
        }

        /// <summary>
        /// Builds modus type entries from the ModusTypeAttribute on each enum member, skipping the
        /// default value and any member that has no such attribute.
        /// </summary>
        private IReadOnlyCollection<ModusTypeInfo> GetBuiltinModusTypes() {
            var enumType = typeof(ModusElementType);
            var values = EnumExtensions.GetValues<ModusElementType>();
            var result = new List<ModusTypeInfo>();
            foreach(var value in values) {
                if(value == default(ModusElementType)) {
                    continue;
                }

                // The attribute sits on the enum field, so the field is looked up by the value's
                // name through reflection.
                var member = enumType.GetMember(value.ToString()).FirstOrDefault();
                var attribute = member?.GetCustomAttribute<ModusTypeAttribute>();
                if(attribute == null) {
                    continue;
                }

                result.Add(new ModusTypeInfo(value, attribute.CimClassId, attribute.Description));
            }

            return result;
        }

        public static AppInfrastructure Instance { get; private set; }

        public static bool InUserMode { get; set; }
        public static bool InOperation { get; private set; }

        internal CommandLineArgs CommandLineArgs => _commandLineArgs;
        public UserSettings UserSettings { get; private set; }
        public float DpiX { get; set; }
        public bool MessagesDisabled { get; set; }
        public bool IsTestMode { get; set; }

        public VoltageCollection VoltageCollection => _voltageCollection;
        public MainForm MainForm => _mainForm;
        public DocView DocView => _docView;
        public Doc GetDoc() {
            return _docView.Doc;
        }
        /// <summary>
        /// Created in OnMainFormLoad from the document view, so it is null before the main form has
        /// loaded.
        /// </summary>
        public CheckpointManager CheckpointManager { get; private set; }

        public string BinDir { get; private set; }
        public string UserCompanyDirPath { get; private set; }
        public string UserAppDirPath { get; private set; }
        public string GetSettingsPath() {
            return Path.Combine(UserCompanyDirPath, "Settings");
        }

        /// <summary>
        /// Local replica folder for the logged-in server and TMS. For server "srv1" and TMS "tms1"
        /// it is UserCompanyDirPath\Servers\srv1\TM_SERVER\tms1, the same chain of folders
        /// EnsureInitialDirectories creates.
        /// </summary>
        public string GetReplicaTmsPath() {
            return Path.Combine(UserCompanyDirPath, "Servers\\" + ServerIdentity + "\\TM_SERVER\\" + TmsName);
        }

        public string GetReplicaTmsPath(string relativePath) {
            return Path.Combine(GetReplicaTmsPath(), relativePath);
        }

        /// <summary>
        /// Server-side counterpart of the replica path, without the local prefix: for TMS "tms1" it
        /// is TM_SERVER\tms1.
        /// </summary>
        public string GetServerRelativeTmsPath() {
            return "TM_SERVER\\" + TmsName;
        }

        public string GetServerRelativeTmsPath(string relativePath) {
            return Path.Combine(GetServerRelativeTmsPath(), relativePath);
        }

        public IGoPort MemPort { get; set; }

        public event EventHandler UiTick;
        public EventHandlerCollection UserSettingsChanged { get; }

        public event EventHandler Reset;

        /// <summary>
        /// Both names come from LoginInfo, so they hold meaningful values only after login has
        /// filled it in; Initialize creates the directories that depend on them after LoginForm has
        /// run.
        /// </summary>
        public string ServerIdentity {
            get => LoginInfo?.MainMachineTms;
        }

        public string TmsName {
            get => LoginInfo?.MainTms;
        }

        ICommonServerService ICommonInfrastructure.ServerService => _serverService;
        public ITmsApi TmsApi { get; internal set; }
        public IOikSqlApi OikSqlApi { get; private set; }
        public IOikDataApi OikDataApi { get; private set; }

        internal LoginInfo LoginInfo { get; private set; }
        public TmUserInfo TmUserInfo { get; private set; }
        public TmServerFeatures TmServerFeatures { get; private set; }
        public int TmCid { get; set; }
        public int RbCid { get; set; }
        public int RbPort { get; set; }

        /// <summary>
        /// Registers the object as Instance and creates the voltage collection, the settings and a
        /// placeholder LoginInfo before Initialize runs. IsTestMode starts as true.
        /// </summary>
        public AppInfrastructure() {
            Instance = this;
            _voltageCollection = new VoltageCollection(this);
            UserSettingsChanged = new EventHandlerCollection();
            UserSettings = new UserSettings();
            IsTestMode = true;
            LoginInfo = new LoginInfo("CIMGEN");
        }

        private readonly DbState _dbState = new DbState();
        public IDbState DbState => _dbState;

        /// <summary>
        /// True when either the document or the state kept outside the document has unsaved
        /// changes.
        /// </summary>
        public bool IsModified {
            get => IsExtraModified || IsDocModified;
        }

        /// <summary>
        /// Clears both flags; unlike the IsDocModified setter, it goes straight to the document for
        /// the document flag.
        /// </summary>
        public void ClearModified() {
            IsExtraModified = false;
            GetDoc().ForceModifiedToFalse();
        }

        /// <summary>
        /// Reads and forces the flag on the current Doc, so a document must already be attached to
        /// the view.
        /// </summary>
        public bool IsDocModified {
            get => GetDoc().IsModified;
            set {
                if(value) {
                    GetDoc().ForceModifiedToTrue();
                } else {
                    GetDoc().ForceModifiedToFalse();
                }
            }
        }

        /// <summary>
        /// Refreshes the main form tools only when the value actually changes, which means
        /// _mainForm must already be set.
        /// </summary>
        public bool IsExtraModified {
            get => _isExtraModified;
            set {
                if(_isExtraModified == value) {
                    return;
                }

                _isExtraModified = value;
                _mainForm.UpdateTools();
            }
        }

        /// <summary>
        /// Must run before OnMainFormLoad. It fills the paths, applies saved login settings and
        /// then command-line overrides, builds the API objects, shows the login form, and only then
        /// creates directories, because those depend on the server and TMS names set during login.
        /// </summary>
        internal void Initialize(CommandLineArgs commandLineArgs) {
            _commandLineArgs = commandLineArgs;

            Utils.ConsoleWriteLine("Initialize beg", true, 0);

            BinDir = AppDomain.CurrentDomain.BaseDirectory;
            UserCompanyDirPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelleNix");
            UserAppDirPath = Path.Combine(UserCompanyDirPath, "CimGenerator");

            _loginSettings = LoginSettingsDto.Read();
            LoginInfo.MainServerInput = _loginSettings.MainServerInput;
            LoginInfo.BackupServerInput = _loginSettings.BackupServerInput;
            LoginInfo.User = _loginSettings.User;
            LoginInfo.SqlUser = _loginSettings.SqlUser;
            LoginInfo.SqlDbname = _loginSettings.SqlDbname;
            LoginInfo.SqlConnectTimeoutInSec = _loginSettings.SqlConnectTimeoutInSec;
            // Coerce runs after loading saved settings and before the command-line overrides,
            // which are applied only when the argument is non-empty.
            LoginInfo.Coerce();

            if(!string.IsNullOrEmpty(_commandLineArgs.MainServerInput)) {
                LoginInfo.MainServerInput = _commandLineArgs.MainServerInput;
            }

            if(!string.IsNullOrEmpty(_commandLineArgs.BackupServerInput)) {
                LoginInfo.BackupServerInput = _commandLineArgs.BackupServerInput;
            }

            if(!string.IsNullOrEmpty(_commandLineArgs.CfsUser)) {
                LoginInfo.User = _commandLineArgs.CfsUser;
            }

            _serverService = new DummyServerService();
            TmsApi = new TmsApi(new TmNative());
            OikSqlApi = new OikSqlApi();
            // OikSqlApi receives this object's connection factory, so its connections use the same
            // login data as the rest of the application.
            OikSqlApi.SetCreateOikSqlConnection(CreateOikSqlConnection);
            OikDataApi = new OikDataApi(TmsApi, OikSqlApi, _serverService);

            LoginForm.Execute(_commandLineArgs.CfsPassword);

            EnsureInitialDirectories();

            RegisterNames();
        }

        /// <summary>
        /// Copies only user, server, SQL database, SQL user and timeout into the stored settings;
        /// the success flag plays no part in what is saved.
        /// </summary>
        internal void SaveLoginSettings(LoginInfo info, bool isLoginSuccessful) {
            _loginSettings.User = info.User;
            _loginSettings.MainServerInput = info.MainServerInput;
            _loginSettings.BackupServerInput = info.BackupServerInput;
            _loginSettings.SqlDbname = info.SqlDbname;
            _loginSettings.SqlUser = info.SqlUser;
            _loginSettings.SqlConnectTimeoutInSec = info.SqlConnectTimeoutInSec;
            LoginSettingsDto.Save(_loginSettings);
        }

        /// <summary>
        /// Marks the new login as completed, makes it the current LoginInfo, and then passes the
        /// connection ids and user data to InitializeTm.
        /// </summary>
        internal void RegisterLogin(
            LoginInfo newInfo, int tmCid, int rbCid, int rbPort,
            TmUserInfo tmUserInfo, TmServerFeatures tmServerFeatures) {
            newInfo.IsLoginDone = true;
            LoginInfo = newInfo;
            InitializeTm(tmCid, rbCid, rbPort, tmUserInfo, tmServerFeatures);
        }

        public OikSqlConnection CreateOikSqlConnection() {
            return new OikSqlConnection(this);
        }

        ICommonOikSqlConnection ICommonInfrastructure.CreateOikSqlConnection() {
            return CreateOikSqlConnection();
        }

        public SqlContext CreateSqlContext(bool allowTransactions) {
            return new SqlContext(CreateOikSqlConnection(), allowTransactions);
        }

        /// <summary>
        /// Stores the connection ids and user data and passes them to both API objects, so later
        /// TMS and data calls run as this user.
        /// </summary>
        public void InitializeTm(
            int tmCid, int rbCid, int rbPort, 
            TmUserInfo userInfo, TmServerFeatures features) {
            TmCid = tmCid;
            RbCid = rbCid;
            RbPort = rbPort;

            TmUserInfo = userInfo;
            TmServerFeatures = features;

            OikDataApi.SetUserInfoAndServerFeatures(userInfo, features);
            TmsApi.SetCidAndUserInfo(tmCid, userInfo);
        }

        /// <summary>
        /// Variant that sets only the TM connection id and leaves RbCid and RbPort at their current
        /// values.
        /// </summary>
        public void InitializeTmWithoutSql(int tmCid, TmUserInfo userInfo, TmServerFeatures features) {
            TmCid = tmCid;
            TmUserInfo = userInfo;
            TmServerFeatures = features;

            OikDataApi.SetUserInfoAndServerFeatures(userInfo, features);
            TmsApi.SetCidAndUserInfo(tmCid, userInfo);
        }

        /// <summary>
        /// Resets the connection ids and user info but keeps TmServerFeatures.
        /// </summary>
        public void TerminateTm() {
            TmCid = 0;
            RbCid = 0;
            RbPort = 0;
            TmUserInfo = null;
        }

        private void RegisterNames() {
            var translator = EnumTranslator.Instance;
            translator.Register(LineType.None, "");
            translator.Register(LineType.Air, "Воздушная линия");
            translator.Register(LineType.Cable, "Кабельная линия");
        }

        /// <summary>
        /// Creates each level of the replica folder tree in turn, from the company folder down to
        /// Servers\&lt;server&gt;\TM_SERVER\&lt;TMS&gt;.
        /// </summary>
        private void EnsureInitialDirectories() {
            GlobalUtil.PrepareDirectoryInCommonPlace(UserCompanyDirPath);

            {
                var subPath = Path.Combine(UserCompanyDirPath, "Settings");
                GlobalUtil.PrepareDirectoryInCommonPlace(subPath);
            }

            {
                var serversPath = Path.Combine(UserCompanyDirPath, "Servers");
                GlobalUtil.PrepareDirectoryInCommonPlace(serversPath);
                var serverPath = Path.Combine(serversPath, ServerIdentity);
                GlobalUtil.PrepareDirectoryInCommonPlace(serverPath);
                var tmServerPath = Path.Combine(serverPath, "TM_SERVER");
                GlobalUtil.PrepareDirectoryInCommonPlace(tmServerPath);
                var tmsPath = Path.Combine(tmServerPath, TmsName);
                GlobalUtil.PrepareDirectoryInCommonPlace(tmsPath);
            }
        }

        /// <summary>
        /// Stores the form and its view first, because ApplyUserSettings and the CheckpointManager
        /// need the view. Later settings changes reapply the grid through the registered handler.
        /// </summary>
        public void OnMainFormLoad(MainForm mainForm) {
            _mainForm = mainForm;
            _docView = mainForm.DocView;

            ApplyUserSettings();
            UserSettingsChanged.AddHandler(() => {
                ApplyUserSettings();
            });

            CheckpointManager = new CheckpointManager(_docView);

            // Modus types and CIM classes are loaded, or seeded and reloaded when empty, inside
            // one transaction, so seeding is committed together.
            using(var ctx = CreateSqlContext(false)) {
                ctx.OpenConnection();
                ctx.BeginTransaction();

                var sqlConnection = ctx.OikSqlConnection;

                LoadModusTypes(sqlConnection);
                if(_modusTypeDict.Count == 0) {
                    DbCompleteModusTypesAuto(sqlConnection);
                    LoadModusTypes(sqlConnection);
                }

                LoadCimClasses(sqlConnection);
                if(_cimClassDict.Count == 0) {
                    DbCompleteCimClassesAuto(sqlConnection);
                    LoadCimClasses(sqlConnection);
                }

                ctx.CommitTransaction();
            }

            // Links each modus type to its CIM class once both tables exist; a missing class
            // leaves the link null.
            foreach(var info in _modusTypeDict.Values) {
                info.CimClassInfo = FindCimClass((int)info.CimClassId);
            }

            ReloadAllData(true);
        }

        /// <summary>
        /// Copies the grid settings onto the view's background grid; the snap style is always Jump,
        /// whatever the settings say.
        /// </summary>
        private void ApplyUserSettings() {
            var grid = DocView.BackgroundGrid;
            grid.Style = UserSettings.GridStyle;
            grid.SnapDrag = GoViewSnapStyle.Jump;
            grid.Origin = UserSettings.GridOrigin;
            grid.CellSize = UserSettings.GridCellSize;
        }

        /// <summary>
        /// Reloads voltages and the document from the database with InUserMode cleared; the finally
        /// block restores the previous value even when loading throws.
        /// </summary>
        public void ReloadAllData(bool allowMigration) {
            var prevInUserMode = InUserMode;
            var schemeCollectionChanged = false;

            Doc doc = null;
            System.Diagnostics.Stopwatch stopwatch = null;
            WatchContext watchContext = null;

            try {
                InUserMode = false;

                _voltageCollection.Clear();

                // Base voltages are seeded and read again only when the first load finds none.
                _voltageCollection.LoadBaseVoltages();
                if(_voltageCollection.IsEmpty) {
                    _voltageCollection.DbCompleteBaseVoltagesAuto();
                    _voltageCollection.LoadBaseVoltages();
                }

                using(var loader = new Loader()) {
                    DbState dbState;
                    doc = loader.LoadDoc(out dbState);
                    // Migration path, used only when the database has no document and migration is
                    // allowed. It uploads the general scheme, loads the document again with a new
                    // loader, and rebuilds CIM data for the scheme of each UnitNode found.
                    if(doc == null && allowMigration) {
                        watchContext?.AddMessage("UploadGSchemeIfNotExists BEG");
                        if(UploadGSchemeIfNotExists()) {
                            watchContext?.AddMessage("UploadGSchemeIfNotExists END");
                            List<UnitNode> unitNodes;
                            using(var loader2 = new Loader()) {
                                doc = loader2.LoadDoc(out dbState);
                            }

                            unitNodes = doc?.FindObjects<UnitNode>();
                            if(unitNodes != null) {
                                // Set only when the document loaded and its UnitNode list is not
                                // null, so the code after the early return below can use doc
                                // without a null check.
                                schemeCollectionChanged = true;
                                foreach(var unitNode in unitNodes) {
                                    var schemeId = unitNode.SchemeId;
                                    watchContext?.AddMessage($"DbUpdateSchemeCim({schemeId}) BEG");
                                    DbUpdateSchemeCim(schemeId, watchContext);
                                    watchContext?.AddMessage($"DbUpdateSchemeCim({schemeId}) END");
                                }
                            }
                        }
                    }

                    // A loaded document replaces the view's document and its stored version and
                    // model state are copied. Without a document, DbState is reset to version 0,
                    // no timestamp and no pending update.
                    if(doc != null) {
                        _docView.ChangeDoc(doc);
                        _dbState.XmlDocVersion = dbState.XmlDocVersion;
                        _dbState.ModelTimestamp = dbState.ModelTimestamp;
                        _dbState.ModelNeedUpdate = dbState.ModelNeedUpdate;
                    } else {
                        _dbState.XmlDocVersion = 0;
                        _dbState.ModelTimestamp = null;
                        _dbState.ModelNeedUpdate = false;
                    }
                }


                _schemeCollection = null;
            } finally {
                InUserMode = prevInUserMode;
            }

            // After any reload, the data in memory matches the database, so both modified flags
            // are cleared.
            _loaded = true;
            IsDocModified = false;
            IsExtraModified = false;
            _mainForm.UpdateTools();

            if(!schemeCollectionChanged) {
                return;
            }

            watchContext?.AddMessage($"GetSchemeCollection BEG");
            // After migration, the scheme list is queried afresh with document nodes resolved.
            // Nodes for schemes that no longer exist are removed from the document, the rest are
            // refreshed, and the document is saved with a model update.
            GetSchemeCollection(true, true, true);
            watchContext?.AddMessage($"GetSchemeCollection END");

            var lostNodes = _schemeCollection.LostDocNodes;
            if(lostNodes != null) {
                watchContext?.AddMessage($"Doc: Remove Nodes BEG");
                foreach(var node in lostNodes) {
                    doc.Remove(node);
                }

                watchContext?.AddMessage($"Doc: Remove Nodes END");
            }

            watchContext?.AddMessage($"Doc: Refresh Nodes BEG");
            foreach(var scheme in _schemeCollection) {
                scheme.DocNode?.RefreshData(scheme);
            }

            watchContext?.AddMessage($"Doc: Refresh Nodes END");

            watchContext?.AddMessage($"SaveDoc BEG");
            SaveDoc(true);
            watchContext?.AddMessage($"SaveDoc END");

            watchContext?.Stop();
            stopwatch?.Stop();
            watchContext?.Dispose();

            // Notifies subscribers on the current TM connection that CIM data has changed.
            Tms.MqttPublish(TmCid, MqttKnownTopic.CimChanged, "");
        }

        /// <summary>
        /// Moves to the next colour scheme and applies it to the view.
        /// </summary>
        public void NextColorScheme() {
            DocSettings.NextColorScheme();
            DocView.ApplyDocSettings(false);
        }

        /// <summary>
        /// Waits for the asynchronous download by reading Result and throws when the server reports
        /// failure.
        /// </summary>
        internal void DownloadFile(string serverFilePath, string localFilePath) {
            if(!TmsApi.DownloadFile(serverFilePath, localFilePath).Result) {
                throw new Exception("Ошибка при скачивании файла: " + serverFilePath);
            }
        }

        /// <summary>
        /// Blocks the same way as DownloadFile but returns the result instead of throwing.
        /// </summary>
        internal bool TryDownloadFile(string serverFilePath, string localFilePath) {
            return TmsApi.DownloadFile(serverFilePath, localFilePath).Result;
        }

        /// <summary>
        /// Returns the cached collection, querying only when forceQuery is set or no cache exists.
        /// needResolveDocNodes takes priority, and needEnsureDocNodes is used only when resolving
        /// is not requested.
        /// </summary>
        public SchemeCollection GetSchemeCollection(
            bool forceQuery, bool needResolveDocNodes, bool needEnsureDocNodes = true) {
            if(forceQuery) {
                _schemeCollection = null;
            }

            if(_schemeCollection == null) {
                using(var loader = new Loader()) {
                    var schemes = loader.QuerySchemeList();
                    _schemeCollection = new SchemeCollection(schemes);
                }
            }

            if(needResolveDocNodes) {
                _schemeCollection.ResolveDocNodes();
            } else if(needEnsureDocNodes) {
                _schemeCollection.EnsureDocNodes();
            }

            return _schemeCollection;
        }

        internal void InvalidateDocNodes() {
            _schemeCollection?.InvalidateDocNodes();
        }

        /// <summary>
        /// Сохранить документ в базе данных
        /// </summary>
        public void SaveDoc(bool updateModel) {
            if(!_loaded) {
                return;
            }

            using(var saver = new Saver()) {
                var now = DateTime.Now;
                var docVersion = 20;

                saver.SaveDoc(updateModel, docVersion, now);

                var doc = GetDoc();
                doc.XmlDocTimestamp = now;
                doc.XmlDocVersion = docVersion;
                _dbState.XmlDocVersion = docVersion;
                if(updateModel) {
                    _dbState.ModelNeedUpdate = false;
                    _dbState.ModelTimestamp = now;
                } else {
                    _dbState.ModelNeedUpdate = true;
                }
            }

            IsDocModified = false;
            IsExtraModified = false;
            _mainForm.UpdateTools();
        }

        /// <summary>
        /// Writes the document under the given checkpoint through a new Saver; unlike SaveDoc, it
        /// leaves the modified flags and DbState untouched.
        /// </summary>
        public void SaveDocForCheckpoint(CheckpointInfo checkpoint) {
            using(var saver = new Saver()) {
                saver.SaveDocForCheckpoint(checkpoint);
            }
        }

        /// <summary>
        /// Replaces the view's document with the checkpoint copy, drops the scheme cache, and marks
        /// the document modified because the database still holds the previous version. If the
        /// loader returns null, the old document stays but is still marked modified.
        /// </summary>
        public void LoadDocForCheckpoint(CheckpointInfo checkpoint) {
            var prevInUserMode = InUserMode;
            try {
                InUserMode = false;

                using(var loader = new Loader()) {
                    var doc = loader.LoadDocForCheckpoint(checkpoint);
                    if(doc != null) {
                        _docView.ChangeDoc(doc);
                    }
                }

                _schemeCollection = null;
            } finally {
                InUserMode = prevInUserMode;
            }

            IsDocModified = true;
        }

        /// <summary>
        /// Loads a document from a file in the same way as a checkpoint: the scheme cache is
        /// dropped and the document is flagged as modified until it is saved.
        /// </summary>
        public void LoadDocFromFile(string filePath) {
            var prevInUserMode = InUserMode;
            try {
                InUserMode = false;

                using(var loader = new Loader()) {
                    var doc = loader.ReadFile(filePath);
                    if(doc != null) {
                        _docView.ChangeDoc(doc);
                    }
                }

                _schemeCollection = null;
            } finally {
                InUserMode = prevInUserMode;
            }

            IsDocModified = true;
        }

        /// <summary>
        /// Edits a clone so that cancelling leaves the live settings untouched. On OK only the grid
        /// values are copied back, and raising UserSettingsChanged reapplies them to the view.
        /// </summary>
        internal void ShowUserSettings() {
            var settings = UserSettings;
            var backup = settings.Clone();
            if(!UserSettingsForm.Execute(backup)) {
                return;
            }

            settings.GridStyle = backup.GridStyle;
            settings.GridOrigin = backup.GridOrigin;
            settings.GridCellSize = backup.GridCellSize;
            UserSettingsChanged.Raise();
        }

        public bool TryGetSaveFileName(string defaultExt, string filterString, out string filename) {
            return TryGetSaveFileName(defaultExt, filterString, null, out filename);
        }

        /// <summary>
        /// Returns false with an empty name when the dialog is cancelled. Only the first dialog
        /// creates UserAppDirPath if needed and starts there.
        /// </summary>
        public bool TryGetSaveFileName(string defaultExt, string filterString, string defaultName, out string filename) {
            var dialog = new SaveFileDialog {
                DefaultExt = defaultExt,
                Filter = filterString,
                FilterIndex = 1,
                FileName = defaultName
            };

            if(!_fileDialogInitialized) {
                var dir = UserAppDirPath;
                GlobalUtil.CreateDirectoryInUserPlaceIfNotExists(dir);
                dialog.InitialDirectory = dir;
                _fileDialogInitialized = true;
            }

            if(dialog.ShowDialog() != DialogResult.OK) {
                filename = "";
                return false;
            }

            filename = dialog.FileName;
            return !string.IsNullOrEmpty(filename);
        }

        public bool TryGetOpenFileName(out string filename) {
            return TryGetOpenFileName(null, null, null, out filename);
        }

        public bool TryGetOpenFileName(string defaultExt, string filterString, out string filename) {
            return TryGetOpenFileName(defaultExt, filterString, null, out filename);
        }

        /// <summary>
        /// Open dialogs only accept existing files. The first one starts in UserAppDirPath, but
        /// unlike the save dialog it does not create that folder.
        /// </summary>
        public bool TryGetOpenFileName(string defaultExt, string filterString, string defaultName, out string filename) {
            var dialog = new OpenFileDialog {
                DefaultExt = defaultExt,
                Filter = filterString,
                FilterIndex = 1,
                CheckFileExists = true,
                FileName = defaultName
            };

            if(!_fileDialogInitialized) {
                dialog.InitialDirectory = UserAppDirPath;
                _fileDialogInitialized = true;
            }

            if(dialog.ShowDialog() != DialogResult.OK) {
                filename = "";
                return false;
            }

            filename = dialog.FileName;
            return !string.IsNullOrEmpty(filename);
        }

        /// <summary>
        /// Only records that Dispose has been called; repeated calls return at once.
        /// </summary>
        public void Dispose() {
            if(_disposed) {
                return;
            }

            _disposed = true;
        }
    }
}
