using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AppNs.Forms;
using AppNs.Io;
using AppNs.Model;
using AppNs.Model.DocObjects;
using Xunit;

namespace AppNs.Tests
{
    /// <summary>
    /// The main window on the sample database (the general scheme is migrated from the file store
    /// when the window loads) and the code its dialogs call.
    /// </summary>
    public class UiTests
    {
        private static void WithMainForm(Action<AppInfrastructure, MainForm> test)
        {
            TestApp.WithMainForm((infr, form, dbName) => test(infr, form));
        }

        private static Doc LoadSavedDoc()
        {
            using (var loader = new Loader())
            {
                return loader.LoadDoc(out _);
            }
        }

        [Fact]
        public void MainForm_LoadsSchemeAndSaveCommandStoresIt()
        {
            WithMainForm((infr, form) =>
            {
                Assert.Equal(2, form.DocView.Doc.FindObjects<UnitNode>().Count);
                var save = form.MainMenuStrip.Items.OfType<ToolStripMenuItem>().First(it => it.Text == "Файл")
                    .DropDownItems.OfType<ToolStripMenuItem>().First(it => it.Text == "Сохранить");
                Assert.False(save.Enabled);

                form.DocView.Doc.Add(new PointNode { Location = new PointF(300, 400) });
                Application.RaiseIdle(EventArgs.Empty);
                Assert.True(save.Enabled);
                save.PerformClick();

                Assert.False(infr.IsModified);
                Assert.Equal(2, LoadSavedDoc().FindObjects<PointNode>().Count);
            });
        }

        [Fact]
        public void MainForm_ClosingWithChanges_CancelKeepsItOpenYesSaves()
        {
            WithMainForm((infr, form) =>
            {
                form.DocView.Doc.Add(new PointNode { Location = new PointF(300, 400) });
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
                view.Selection.Select(view.Doc.FindObjects<UnitNode>().First(it => it.SchemeId == 102));
                view.EditDelete();
                Assert.DoesNotContain(view.Doc.FindObjects<UnitNode>(), it => it.SchemeId == 102);

                var checkpoint = infr.CheckpointManager.GetCheckpoints().First();
                Assert.StartsWith("Удаление", checkpoint.Description);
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
                Assert.Empty(offered());

                var view = form.DocView;
                view.Selection.Select(view.Doc.FindObjects<UnitNode>().First(it => it.SchemeId == 102));
                view.EditDelete();
                Assert.Equal(new[] { 102 }, offered());

                TestApp.OnDialog<ChoiceItemForm>(dialog =>
                {
                    var list = dialog.Controls.OfType<ListBox>().Single();
                    list.SelectedItem = list.Items.OfType<IdNamePair>().Single(it => it.Id == 103);
                    ((Button)dialog.AcceptButton).PerformClick();
                    TestApp.OnDialog<Form>(messages => ((Button)messages.AcceptButton).PerformClick());
                });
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
                var zone = node.FindPoints(110000)[0].Zone;
                var reversed = Enumerable.Reverse(zone.Points).ToList();

                CustomizeNodeSideForm.Reorder(node, reversed);

                var points = node.FindPoints(110000);
                Assert.Equal(reversed.Select(it => it.SchemeItemId), points.Select(it => it.SchemeItemId));
                Assert.True(points[0].PortPosition.X < points[1].PortPosition.X);
            });
        }

        [Fact]
        public void LineProps_OnMergedLink_SavedWithUnitedLine()
        {
            WithMainForm((infr, form) =>
            {
                var view = form.DocView;
                var link = view.Doc.LinksLayer.OfType<LinkBase>().First(it => it.FindRoamingData().LineType == LineType.Air);
                view.InsertPinNodeOnLink(link, new PointF(152, 150));
                var half = view.Doc.LinksLayer.OfType<LinkBase>().First(it => it.UnitedLink != null);

                LinePropsForm.Apply(half, "ВЛ 110 кВ Северная", LineType.Cable, 16000);
                Assert.True(infr.IsModified);
                infr.SaveDoc(false);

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
                var bay = ChoiceBayForm.Execute(110000, "Соединить с ячейкой подстанции", Point.Empty);
                Assert.Equal(2, offered);
                Assert.Equal("Л-2", bay.BayName);
                Assert.Equal(0, bay.LinksCount);

                TestApp.OnDialog<ChoiceItemForm>(dialog => ((Button)dialog.CancelButton).PerformClick());
                Assert.Null(ChoiceBayForm.Execute(110000, "", Point.Empty));
            });
        }
    }
}
