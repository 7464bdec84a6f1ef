/*
 * Each test gets a fresh sample database through TestApp.WithMainForm. It runs a job through
 * AppInfrastructure and then checks the tables with Dapper, using its own connection from
 * TestDb.Open. WithApp clears the process-wide OIK_STUB_FILESTORE variable so that the main
 * window's load finds no file store, and sets it again in finally. This relies on the tests
 * running one at a time. Its optional setup writes the sample gscheme.xml into oik_cim_gscheme, so
 * the load reads that general scheme.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AppNs.Model;
using AppNs.Model.DocObjects;
using Belbeno.Oik.Utils;
using Belbeno.WinForms.Common.TmServices;
using Dapper;
using Xunit;

namespace AppNs.Tests
{
    /// <summary>
    /// The database jobs on a fresh sample database each: start-up load, first-run migration,
    /// substation CIM build and dry run, saving the general scheme, line id repair, id counter,
    /// substation delete, base voltage save and a general scheme started from nothing.
    /// </summary>
    public class DbTests
    {
        /// <summary>
        /// This is the same sample gscheme.xml that the first-run migration reads from the file
        /// store. It is read once, when the class is first used.
        /// </summary>
        private static readonly string GSchemeXml = File.ReadAllText(Path.Combine(TestDb.FileStore, "TM_SERVER", "TMS", "gscheme.xml"));

        /// <summary>
        /// Logs in and opens the main window, whose load is the start-up job, with no file store
        /// on the TM server for a first-run migration; withGScheme puts the sample general scheme
        /// in the database first.
        /// </summary>
        private static void WithApp(bool withGScheme, Action<AppInfrastructure, string> test)
        {
            // Setting the variable to null removes it, so the load sees no file store.
            Environment.SetEnvironmentVariable("OIK_STUB_FILESTORE", null);
            try
            {
                TestApp.WithMainForm((infr, form, db) => test(infr, db), db =>
                {
                    if (withGScheme)
                    {
                        // The @xml::xml cast gives PostgreSQL an xml value. model_need_update is
                        // true, so the scheme counts as having no model yet, which StartUp checks
                        // later.
                        using (var c = TestDb.Open(db))
                            c.Execute("INSERT INTO oik_cim_gscheme(scheme_id, name, model_need_update, xml1) VALUES(65535, 'Общая схема', true, @xml::xml)", new { xml = GSchemeXml });
                    }
                });
            }
            finally
            {
                // The variable is set again even if the test fails, so that later tests, such as
                // the first-run one and the canvas tests, find the file store.
                Environment.SetEnvironmentVariable("OIK_STUB_FILESTORE", TestDb.FileStore);
            }
        }

        /// <summary>
        /// Rows are copied into an array before the connection is disposed.
        /// </summary>
        private static T[] Query<T>(string db, string sql)
        {
            using (var c = TestDb.Open(db))
                return c.Query<T>(sql).ToArray();
        }

        /// <summary>
        /// A fresh connection is opened for each check and closed after it.
        /// </summary>
        private static T Scalar<T>(string db, string sql)
        {
            using (var c = TestDb.Open(db))
                return c.ExecuteScalar<T>(sql);
        }

        [Fact]
        public void StartUp_SeedsReferenceTablesAndReadsGeneralScheme()
        {
            WithApp(true, (infr, db) =>
            {
                // oik_cim_class has one row fewer than CimClassId has members.
                Assert.Equal(Enum.GetValues(typeof(CimClassId)).Length - 1, Scalar<int>(db, "SELECT count(*) FROM oik_cim_class"));
                // ORDER BY 1 sorts the joined text, so "28 Junction…" comes before "3
                // Disconnector…". Only these two Modus types are mapped to classes.
                Assert.Equal(new[] { "28 Junction 2 false", "3 Disconnector 2 true" },
                    Query<string>(db, "SELECT m.modus_type || ' ' || c.name || ' ' || c.category || ' ' || c.is_switch FROM oik_cim_modus_type m JOIN oik_cim_class c ON c.id = m.cim_class_id ORDER BY 1"));
                Assert.Equal((int)ModusElementType.Disconnector, Scalar<int>(db, "SELECT modus_type FROM oik_cim_class WHERE name = 'Disconnector'"));
                // The load seeds 8 base voltages. The key "0,4кВ" maps to 400 V.
                Assert.Equal(8, Scalar<int>(db, "SELECT count(*) FROM oik_cim_basevoltage"));
                Assert.Equal(400, infr.VoltageCollection.Find("0,4кВ").VoltageInVolts);
                Assert.Equal(CimClassId.Disconnector, infr.FindModusType(3).CimClassId);
                Assert.True(infr.FindModusType(28).CimClassInfo.IsConductingEquipment);

                var doc = infr.GetDoc();
                Assert.Equal(new[] { 101, 102 }, doc.FindObjects<UnitNode>().Select(it => it.SchemeId).OrderBy(it => it));
                Assert.Equal("Общая схема", doc.SchemeName);
                // The model was never built from the inserted scheme: it still needs an update and
                // has no timestamp.
                Assert.Equal(20, infr.DbState.XmlDocVersion);
                Assert.True(infr.DbState.ModelNeedUpdate);
                Assert.Null(infr.DbState.ModelTimestamp);
            });
        }

        /// <summary>
        /// With no general scheme, the canvas starts empty.
        /// </summary>
        [Fact]
        public void StartUp_WithoutGScheme_BlockInsertedOnEmptyCanvasCanBeUndoneAndRotated()
        {
            WithApp(false, (infr, db) =>
            {
                // The model of substation 101 is built before its block is inserted.
                infr.DbUpdateSchemeCim(101);
                var view = infr.DocView;
                var scheme = infr.GetSchemeCollection(false, false, true).Find(101);
                // Inserting the block is an undoable step.
                var node = view.InsertUnitNode(scheme);
                Assert.True(view.CanUndo());

                // Undo takes the node out of the document and leaves the scheme with no DocNode.
                view.Undo();
                Assert.Null(node.Document);
                Assert.Null(infr.GetSchemeCollection(false, false, true).Find(101).DocNode);

                node = view.InsertUnitNode(scheme);
                // After a 90° turn clockwise, the 110 kV point's zone has Side 1.
                TestApp.Menu(node.GetContextMenuStrip(view), "Повернуть на 90 по часовой стрелке").PerformClick();
                Assert.Equal(1, node.FindPoints(110000)[0].Zone.Side);
            });
        }

        /// <summary>
        /// This test does not use WithApp, so the file store stays visible and the load runs the
        /// migration.
        /// </summary>
        [Fact]
        public void FirstRun_UploadsGSchemeFromFileStoreAndBuildsEverySubstation()
        {
            // The sample file store is there: the main window's load migrates gscheme.xml from it.
            TestApp.WithMainForm((infr, form, db) =>
            {
                Assert.Equal(2, infr.GetDoc().FindObjects<UnitNode>().Count);
                // The migrated general scheme is saved with its model built: the flag is cleared
                // and a timestamp is set.
                Assert.True(Scalar<bool>(db, "SELECT NOT model_need_update AND model_timestamp IS NOT NULL FROM oik_cim_gscheme WHERE scheme_id = 65535"));
                Assert.Equal(new[] { 101, 102 }, Query<int>(db, "SELECT scheme_id FROM oik_cim_substation WHERE NOT model_need_update ORDER BY 1"));
                Assert.Equal(new[] { 1001, 1003, 1005 }, Query<int>(db, "SELECT scheme_item_id FROM oik_cim_equipment WHERE scheme_id = 65535 ORDER BY 1"));
                Assert.False(infr.DbState.ModelNeedUpdate);
            });
        }

        [Fact]
        public void FirstRun_WithUnplacedSubstationInModel_SavesScheme()
        {
            WithApp(false, (infr, db) =>
            {
                // Built while the TM server had no gscheme.xml; the sample one places no block of 103.
                infr.DbUpdateSchemeCim(103);
                // The file store is restored only now, so the reload below finds gscheme.xml and
                // migrates it, although 103 already has a model.
                Environment.SetEnvironmentVariable("OIK_STUB_FILESTORE", TestDb.FileStore);
                infr.ReloadAllData(true);

                // The document holds only the blocks placed in the sample file, and 103 is not
                // among them.
                Assert.Equal(new[] { 101, 102 }, infr.GetDoc().FindObjects<UnitNode>().Select(it => it.SchemeId).OrderBy(it => it));
                Assert.True(Scalar<bool>(db, "SELECT NOT model_need_update AND model_timestamp IS NOT NULL FROM oik_cim_gscheme WHERE scheme_id = 65535"));
                Assert.False(infr.DbState.ModelNeedUpdate);
            });
        }

        [Fact]
        public void DbUpdateSchemeCim_WritesSubstationModelAndSchemeListReadsItsPoints()
        {
            WithApp(false, (infr, db) =>
            {
                infr.DbUpdateSchemeCim(101);

                Assert.Equal("ПС 110 кВ Северная", Scalar<string>(db, "SELECT name FROM oik_cim_substation WHERE scheme_id = 101 AND NOT model_need_update"));
                // concat_ws leaves out null columns, so rows 13 and 23 show only their id, class
                // and bay name, with no bus or telemetry link.
                Assert.Equal(new[] { "11 106 Л-1 1СШ #TC 0:1:11", "13 103 Л-1", "21 106 Л-2 1СШ #TC 0:1:21", "23 103 Л-2" },
                    Query<string>(db, "SELECT concat_ws(' ', scheme_item_id, class_id, bay_name, bus_name, tmlink) FROM oik_cim_equipment WHERE scheme_id = 101 AND voltage_in_volts = 110000 ORDER BY 1"));
                Assert.Equal(6, Scalar<int>(db, "SELECT count(*) FROM oik_cim_terminal WHERE scheme_id = 101"));
                // Each connectivity node has two terminals. Only the nodes ending …0300… and
                // …0500… are interface nodes.
                Assert.Equal(new[] { "0000650a-0100-0000-0000-000000000000 2 false", "0000650a-0300-0000-0000-000000000000 2 true", "0000650a-0500-0000-0000-000000000000 2 true" },
                    Query<string>(db, "SELECT id || ' ' || cardinality(terminals) || ' ' || is_interface FROM oik_cim_cn WHERE scheme_id = 101 ORDER BY 1"));

                var scheme = infr.GetSchemeCollection(true, false, false).Find(101);
                Assert.False(scheme.IsDataError);
                var level = Assert.Single(scheme.VoltageLevels);
                Assert.Equal(110000, level.BaseVoltage.VoltageInVolts);
                // The scheme's points are exactly the two items whose connectivity nodes are
                // interface nodes; each is listed with that node's id.
                Assert.Equal(new[] { "13 Л-1 ВЛ 110 кВ Л-1 0000650a-0300-0000-0000-000000000000", "23 Л-2 ВЛ 110 кВ Л-2 0000650a-0500-0000-0000-000000000000" },
                    level.Points.Select(it => $"{it.ItemId} {it.BayName} {it.Name} {it.ConnectivityNodeId}"));

                // Scheme 104 is a Modus document without a header.
                using (var c = TestDb.Open(db))
                    c.Execute("INSERT INTO oik_doc_scheme(id, scheme_id, content_xsde) VALUES(4, 104, '<SDEDocument><Pages><Page/></Pages></SDEDocument>')");
                var error = Assert.Throws<BelbenoException>(() => infr.DbUpdateSchemeCim(104));
                Assert.Equal("Разбор XML: отсутствует заголовок схемы", error.Message);
                // When the parse fails, no resource of 104 is written.
                Assert.Equal(0, Scalar<int>(db, "SELECT count(*) FROM oik_cim_resource WHERE scheme_id = 104"));
            });
        }

        [Fact]
        public void ParseXsdeTest_ParsesWithoutWriting()
        {
            WithApp(false, (infr, db) =>
            {
                // Parse messages go to the WatchContext; the last message is "Parse END".
                using (var watch = new WatchContext())
                {
                    infr.ParseXsdeTest(101, watch);
                    Assert.Contains(watch.Messages, it => it.Message == "title: ПС 110 кВ Северная");
                    Assert.Equal("Parse END", watch.Messages.Last().Message);
                }

                // The dry run writes no resource of any substation.
                Assert.Equal(0, Scalar<int>(db, "SELECT count(*) FROM oik_cim_resource WHERE scheme_id IS NOT NULL"));
                // The string overload accepts a null WatchContext. XML that is not a Modus
                // document is rejected with this message.
                var error = Assert.Throws<BelbenoException>(() => infr.ParseXsdeTest("<Other/>", null));
                Assert.Equal("отсутствует заголовок редактора Модус", error.Message);
            });
        }

        [Fact]
        public void SaveDoc_StoresXmlAndWithModelTheLinesJoinedToInterfaceNodes()
        {
            WithApp(true, (infr, db) =>
            {
                infr.DbUpdateSchemeCim(101);
                infr.DbUpdateSchemeCim(102);

                // SaveDoc(false) stores the XML with its two unit elements. It builds no general
                // scheme model, and the flag stays set.
                infr.SaveDoc(false);
                Assert.True(Scalar<bool>(db, "SELECT model_need_update FROM oik_cim_gscheme WHERE scheme_id = 65535"));
                Assert.Equal(2, Scalar<int>(db, "SELECT cardinality(xpath('//unit', xml1)) FROM oik_cim_gscheme WHERE scheme_id = 65535"));
                Assert.Equal(0, Scalar<int>(db, "SELECT count(*) FROM oik_cim_equipment WHERE scheme_id = 65535"));

                // SaveDoc(true) also builds the model, which clears the flag and writes the
                // scheme's equipment: 1001 of class 199, and 1003 and 1005 of class 100.
                infr.SaveDoc(true);
                Assert.False(Scalar<bool>(db, "SELECT model_need_update FROM oik_cim_gscheme WHERE scheme_id = 65535"));
                Assert.Equal(new[] { "1001 199", "1003 100", "1005 100" },
                    Query<string>(db, "SELECT scheme_item_id || ' ' || class_id FROM oik_cim_equipment WHERE scheme_id = 65535 ORDER BY 1"));
                // The interface node of 101 (…650a-0300…) and the one of 102 (…660a-0300…) each
                // gain exactly one terminal whose id begins 00ffff.
                Assert.Equal(new[] { "00ffff08-eb00-0003-0001-000000000000" },
                    Query<string>(db, "SELECT t::text FROM oik_cim_cn, unnest(terminals) t WHERE id = '0000650a-0300-0000-0000-000000000000' AND t::text LIKE '00ffff%'"));
                Assert.Equal(new[] { "00ffff08-ed00-0003-0002-000000000000" },
                    Query<string>(db, "SELECT t::text FROM oik_cim_cn, unnest(terminals) t WHERE id = '0000660a-0300-0000-0000-000000000000' AND t::text LIKE '00ffff%'"));
                // The terminal's own row names that interface node as its cn_id.
                Assert.Equal("0000650a-0300-0000-0000-000000000000",
                    Scalar<string>(db, "SELECT cn_id::text FROM oik_cim_terminal WHERE id = '00ffff08-eb00-0003-0001-000000000000'"));
            });
        }

        [Fact]
        public void DocValidator_GivesDuplicatedLineIdToFirstLineOnly()
        {
            WithApp(true, (infr, db) =>
            {
                // The links are sorted by id, so links[0] holds the lowest one, 1003. The array
                // stays in this order after the ids change.
                var links = infr.GetDoc().LinksLayer.OfType<LinkBase>().OrderBy(it => it.UnitedSchemeItemId).ToArray();
                // Two lines now share 1003.
                links[1].UnitedSchemeItemId = links[0].UnitedSchemeItemId;

                var message = CloseMessageBox(() => new DocValidator(infr.GetDoc()).Execute());

                Assert.Contains("Количество ошибок = 1", message);
                // The first line in the sorted order keeps the id. The other line drops to 0 and
                // is marked as an error, which counts as one error and marks the document
                // modified.
                Assert.Equal(1003, links[0].UnitedSchemeItemId);
                Assert.False(links[0].IsErrorMark);
                Assert.Equal(0, links[1].UnitedSchemeItemId);
                Assert.True(links[1].IsErrorMark);
                Assert.True(infr.IsModified);

                // A segment of a merged line whose ID differs takes the line's ID without an error.
                infr.DocView.InsertPinNodeOnLink(links[0], new PointF(152, 150));
                var half = infr.GetDoc().LinksLayer.OfType<LinkBase>().First(it => it.UnitedLink != null);
                half.UnitedSchemeItemId = 77;
                // The modified flag is cleared here, so the IsModified check below shows that the
                // validator changed the ID again.
                infr.ClearModified();
                Assert.Contains("Модель в порядке", CloseMessageBox(() => new DocValidator(infr.GetDoc()).Execute()));
                Assert.Equal(1003, half.UnitedSchemeItemId);
                Assert.True(infr.IsModified);
            });
        }

        /// <summary>
        /// Runs action, closing the message box it shows; returns the box's texts.
        /// </summary>
        private static string CloseMessageBox(Action action)
        {
            // text stays null if no message box opens, and the Assert.Contains on the result then
            // fails.
            string text = null;
            // The handler is set up before action runs, because the box blocks until it is closed.
            using (TestApp.OnDialog<Form>(box =>
            {
                // The message is not a control of the box: it is read from the box's text fields.
                text = string.Join("|", box.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                    .Where(it => it.FieldType == typeof(string)).Select(it => it.GetValue(box)));
                // Closing the box lets action return.
                box.Close();
            }))
            {
                action();
            }

            return text;
        }

        [Fact]
        public void GetCimNextId_HandsOutBlocksFrom500()
        {
            WithApp(false, (infr, db) =>
            {
                // Each call returns the first id of the block it takes. The counter goes 500 → 501
                // → 504 → 505, so a count of 3 takes 501–503, and a count of 0 still takes one id.
                Assert.Equal(500, infr.GetCimNextId());
                Assert.Equal(501, infr.GetCimNextId(3));
                Assert.Equal(504, infr.GetCimNextId(0));
                // Row 200 of oik_vars holds the next id to be handed out.
                Assert.Equal(505, Scalar<int>(db, "SELECT integer1 FROM oik_vars WHERE id = 200"));
            });
        }

        [Fact]
        public void DbDeleteSubstation_RemovesOnlyThatSubstation()
        {
            WithApp(false, (infr, db) =>
            {
                infr.DbUpdateSchemeCim(101);
                infr.DbUpdateSchemeCim(102);
                // This is the resource id of substation 101; the delete takes both this id and the
                // scheme id.
                var id = Scalar<Guid>(db, "SELECT id FROM oik_cim_substation WHERE scheme_id = 101");

                infr.DbDeleteSubstation(id, 101);

                Assert.Equal(new[] { 102 }, Query<int>(db, "SELECT scheme_id FROM oik_cim_substation"));
                // Substation 102 keeps its rows in all three tables, and 101 has none left in any
                // of them.
                Assert.Equal(new[] { "oik_cim_cn 102", "oik_cim_equipment 102", "oik_cim_terminal 102" },
                    Query<string>(db, "SELECT DISTINCT 'oik_cim_cn ' || scheme_id FROM oik_cim_cn UNION SELECT DISTINCT 'oik_cim_equipment ' || scheme_id FROM oik_cim_equipment UNION SELECT DISTINCT 'oik_cim_terminal ' || scheme_id FROM oik_cim_terminal ORDER BY 1"));
                // The substation's own resource row is removed as well.
                Assert.Equal(0, Scalar<int>(db, $"SELECT count(*) FROM oik_cim_resource WHERE id = '{id}'"));
            });
        }

        [Fact]
        public void VoltageCollectionDbUpdate_AddsNewVoltagesAndKeepsStoredOnes()
        {
            WithApp(false, (infr, db) =>
            {
                var voltages = infr.VoltageCollection;
                // This is the colour stored before the change in memory below.
                var stored = Scalar<string>(db, "SELECT color FROM oik_cim_basevoltage WHERE modus_key = '110кВ'");
                voltages.Find("110кВ").ColorText = "none";
                voltages.AddVoltage(new BaseVoltage("20кВ", 20000) { ColorText = "-16777216" });

                // DbUpdate keeps the stored row of 110кВ unchanged, even though its colour was
                // changed in memory.
                voltages.DbUpdate();

                Assert.Equal(stored, Scalar<string>(db, "SELECT color FROM oik_cim_basevoltage WHERE modus_key = '110кВ'"));
                // The new 20кВ voltage gets its row with its colour, and a resource row of class
                // BaseVoltage.
                Assert.Equal("20000 -16777216 BaseVoltage", Scalar<string>(db,
                    "SELECT v.voltage_in_volts || ' ' || v.color || ' ' || r.class_name FROM oik_cim_basevoltage v JOIN oik_cim_resource r ON r.id = v.id WHERE v.modus_key = '20кВ'"));
            });
        }

        [Fact]
        public void TmaStruct_KeyLinkNeedsKindPrefixUserInputTakesDefaultKind()
        {
            // TryParse writes into this value by ref.
            var tma = default(TmaStruct);
            // Spaces are ignored and a lower-case kind is accepted. The result prints as "#TT
            // 3:12:7".
            Assert.True(TmaStruct.TryParse(" #tt 3 : 12 : 7 ", ref tma));
            Assert.Equal("#TT 3:12:7", tma.ToString());
            // Without a # kind prefix, the text is rejected.
            Assert.False(TmaStruct.TryParse("3:12:7", ref tma));
            // "#TC 0:0:1" is rejected as well.
            Assert.False(TmaStruct.TryParse("#TC 0:0:1", ref tma));
            Assert.False(TmaStruct.TryParse(null, ref tma));
            // Failed parses, including the one on null, leave the last parsed value as it was.
            Assert.Equal("#TT 3:12:7", tma.ToString());

            // A plain "0:1:5" takes the kind given to ParseInput, which prints as #TC.
            var input = TmaStruct.ParseInput(TmaType.GensourcePState, "0:1:5");
            Assert.Equal(TmaType.GensourcePState, input.Type);
            Assert.Equal("#TC 0:1:5", input.ToString());
            // "ТС 1" is not in the a:b:c form, so the result is not valid.
            Assert.False(TmaStruct.ParseInput(TmaType.Status, "ТС 1").IsValid());
        }
    }
}
