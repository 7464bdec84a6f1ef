/*
 * Drives the main window end to end on a fresh sample database through TestApp.WithMainForm, which
 * logs in, shows MainForm and drops the database afterwards. Tests click real menu items found by
 * their text and answer modal dialogs by queuing TestApp.OnDialog before the call that opens them.
 * They check the view's Doc, AppInfrastructure state such as IsModified and checkpoints, or what
 * was saved, read back through a Loader or straight from the database. Blocks 101 and 102 are on
 * the sample scheme at start; scheme 103 has no block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using AppNs.Forms;
using AppNs.Io;
using AppNs.Model;
using AppNs.Model.DocObjects;
using AppNs.Ui.Canvas;
using Dapper;
using Northwoods.Go;
using Xunit;

namespace AppNs.Tests
{
    /// <summary>
    /// The main window on the sample database (the general scheme is migrated from the file store
    /// when the window loads) and the code its dialogs call.
    /// </summary>
    public class UiTests
    {
        /// <summary>
        /// Drops the database name for tests that do not query the database.
        /// </summary>
        private static void WithMainForm(Action<AppInfrastructure, MainForm> test)
        {
            TestApp.WithMainForm((infr, form, dbName) => test(infr, form));
        }

        /// <summary>
        /// Reads the scheme as last saved through a new Loader; the out value is not needed here.
        /// </summary>
        private static Doc LoadSavedDoc()
        {
            using (var loader = new Loader())
            {
                return loader.LoadDoc(out _);
            }
        }

        /// <summary>
        /// Single fails the test if the scheme has no block or more than one with that id.
        /// </summary>
        private static UnitNode Block(MainForm form, int schemeId) => form.DocView.Doc.FindObjects<UnitNode>().Single(it => it.SchemeId == schemeId);

        [Fact]
        public void MainForm_LoadsSchemeAndSaveCommandStoresIt()
        {
            WithMainForm((infr, form) =>
            {
                Assert.Equal(2, form.DocView.Doc.FindObjects<UnitNode>().Count);
                var save = TestApp.Menu(form.MainMenuStrip, "Файл", "Сохранить");
                // Save starts disabled with nothing changed.
                Assert.False(save.Enabled);

                form.DocView.Doc.Add(new PointNode { Location = new PointF(300, 400) });
                // The Idle event is raised by hand here, after which Save is enabled.
                Application.RaiseIdle(EventArgs.Empty);
                Assert.True(save.Enabled);
                save.PerformClick();

                Assert.False(infr.IsModified);
                // The saved scheme has two point nodes: the added one and one already in the
                // sample.
                Assert.Equal(2, LoadSavedDoc().FindObjects<PointNode>().Count);
            });
        }

        [Fact]
        public void MainForm_ClosingWithChanges_CancelKeepsItOpenYesSaves()
        {
            WithMainForm((infr, form) =>
            {
                form.DocView.Doc.Add(new PointNode { Location = new PointF(300, 400) });
                // The close prompt is first answered with Cancel, so the window stays open; then
                // with its accept button, which saves and closes.
                TestApp.OnDialog<Form>(dialog => ((Button)dialog.CancelButton).PerformClick());
                form.Close();
                Assert.True(form.Visible);

                TestApp.OnDialog<Form>(dialog => ((Button)dialog.AcceptButton).PerformClick());
                form.Close();
                Assert.False(form.Visible);
                Assert.False(infr.IsModified);
                Assert.Equal(2, LoadSavedDoc().FindObjects<PointNode>().Count);
            });
        }

        [Fact]
        public void Checkpoint_TakenBeforeDeletion_BringsNodeBack()
        {
            WithMainForm((infr, form) =>
            {
                var view = form.DocView;
                // Deleting through the view's EditDelete records a checkpoint whose description
                // starts with the delete text.
                view.Selection.Select(view.Doc.FindObjects<UnitNode>().First(it => it.SchemeId == 102));
                view.EditDelete();
                Assert.DoesNotContain(view.Doc.FindObjects<UnitNode>(), it => it.SchemeId == 102);

                var checkpoint = infr.CheckpointManager.GetCheckpoints().First();
                Assert.StartsWith("Удаление", checkpoint.Description);
                // Loading the checkpoint brings block 102 back and marks the document modified.
                infr.LoadDocForCheckpoint(checkpoint);

                Assert.Contains(view.Doc.FindObjects<UnitNode>(), it => it.SchemeId == 102);
                Assert.True(infr.IsModified);
            });
        }

        [Fact]
        public void InsertSubstationList_OffersDeletedBlockAndJustBuiltModel()
        {
            WithMainForm((infr, form) =>
            {
                // The schemes "Вставить подстанцию" offers.
                Func<int[]> offered = () => infr.GetSchemeCollection(false, false, true).Where(it => it.DocNode == null).Select(it => it.SchemeId).ToArray();
                // Offered schemes are those with no block; at first none qualify.
                Assert.Empty(offered());

                var view = form.DocView;
                view.Selection.Select(view.Doc.FindObjects<UnitNode>().First(it => it.SchemeId == 102));
                view.EditDelete();
                // Deleting block 102 frees its scheme for insertion.
                Assert.Equal(new[] { 102 }, offered());

                // The choice dialog is set to scheme 103 and accepted, and the message window that
                // follows is accepted too.
                TestApp.OnDialog<ChoiceItemForm>(dialog =>
                {
                    var list = dialog.Controls.OfType<ListBox>().Single();
                    list.SelectedItem = list.Items.OfType<IdNamePair>().Single(it => it.Id == 103);
                    ((Button)dialog.AcceptButton).PerformClick();
                    TestApp.OnDialog<Form>(messages => ((Button)messages.AcceptButton).PerformClick());
                });
                // Once the model of 103 is built, it joins 102 in the list.
                Assert.True(infr.ChooseAndUpdateSchemeCim());
                Assert.Equal(new[] { 102, 103 }, offered());
            });
        }

        [Fact]
        public void CustomizeNodeSide_ReorderedBays_ReorderBlockPorts()
        {
            WithMainForm((infr, form) =>
            {
                var node = form.DocView.Doc.FindObjects<UnitNode>().First();
                // The zone holding the bays of voltage 110000 is reversed.
                var zone = node.FindPoints(110000)[0].Zone;
                var reversed = Enumerable.Reverse(zone.Points).ToList();

                CustomizeNodeSideForm.Reorder(node, reversed);

                var points = node.FindPoints(110000);
                Assert.Equal(reversed.Select(it => it.SchemeItemId), points.Select(it => it.SchemeItemId));
                // After Reorder the bays follow the new order, and ports are placed left to right
                // in it.
                Assert.True(points[0].PortPosition.X < points[1].PortPosition.X);
            });
        }

        [Fact]
        public void LineProps_OnMergedLink_SavedWithUnitedLine()
        {
            WithMainForm((infr, form) =>
            {
                var view = form.DocView;
                // An air line is split by a pin, whose two halves share a united line; the
                // properties are then set on one half.
                var link = view.Doc.LinksLayer.OfType<LinkBase>().First(it => it.FindRoamingData().LineType == LineType.Air);
                view.InsertPinNodeOnLink(link, new PointF(152, 150));
                var half = view.Doc.LinksLayer.OfType<LinkBase>().First(it => it.UnitedLink != null);

                LinePropsForm.Apply(half, "ВЛ 110 кВ Северная", LineType.Cable, 16000);
                Assert.True(infr.IsModified);
                infr.SaveDoc(false);

                // The name, type and 16000 metre length applied to one half are found on the saved
                // united line.
                var united = LoadSavedDoc().UnitedLinkCollection.Single();
                Assert.Equal("ВЛ 110 кВ Северная", united.RoamingData.Name);
                Assert.Equal(LineType.Cable, united.RoamingData.LineType);
                Assert.Equal(16000, united.RoamingData.LengthInMeter);
            });
        }

        [Fact]
        public void Dialogs_KeepValueInRangeAndOfferOnlyFreeBaysOfTheVoltage()
        {
            WithMainForm((infr, form) =>
            {
                // The initial 900 is above the maximum 500; accepting the dialog unchanged returns
                // true and clamps the value to 500.
                var value = 900;
                TestApp.OnDialog<InputIntegerForm>(dialog => ((Button)dialog.AcceptButton).PerformClick());
                Assert.True(InputIntegerForm.Execute("", "Длина ввода", 0, 500, ref value));
                Assert.Equal(500, value);

                var offered = 0;
                TestApp.OnDialog<ChoiceItemForm>(dialog =>
                {
                    offered = dialog.Controls.OfType<ListBox>().Single().Items.Count;
                    ((Button)dialog.AcceptButton).PerformClick();
                });
                // Two bays are offered for 110000, and the accepted default is Л-2, which has no
                // links.
                var bay = ChoiceBayForm.Execute(110000, "Соединить с ячейкой подстанции", Point.Empty);
                Assert.Equal(2, offered);
                Assert.Equal("Л-2", bay.BayName);
                Assert.Equal(0, bay.LinksCount);

                TestApp.OnDialog<ChoiceItemForm>(dialog => ((Button)dialog.CancelButton).PerformClick());
                // Cancel makes Execute return null.
                Assert.Null(ChoiceBayForm.Execute(110000, "", Point.Empty));
            });
        }

        [Fact]
        public void InsertUnitNode_BuildsBlockAndTakesSchemeOffInsertList()
        {
            WithMainForm((infr, form) =>
            {
                // The model of scheme 103 is built in the database, and the reread command then
                // makes it the one scheme without a block.
                infr.DbUpdateSchemeCim(103);
                TestApp.Menu(form.MainMenuStrip, "Файл", "Перечитать из БД").PerformClick();
                var scheme = Assert.Single(infr.GetSchemeCollection(false, false, true), it => it.DocNode == null);

                var node = form.DocView.InsertUnitNode(scheme);

                Assert.Same(node, Block(form, 103));
                // Inserting gives one port per bay over all voltage levels and takes the scheme
                // off the insert list.
                Assert.Equal(scheme.VoltageLevels.Sum(it => it.Points.Count()), node.Ports.Count);
                Assert.DoesNotContain(infr.GetSchemeCollection(false, false, true), it => it.DocNode == null);
            });
        }

        [Fact]
        public void RefreshCommand_RebuildsBlockFromModelKeepingItsLink()
        {
            TestApp.WithMainForm((infr, form, db) =>
            {
                using (var c = TestDb.Open(db))
                    c.Execute("UPDATE oik_cim_equipment SET bay_name = 'Л-9' WHERE scheme_id = 101 AND scheme_item_id = 23");
                TestApp.Menu(form.MainMenuStrip, "Файл", "Перечитать из БД").PerformClick();
                var node = Block(form, 101);
                // Rereading leaves the placed block's bay name unchanged until the block's own
                // context command rebuilds it.
                Assert.Equal("Л-2", node.FindPoint(23).BayName);

                TestApp.Menu(node.GetContextMenuStrip(form.DocView), "Обновить").PerformClick();

                Assert.Equal("Л-9", node.FindPoint(23).BayName);
                // Bay 13 keeps its one link through the rebuild.
                Assert.Equal(1, node.FindPoint(13).LinksCount);
                Assert.True(infr.IsModified);
            });
        }

        [Fact]
        public void RotateCommands_MovePortsToAnotherSideWithCheckpoint()
        {
            WithMainForm((infr, form) =>
            {
                var node = Block(form, 101);
                Assert.Equal(0, node.FindPoint(13).Zone.Side);
                // Each rotation starts from the current side: side 0 goes to 1 after clockwise 90,
                // then to 3 after 180, then to 2 after counterclockwise 90. Each rotation records
                // a checkpoint.
                foreach (var (command, side) in new[] { ("Повернуть на 90 по часовой стрелке", 1), ("Повернуть на 180", 3), ("Повернуть на 90 против часовой стрелке", 2) })
                {
                    TestApp.Menu(node.GetContextMenuStrip(form.DocView), command).PerformClick();
                    Assert.Equal(side, node.FindPoint(13).Zone.Side);
                    Assert.Equal("Вращение", infr.CheckpointManager.GetCheckpoints().First().Description);
                }
            });
        }

        [Fact]
        public void LeadLengthCommand_SetsBayLeadSavedAsLen()
        {
            TestApp.WithMainForm((infr, form, db) =>
            {
                var port = Block(form, 101).FindPoint(13).Port;
                // The length 40 is queued as the dialog's answer before the port's menu command
                // opens it.
                TestApp.OnDialog<InputIntegerForm>(dialog =>
                {
                    dialog.Controls.OfType<TableLayoutPanel>().Single().Controls.OfType<NumericUpDown>().Single().Value = 40;
                    ((Button)dialog.AcceptButton).PerformClick();
                });
                TestApp.Menu(port.GetContextMenuStrip(form.DocView), "Изменить длину ввода").PerformClick();
                Assert.Equal(40, port.EndSegmentLength);

                infr.SaveDoc(false);
                using (var c = TestDb.Open(db))
                    Assert.Equal("40", c.ExecuteScalar<string>("SELECT (xpath('//unit[@scheme_id=101]//p[@gid=13]/@len', xml1))[1]::text FROM oik_cim_gscheme"));
            });
        }

        [Fact]
        public void SaveToFileThenOpenFromFile_BringsSameObjectsBackModified()
        {
            WithMainForm((infr, form) =>
            {
                // A fresh temp name, so no file exists there beforehand.
                var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
                // Mono's file dialog takes the name from its editable combo box.
                void AnswerFileDialog() => TestApp.OnDialog<Form>(dialog =>
                {
                    dialog.Controls.OfType<ComboBox>().First(it => it.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                    ((Button)dialog.AcceptButton).PerformClick();
                });
                try
                {
                    var doc = form.DocView.Doc;
                    // The answer is queued again before each menu command, since each OnDialog
                    // acts once.
                    AnswerFileDialog();
                    TestApp.Menu(form.MainMenuStrip, "Файл", "Сохранить в файл...").PerformClick();
                    Assert.True(File.Exists(path));
                    // Saving to a file clears the modified flag.
                    Assert.False(infr.IsModified);

                    AnswerFileDialog();
                    TestApp.Menu(form.MainMenuStrip, "Файл", "Открыть из файла...").PerformClick();

                    Assert.NotSame(doc, form.DocView.Doc);
                    Assert.Equal(DocModelTests.Snapshot(doc), DocModelTests.Snapshot(form.DocView.Doc));
                    // Opening the file gives a new Doc equal in content to the old one but marked
                    // modified.
                    Assert.True(infr.IsModified);
                }
                finally
                {
                    File.Delete(path);
                }
            });
        }

        [Fact]
        public void Navigation_ZoomCommandsZoomBoxAndModes()
        {
            WithMainForm((infr, form) =>
            {
                var view = form.DocView;
                void Click(string command) => TestApp.Menu(form.MainMenuStrip, "Вид", command).PerformClick();
                // The zoom box is the one text box on the window's tool strips.
                var box = form.Controls.OfType<ToolStrip>().SelectMany(it => it.Items.OfType<ToolStripTextBox>()).Single();
                // Entering 150 sets scale 1.5; then abc is not a number and leaves 1.5.
                foreach (var text in new[] { "150", "abc" })
                {
                    box.Text = text;
                    // Enter in the box, as the text box hands it to the tool strip item.
                    typeof(ToolStripControlHost).GetMethod("OnKeyPress", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(box, new object[] { new KeyPressEventArgs('\r') });
                    Assert.Equal(1.5f, view.DocScale);
                }

                // Zoom in from 1.5 gives 1.67, and zoom out returns to 1.5.
                Click("Увеличить");
                Assert.Equal(1.67f, view.DocScale);
                Click("Уменьшить");
                Assert.Equal(1.5f, view.DocScale);
                Click("Разместить в окне");
                var extent = view.DocExtent;
                extent.Inflate(1, 1);
                // Fit to window makes the visible extent, widened by 1 for rounding, cover the
                // document bounds.
                Assert.True(extent.Contains(view.ComputeDocumentBounds()));
                Click("Масштаб 100 %");
                Assert.Equal(1f, view.DocScale);

                // Each mode command turns its tool on, and the same command again returns to
                // MyToolManager.
                foreach (var (command, tool) in new[] { ("Режим обзора", typeof(OverviewTool)), ("Режим просмотра", typeof(BrowsingTool)) })
                {
                    Click(command);
                    Assert.IsType(tool, view.Tool);
                    Click(command);
                    Assert.IsType<MyToolManager>(view.Tool);
                }

                // A tall box dragged in overview mode is shown whole.
                Click("Режим обзора");
                // Mouse input goes through the view's LastInput: a left press at view point (100,
                // 100), moves to (130, 200) and (130, 300), then release. The 30 by 200 rectangle
                // is converted to document space before the drag changes the view.
                var input = view.LastInput;
                input.Buttons = MouseButtons.Left;
                input.ViewPoint = new Point(100, 100);
                view.DoMouseDown();
                var dragged = view.ConvertViewToDoc(new Rectangle(100, 100, 30, 200));
                foreach (var y in new[] { 200, 300 })
                {
                    input.ViewPoint = new Point(130, y);
                    view.DoMouseMove();
                }
                view.DoMouseUp();
                // Releasing the drag leaves overview mode.
                Assert.IsType<MyToolManager>(view.Tool);
                extent = view.DocExtent;
                extent.Inflate(1, 1);
                Assert.True(extent.Contains(dragged));
            });
        }

        [Fact]
        public void NextColorScheme_CyclesFourSchemesBackToFirst()
        {
            WithMainForm((infr, form) =>
            {
                var view = form.DocView;
                var link = view.Doc.LinksLayer.OfType<LinkBase>().First();
                var seen = new List<string>();
                // The colour state is recorded five times, with the command after each; the first
                // four differ and the fifth matches the first.
                for (var i = 0; i < 5; i++)
                {
                    seen.Add($"{view.BackColor} {DocSettings.Level1BackColor} {link.PenColor}");
                    TestApp.Menu(form.MainMenuStrip, "Вид", "Следующая цветовая схема").PerformClick();
                }

                Assert.Equal(4, seen.Take(4).Distinct().Count());
                Assert.Equal(seen[0], seen[4]);
            });
        }

        [Fact]
        public void GridSettings_OkSetsViewGridCancelKeepsIt()
        {
            WithMainForm((infr, form) =>
            {
                // Both rounds expect the same grid. OK in the first sets line style (combo index
                // 3), origin and cell to 20; Cancel in the second keeps them although the dialog
                // was given 30.
                var grid = form.DocView.BackgroundGrid;
                foreach (var (answerOk, cell) in new[] { (true, 20), (false, 30) })
                {
                    TestApp.OnDialog<UserSettingsForm>(dialog =>
                    {
                        var fields = dialog.Controls.OfType<TableLayoutPanel>().Single().Controls;
                        fields.OfType<ComboBox>().Single().SelectedIndex = 3;
                        foreach (var number in fields.OfType<NumericUpDown>())
                            number.Value = cell;
                        ((Button)(answerOk ? dialog.AcceptButton : dialog.CancelButton)).PerformClick();
                    });
                    TestApp.Menu(form.MainMenuStrip, "Вид", "Настройки сетки...").PerformClick();

                    Assert.Equal(GoViewGridStyle.Line, grid.Style);
                    Assert.Equal(new PointF(20, 20), grid.Origin);
                    Assert.Equal(new SizeF(20, 20), grid.CellSize);
                }
            });
        }
    }
}
