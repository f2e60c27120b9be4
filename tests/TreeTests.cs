/*
 * Tests the rebars tree, element deletion, measurement duplication and undo hooks against saved
 * data, building each element with Add as a bar of D12. TestHost gives D12 a weight of 0.888 per
 * metre, so a bar 2 long weighs 1.776 and shows as 1.78, and one 1 long shows as 0.89. Node reads
 * the tree's view nodes, and Elmnt and Value read stored rows, so assertions show both what the
 * tree displays and what was saved. Measurement values add up the weights of their elements and of
 * child measurements, and a sheet node keeps 0.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using bririzoLib;
using bririzoMediatorLib;
using bririzoMsrmntsBase;
using DevExpress.XtraTreeList.Nodes;
using HostServices;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdPrimaries;
using Xunit;

namespace quabeTro.Tests
{
    /// <summary>Rebars tree, deleting an element, duplicating a measurement, undo hooks.</summary>
    public class TreeTests
    {
        /// <summary>A saved element of the measurement: a drawn bar of length len, size D12.</summary>
        static Guid Add(TestHost h, MsrmntBase m, double len)
        {
            // Each call makes a new current element of measurement m, so h.Re afterwards is the
            // element just added.
            var re = h.New(m);
            re.AssignFigure(h.Draw(0, 0, len, 0), RebarElmnt.FigTypeShp, Guid.Empty);
            re.MRERebarSizeCode = "D12";
            // Saving with false is enough here to write the row and update the measurement's value
            // and tree.
            h.Glbl.Save(false);
            return re.MREId;
        }

        static RebarsTree Tree(TestHost h) => MsrmntsRebarsIntfc.RebarsTree(h.Proj);
        /// <summary>
        /// Returns null when the element has no node, which the deletion test relies on.
        /// </summary>
        static MsrmntRebarsTreeNode Node(TestHost h, Guid id) => Tree(h).Nodes4View.SingleOrDefault(n => n.Id == id);
        static DataRow[] Stored(TestHost h, DataItem item, string filter) => h.Proj.Services.Table(item).Select(filter);
        static DataRow Elmnt(TestHost h, Guid id) => Stored(h, DataItem.MSRMNTREBARELEMENT, $"MREId = '{id}'").SingleOrDefault();
        /// <summary>
        /// The measurement's total weight as saved; for one 2 bar and one 1 bar it is 1.78 + 0.89 =
        /// 2.67.
        /// </summary>
        static double Value(TestHost h, Guid msrmntId) => (double)Stored(h, DataItem.MSRMNT, $"MSRMNTGID = '{msrmntId}'")[0]["MSRMNTValue"];
        static MsrmntRebars Load(TestHost h, Guid id) =>
            (MsrmntRebars)MsrmntBase.LoadMeasurement(h.Proj.OperationId, h.Proj, id, MsrmntClassType.MsrmntRebars, h.Sheet.Doc);
        static IEnumerable<vdFigure> Figs(TestHost h, Guid reId) =>
            h.Sheet.Doc.Model.Entities.Where(f => !f.Deleted && f.GetXPropStr("MREId") == reId.ToString());
        static string Label(TestHost h, Guid reId) =>
            Figs(h, reId).OfType<vdInsert>().First(f => f.GetXPropStr("IsLabel") == "1").Attributes.FindName("No").ValueString;

        [Fact]
        public void TreeHoldsSheetMeasurementAndSavedElementsAlsoWhenReloaded()
        {
            var h = new TestHost();
            Guid id = Add(h, h.Msrmnt, 2);
            var re = h.Re;
            re.MREDescr = "Stirrup";
            h.Glbl.Save(false);

            // Orders nodes by type, sheet 0, measurement 1, rebar 2, and flattens each one's id,
            // parent, code, description, value, size and length into one string.
            string Shape() => string.Join("|", Tree(h).Nodes4View.OrderBy(n => n.NodeType)
                .Select(n => $"{n.NodeType} {n.Id} {n.ParentId} {n.Code} {n.Descr} {n.Value} {n.MRERebarSizeCode} {n.MRELength}"));
            string followed = Shape();
            // The measurement node shows the weight of its single element, 1.78, and the sheet
            // node shows 0.
            Assert.Equal($"0 {h.Sheet.Id} {Guid.Empty}  Sheet 1 0  0|1 {h.Msrmnt.MSRMNTGID} {h.Sheet.Id}  M1 1.78  0|" +
                         $"2 {id} {h.Msrmnt.MSRMNTGID} R1 Stirrup 1.78 D12 2", followed);

            // The host's refresh of its views reloads the tree from the store.
            h.Proj.Mediator.Refresh();
            Assert.Equal(followed, Shape());
        }

        [Fact]
        public void UpdateNodeCarriesWeightUpThroughMeasurementsAndDescrUpdates()
        {
            var h = new TestHost();
            var m2 = MsrmntBase.Create(h.Proj, h.Sheet.Id, h.Msrmnt.MSRMNTGID, h.Sheet.Doc, "M2");
            Guid id = Add(h, m2, 2);
            Guid other = Add(h, h.Msrmnt, 1);
            // m2 is a child of M1, so M1's value is its own 0.89 plus m2's 1.78.
            Assert.Equal(0.89 + 1.78, Node(h, h.Msrmnt.MSRMNTGID).Value, 6);

            // Makes element id of m2 current again so the changes below apply to it.
            h.Glbl.Load(h.Proj.OperationId, h.Proj, m2.MSRMNTGID, id, h.Sheet.Doc, false, true);
            var re = h.Re;
            re.MRESpacing = 0.2;
            // 1 / 0.2 gives 5 spaces and so 6 bars, and 6 × 2 × 0.888 = 10.656, which shows as
            // 10.66.
            re.MREAllctnLen = 1; // 6 bars: 10.66
            re.MRECode = "R7";
            re.MREDescr = "Top";
            Assert.Equal(new object[] { "R7", "Top", 10.66, 10.66 }, new object[] { Node(h, id).Code, Node(h, id).Descr, Node(h, id).Value, Node(h, id).MREWeight });
            Assert.Equal(10.66, Node(h, m2.MSRMNTGID).Value, 6);
            // The new weight is carried up through m2 to M1 (0.89 + 10.66), while the sheet node
            // stays 0.
            Assert.Equal(0.89 + 10.66, Node(h, h.Msrmnt.MSRMNTGID).Value, 6);
            Assert.Equal(0, Node(h, h.Sheet.Id).Value);

            h.Intfc.IntfcExec(ProjMdtrActions.UpdateMsrmntDescr, new UpdateMsrmntPrms { MsrmntId = m2.MSRMNTGID, Descr = "Beam B2" });
            Assert.Equal("Beam B2", Node(h, m2.MSRMNTGID).Descr);
            Assert.Equal("M1", Node(h, h.Msrmnt.MSRMNTGID).Descr);
        }

        static TreeListNode TreeNode(TreeListNode parent, Guid id, MeasurementTreeNodeType type)
        {
            // A tree view node that carries only the Id and NodeType values RebuildCodes reads.
            var n = new TreeListNode(parent);
            n.SetValue("Id", id);
            n.SetValue("NodeType", (int)type);
            return n;
        }

        [Fact]
        public void RebuildCodesNumbersRebarNodesInOrderWithLabelsAndRefusesClashes()
        {
            var h = new TestHost();
            Guid e1 = Add(h, h.Msrmnt, 1), e2 = Add(h, h.Msrmnt, 2);
            var m2 = MsrmntBase.Create(h.Proj, h.Sheet.Id, h.Sheet.Id, h.Sheet.Doc, "M2");
            Guid e3 = Add(h, m2, 1);
            var parent = new TreeListNode(null);
            parent.SetValue("Id", h.Msrmnt.MSRMNTGID);
            var n1 = TreeNode(parent, e1, MeasurementTreeNodeType.rebar);
            var n2 = TreeNode(parent, e2, MeasurementTreeNodeType.rebar);
            var nm = TreeNode(null, h.Msrmnt.MSRMNTGID, MeasurementTreeNodeType.measurement);
            int saves = h.Sheet.Saves;

            // Rebar nodes are numbered in list order from 5 with prefix B, so e2 gets B5 and e1
            // gets B6. The measurement node is skipped, and e3, which is not in the list, keeps
            // R3. All of this is one sheet save.
            Tree(h).RebuildCodes(h.Proj.OperationId, h.Sheet.Id, new List<TreeListNode> { n2, nm, n1 }, "B", 5, true);
            Assert.Equal(new[] { "B6", "B5", "R3" }, new[] { e1, e2, e3 }.Select(e => Elmnt(h, e)["MRECode"]));
            Assert.Equal(new[] { "B6", "B5" }, new[] { Label(h, e1), Label(h, e2) });
            Assert.Equal(saves + 1, h.Sheet.Saves);

            // A code held inside the renumbered nodes may be taken ...
            Tree(h).RebuildCodes(h.Proj.OperationId, h.Sheet.Id, new List<TreeListNode> { n2, n1 }, "B", 6, true);
            Assert.Equal(new[] { "B7", "B6" }, new[] { e1, e2 }.Select(e => Elmnt(h, e)["MRECode"]));
            // ... one held outside them is refused before anything is saved.
            Assert.Throws<ApplicationException>(() =>
                Tree(h).RebuildCodes(h.Proj.OperationId, h.Sheet.Id, new List<TreeListNode> { n1 }, "R", 3, true));
            Assert.Equal("B7", Elmnt(h, e1)["MRECode"]);
            Assert.Equal(saves + 2, h.Sheet.Saves);
        }

        [Fact]
        public void DeleteRebarElementDropsItsFiguresRowsValueAndNode()
        {
            var h = new TestHost();
            Guid e1 = Add(h, h.Msrmnt, 2);
            var re = h.Re;
            re.ShpInMsrmntParams.Add(new MsrmntParam { Code = "A", Value = 2 });
            re.ShpInMsrmntFormulae.Add(new MsrmntFormula { Code = "LEN", Formula = "A", Value = 2 });
            re.MREDescr = "with parameters";
            h.Glbl.Save(false);
            Guid e2 = Add(h, h.Msrmnt, 1);
            Assert.Equal(2.67, Value(h, h.Msrmnt.MSRMNTGID), 6);
            var m = Load(h, h.Msrmnt.MSRMNTGID);

            // An id with no element deletes nothing, and the stored rows and value stay the same.
            m.DeleteRebarElement(Guid.NewGuid(), new ActionsList(null));
            Assert.Equal(2, Stored(h, DataItem.MSRMNTREBARELEMENT, "").Length);
            Assert.Equal(2.67, Value(h, h.Msrmnt.MSRMNTGID), 6);

            Assert.NotEmpty(Stored(h, DataItem.MSRMNTPARAMS, $"MPId = '{e1}'"));
            // Removes the element's row, parameter and formula rows, its node and its figures, and
            // lowers the measurement's value to e2's 0.89.
            m.DeleteRebarElement(e1, new ActionsList(null));
            Assert.Null(Elmnt(h, e1));
            Assert.NotNull(Elmnt(h, e2));
            Assert.Empty(Stored(h, DataItem.MSRMNTPARAMS, $"MPId = '{e1}'"));
            Assert.Empty(Stored(h, DataItem.MSRMNTFORMULAE, $"MFId = '{e1}'"));
            Assert.Equal(0.89, Value(h, h.Msrmnt.MSRMNTGID), 6);
            Assert.Null(Node(h, e1));
            Assert.Equal(0.89, Node(h, h.Msrmnt.MSRMNTGID).Value, 6);
            // Only label inserts of the deleted element may remain among its tagged figures.
            Assert.DoesNotContain(Figs(h, e1), f => f.GetXPropStr("IsLabel") != "1");
            Assert.NotEmpty(Figs(h, e2));
        }

        [Fact]
        public void DuplicateMakesANewMeasurementWithNewIdsAndFreeCodesOnTheNewLayer()
        {
            var h = new TestHost();
            Guid e1 = Add(h, h.Msrmnt, 2);
            var re = h.Re;
            re.ShpInMsrmntParams.Add(new MsrmntParam { Code = "A", Value = 2 });
            re.MREDescr = "with a parameter";
            h.Glbl.Save(false);
            Guid e2 = Add(h, h.Msrmnt, 1);
            // R3 is freed after R4 was given to another measurement of the sheet.
            var m3 = MsrmntBase.Create(h.Proj, h.Sheet.Id, h.Sheet.Id, h.Sheet.Doc, "M3");
            Guid e3 = Add(h, m3, 1);
            var m3Open = (MsrmntRebars)h.Re.Msrmnt;
            var m2 = MsrmntBase.Create(h.Proj, h.Sheet.Id, h.Sheet.Id, h.Sheet.Doc, "M2");
            Add(h, m2, 1);
            // No actions list is passed for this deletion.
            m3Open.DeleteRebarElement(e3, null);

            var doc = h.Sheet.Doc;
            var src = Load(h, h.Msrmnt.MSRMNTGID);
            vdFigure bar = Figs(h, e1).First(f => f.GetXPropStr("MREFigType") == "1");
            // A text tagged with e1 that points at the bar through MREMarkingFigId, to check that
            // the duplicate's pointer is moved to the copied bar.
            var mark = new vdText { Layer = src.MSRMNTLayer };
            doc.Model.Entities.AddItem(mark);
            mark.SetXProp("MREId", e1);
            mark.SetMsrmntXProp(MsrmntXPropsEnum.MREMarkingFigId, bar.LrFigId());
            // The source rows are recorded before duplicating so they can be compared unchanged
            // afterwards.
            string srcRows = string.Join("|", Stored(h, DataItem.MSRMNTREBARELEMENT, $"MREMsrmntId = '{src.MSRMNTGID}'").Select(r => string.Join(",", r.ItemArray)));

            // The host copies the layer's figures onto the new layer, duplicates and saves.
            var layer = doc.Layers.Add("M1 copy");
            foreach (var f in src.MSRMNTLayer.GetReferenceObjects().Where(f => !f.Deleted))
            {
                // The copies keep the source's MREId tags, and the duplicate must retag them with
                // its new ids.
                var c = (vdFigure)f.Clone(doc);
                c.Layer = layer;
                doc.Model.Entities.AddItem(c);
            }
            var dup = (MsrmntRebars)src.Duplicate(new MsrmntDuplicateInfo { NewLayer = layer, SourceMsrmntId = src.MSRMNTGID, ParentId = h.Sheet.Id });
            dup.Save(new MsrmntSaveParams());

            var row = Stored(h, DataItem.MSRMNT, $"MSRMNTGID = '{dup.MSRMNTGID}'").Single();
            // The new measurement takes the layer's name, sits under the sheet and keeps the
            // source's value of 2.67.
            Assert.Equal(new object[] { "M1 copy", h.Sheet.Id, 4, 2.67 }, new[] { row["MSRMNTDescr"], row["ObjParentGID"], row["ObjPos"], row["MSRMNTValue"] });
            Assert.Equal(dup.MSRMNTGID.ToString(), layer.GetXPropStr("MSRMNTGID"));
            var els = Stored(h, DataItem.MSRMNTREBARELEMENT, $"MREMsrmntId = '{dup.MSRMNTGID}'").OrderBy(r => r["MRELength"]).ToArray();
            // Ordered by length, e2's copy (1) gets R5 and e1's copy (2) gets R3. Free codes are
            // given in element order, and R3 is reused.
            Assert.Equal(new[] { "R5", "R3" }, els.Select(r => r["MRECode"]));
            Guid n1 = (Guid)els[1]["MREId"], n2 = (Guid)els[0]["MREId"];
            Assert.Empty(new[] { n1, n2 }.Intersect(new[] { e1, e2 }));
            // The parameter is copied to the new element, and the source element keeps its own.
            Assert.Equal("A", Stored(h, DataItem.MSRMNTPARAMS, $"MPId = '{n1}'").Single()["MPCode"]);
            Assert.Single(Stored(h, DataItem.MSRMNTPARAMS, $"MPId = '{e1}'"));
            Assert.Equal(srcRows, string.Join("|", Stored(h, DataItem.MSRMNTREBARELEMENT, $"MREMsrmntId = '{src.MSRMNTGID}'").Select(r => string.Join(",", r.ItemArray))));

            var copied = layer.GetReferenceObjects().Where(f => !f.Deleted).ToList();
            Assert.All(copied, f => Assert.Contains(f.GetXPropStr("MREId"), new[] { n1.ToString(), n2.ToString() }));
            var newBar = copied.Single(f => f.GetXPropStr("MREFigType") == "1" && f.GetXPropStr("MREId") == n1.ToString());
            // The copied text now points at the new bar's id, while the original text still points
            // at the original bar.
            Assert.Equal(newBar.LrFigId().ToString(), copied.Single(f => f is vdText && f.GetMsrmntXPropStr(MsrmntXPropsEnum.MREMarkingFigId) != "").GetMsrmntXPropStr(MsrmntXPropsEnum.MREMarkingFigId));
            Assert.Equal(bar.LrFigId().ToString(), mark.GetMsrmntXPropStr(MsrmntXPropsEnum.MREMarkingFigId));
            Assert.Equal(dup.MSRMNTGID, Node(h, n1).ParentId);
        }

        /// <summary>
        /// A test-only action whose mode is LoadData, used to reach the undo path taken for
        /// loading.
        /// </summary>
        class LoadDataAction : MsrmntAction
        {
            public LoadDataAction(MsrmntActionParams prms) : base(prms) { }
            public override MsrmntActionMode MsrmntActionMode => MsrmntActionMode.LoadData;
        }

        [Fact]
        public void UndoHooksFindTheRootAndReapplyVisibility()
        {
            var h = new TestHost();
            var m2 = MsrmntBase.Create(h.Proj, h.Sheet.Id, h.Msrmnt.MSRMNTGID, h.Sheet.Doc, "M2");
            Guid id = Add(h, m2, 2);
            h.Re.MREVisibilityMode = 0;
            h.Glbl.Save(false);
            var m = Load(h, m2.MSRMNTGID);
            var bar = Figs(h, id).First(f => f.GetXPropStr("MREFigType") == "1");
            var list = new ActionsList(null);

            ActionsList.CreateAction(typeof(LoadDataAction), new MsrmntActionParams { Info = m, ParentActionsList = list });
            // Undoing a load sets the root to m2's own id.
            list.Undo();
            Assert.Equal(m2.MSRMNTGID, m.RootMsrmntId);

            bar.visibility = vdFigure.VisibilityEnum.Visible;
            ActionsList.CreateAction(typeof(MsrmntRebarsDeleteRebarElmntAction), new MsrmntActionParams { Info = m, ParentActionsList = list });
            // Undoing the delete-element action finds M1, m2's parent, as root and reapplies mode
            // 0, hiding the bar again.
            list.Undo();
            Assert.Equal(h.Msrmnt.MSRMNTGID, m.RootMsrmntId);
            Assert.Equal(vdFigure.VisibilityEnum.NotVisible, bar.visibility);

            // Each of the module's action types, as the host's undo list makes them.
            var types = typeof(MsrmntRebarsAction).Assembly.GetTypes().Where(t => typeof(MsrmntAction).IsAssignableFrom(t)).ToList();
            Assert.True(types.Count >= 10);
            foreach (var t in types)
            {
                var a = (MsrmntAction)ActionsList.CreateAction(t, new MsrmntActionParams { Info = m, ParentActionsList = list });
                Assert.Same(a, list.Actions.Last());
                // Each created action is appended to the list. Its mode is Edit, except the
                // structural-element action, whose mode is strctrlElmnt.
                Assert.Equal(t == typeof(MsrmntRebarsNewStrctrlElmntAction) ? MsrmntActionMode.strctrlElmnt : MsrmntActionMode.Edit, a.MsrmntActionMode);
            }
        }
    }
}
