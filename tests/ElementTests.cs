/*
 * Exercises rebar elements through a TestHost harness that gives each test a fresh project, sheet
 * and first measurement (M1). Elements are made with h.New, edited through their properties and
 * checked for derived counts, lengths and weights, code numbering, stored rows and values, loading
 * and ordering. Sent, Row, Value and NewBars are shared helpers: Sent captures the notifications
 * raised while an action runs, Row and Value read stored rows by id, and NewBars builds a standard
 * element. Tests that change static settings (RebarCodeFormat, RebarElmntNewWBSId) put them back
 * in finally, so later tests still see the defaults.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using bririzoLib;
using bririzoMediatorLib;
using bririzoMsrmntsBase;
using HostServices;
using ILVSLib;
using ILVSLib.Notifications;
using MainOps;
using Xunit;

namespace quabeTro.Tests
{
    /// <summary>Rebar elements: the module's interface, codes, weights, saving and totals (jobs 1, 2, 3 and 15).</summary>
    public class ElementTests
    {
        /// <summary>
        /// Collects every notification raised while act runs. The handler is detached in finally,
        /// so an action that throws leaves no handler attached for later tests.
        /// </summary>
        static List<ProjectViewNotificationMessage> Sent(Action act)
        {
            var sent = new List<ProjectViewNotificationMessage>();
            // Kept in a variable so that the same delegate is both added and removed.
            Action<ProjectViewNotificationMessage> add = sent.Add;
            NotificationsManager.Notified += add;
            try { act(); } finally { NotificationsManager.Notified -= add; }
            return sent;
        }

        /// <summary>
        /// DataRowCollection.Find looks the id up through the table's primary key and returns null
        /// when no row holds it.
        /// </summary>
        static DataRow Row(TestHost h, DataItem item, Guid id) => h.Proj.Services.Table(item).Rows.Find(id);
        /// <summary>
        /// Rounded to 6 places so that floating sums compare exactly with literals such as 37.3.
        /// </summary>
        static double Value(TestHost h, Guid msrmntId) => Math.Round(Row(h, DataItem.MSRMNT, msrmntId)["MSRMNTValue"].o2d(), 6);

        /// <summary>A new element of 2 m, D12, spacing 0.2 over 3 m: 16 bars, 32 m, 28.416 kg.</summary>
        static RebarElmnt NewBars(TestHost h, MsrmntBase msrmnt = null)
        {
            // Worked numbers: 3 / 0.2 = 15 spaces gives 16 bars, 16 × 2 m = 32 m, and 28.416 / 32
            // = 0.888 kg per metre for D12.
            var re = h.New(msrmnt);
            re.MRERebarSizeCode = "D12";
            re.MRELength = 2;
            re.MRESpacing = 0.2;
            re.MREAllctnLen = 3;
            return re;
        }

        static MsrmntBase Child(TestHost h, Guid parentId, string descr) => MsrmntBase.Create(h.Proj, h.Sheet.Id, parentId, h.Sheet.Doc, descr);

        [Fact]
        public void ModuleAnswersTheHostsActions()
        {
            var h = new TestHost();
            Assert.NotNull(h.Module.GlblRbr);
            var calls = new List<MsrmntCallbackType>();
            // The callback records each notification type the measurement raises while it is
            // created.
            var m2 = MsrmntBase.Create(h.Proj, h.Sheet.Id, h.Sheet.Id, h.Sheet.Doc, "M2", (m, type) => calls.Add(type));
            Assert.IsType<MsrmntRebars>(m2);
            Assert.Contains(MsrmntCallbackType.MsrmntsCallbackValueChanged, calls);

            // The view also holds non-measurement nodes, so it is filtered on NodeType before the
            // descriptions are compared in order.
            var view = (DataTable)h.Intfc.IntfcExec(ProjMdtrActions.GetMsrmntsView, null);
            Assert.Equal(new object[] { "M1", "M2" }, view.Select("NodeType = " + (int)MeasurementTreeNodeType.measurement).Select(r => r["MSRMNTDescr"]));

            // The new description must reach the rebars tree's view nodes, not only the
            // measurement.
            h.Intfc.IntfcExec(ProjMdtrActions.UpdateMsrmntDescr, new UpdateMsrmntPrms { MsrmntId = m2.MSRMNTGID, Descr = "Wall" });
            Assert.Equal("Wall", MsrmntsRebarsIntfc.RebarsTree(h.Proj).Nodes4View.Single(n => n.Id == m2.MSRMNTGID).Descr);
        }

        [Fact]
        public void NewElementIsAddedCodedAndFocused()
        {
            var h = new TestHost();
            RebarElmnt re = null;
            // The first element of a fresh sheet takes the default prefix R and number 1, gets one
            // row in its measurement's table, and asks for the tree to focus on it.
            var sent = Sent(() => re = h.New());
            Assert.Equal("R1", re.MRECode);
            Assert.Single(re.Msrmnt.TblMsrmntRebarElements.Select($"MREId = '{re.MREId}'"));
            Assert.Contains(sent, m => m.Code == ProjectViewNotificationCode.FocusTreeNodeTo && ((pncFocusNodeInfo)m.Info).FocusToNodeId == re.MREId);
        }

        [Fact]
        public void CodesTakeTheFormatsPrefixAndTheSheetsFirstFreeNumber()
        {
            var h = new TestHost();
            var m2 = Child(h, h.Sheet.Id, "M2");
            var sheet2 = h.Proj.AddSheet("Sheet 2", "m", 2, DrawingOperationMode.Design);
            var other = MsrmntBase.Create(h.Proj, sheet2.Id, sheet2.Id, sheet2.Doc, "S2");
            MeasurementSettings.MsrmntSettings.RebarCodeFormat = "B";
            try
            {
                // An element in sheet 2 does not use up a number here, so the first one on this
                // sheet is still B1.
                h.Glbl.New(h.Proj.OperationId, h.Proj, other.MSRMNTGID, sheet2.Doc);
                Assert.Equal("B1", h.New().MRECode);
                // Unsaved, in another measurement of the sheet: the first is still seen.
                Assert.Equal("B2", h.New(m2).MRECode);
                h.Re.MREDescr = "stored";
                // B1 and B2 both stay taken, so the next number is B3.
                Assert.Equal("B3", h.New().MRECode);
            }
            finally { MeasurementSettings.MsrmntSettings.RebarCodeFormat = "R"; }
        }

        [Fact]
        public void CodeHeldByAnotherElementOfTheSheetIsRefused()
        {
            var h = new TestHost();
            var m2 = Child(h, h.Sheet.Id, "M2");
            h.New().MREDescr = "stored R1";
            h.New();                       // R2, left unsaved in M1
            var re = h.New(m2);            // R3
            // A code already held on the sheet is refused, saved or not, and the element keeps R3.
            Assert.Throws<ApplicationException>(() => re.MRECode = "R1");
            Assert.Throws<ApplicationException>(() => re.MRECode = "R2");
            Assert.Equal("R3", re.MRECode);
            // Assigning the element's own code again is accepted, and so is a free one.
            re.MRECode = "R3";
            re.MRECode = "R9";
            h.Glbl.Save(false);
            // After the save, setting the same code again must not be refused as a clash with its
            // own stored row.
            re.MRECode = "R9";
            Assert.Equal("R9", (string)Row(h, DataItem.MSRMNTREBARELEMENT, re.MREId)["MRECode"]);
        }

        [Fact]
        public void BarsLengthAndWeightFollowCountSpacingAndAllotment()
        {
            var h = new TestHost(3);
            var re = NewBars(h);
            Assert.Equal((16, 32.0, 28.416), (re.MRETotalBarsNo, re.MRETotalLen, re.MREWeight));
            // The element count multiplies the bars: 3 × 16 = 48.
            re.MREElmntsNo = 3;
            Assert.Equal(48, re.MRETotalBarsNo);
            // A bar count clears spacing and allotment, giving 5 × 3 = 15 bars.
            re.MREBarsNo = 5;
            Assert.Equal((0.0, 0.0, 15), (re.MRESpacing, re.MREAllctnLen, re.MRETotalBarsNo));
            // Negative inputs are ignored, so the earlier values stay.
            re.MRESpacing = -1; re.MREAllctnLen = -1; re.MREBarsNo = -1;
            Assert.Equal((0.0, 0.0, 5), (re.MRESpacing, re.MREAllctnLen, re.MREBarsNo));
            // Setting a spacing clears the bar count. With no allotment, 0 / 0.25 + 1 = 1 bar per
            // element, and 3 elements give 3.
            re.MRESpacing = 0.25;
            Assert.Equal((0, 3), (re.MREBarsNo, re.MRETotalBarsNo));
            // 1 / 0.25 + 1 = 5 bars, and 5 × 3 = 15.
            re.MREAllctnLen = 1;
            Assert.Equal(15, re.MRETotalBarsNo);
            // 2.4 / 0.2 + 1 = 13 bars, 13 × 3 = 39 bars, 39 × 2 m = 78 m, and 78 × 0.888 = 69.264
            // kg.
            re.MRESpacing = 0.2; re.MREAllctnLen = 2.4;
            Assert.Equal((39, 78.0, 69.264), (re.MRETotalBarsNo, re.MRETotalLen, re.MREWeight));
            re.MREBarsNo = 2;
            re.MREAllctnLen = 1;
            // The allotment clears the count of 2 and the spacing is already 0, so there is one
            // bar. Zero elements still yields that bar: 2 m and 1.776 kg.
            re.MREElmntsNo = 0;
            Assert.Equal((0, 1, 2.0, 1.776), (re.MREBarsNo, re.MRETotalBarsNo, re.MRETotalLen, re.MREWeight));
            // An unknown size code has no weight per metre, so the weight is 0.
            re.MRERebarSizeCode = "D99";
            Assert.Equal(0, re.MREWeight);
        }

        [Fact]
        public void SaveWritesTheRowAndTheMeasurementsValue()
        {
            var h = new TestHost();
            var re = NewBars(h);
            re.MRECode = "R7";
            // The 60- and 120-character strings are longer than their columns and check that
            // stored text is cut short.
            re.MREDescr = new string('d', 60);
            re.MRELengthAnalysis = new string('a', 120);
            re.MREVisibilityMode = 0;
            re.MRERebarTypeId = Guid.NewGuid();
            re.MREWBSId = Guid.NewGuid();
            re.MRELibShapeId = Guid.NewGuid();
            re.MRETblLibShapeId = Guid.NewGuid();
            re.MREMarkingFig = "Cross";
            re.MREMarkingFigSize = 0.3;
            re.MREElmntsNo = 2;
            re.MRERotation = 90;
            h.Glbl.Save(true);

            var row = Row(h, DataItem.MSRMNTREBARELEMENT, re.MREId);
            foreach (DataColumn c in row.Table.Columns)
            {
                var p = typeof(RebarElmnt).GetProperty(c.ColumnName);
                // Columns that have no matching property are skipped, and so are byte-array
                // columns.
                if (p == null || c.DataType == typeof(byte[])) continue;
                string v = Convert.ToString(p.GetValue(re));
                // A positive MaxLength marks a length-limited text column, and the stored text
                // should be the property's text cut to that length.
                Assert.Equal(c.MaxLength > 0 ? v.Substring(0, c.MaxLength) : v, Convert.ToString(row[c]));
            }
            // The first child of the measurement takes position 1.
            Assert.Equal(1, row["ObjPos"]);
            // Two elements of 28.416 kg give 56.832, which is stored rounded to 56.83.
            Assert.Equal(56.83, Row(h, DataItem.MSRMNT, h.Msrmnt.MSRMNTGID)["MSRMNTValue"]);
            Assert.False(re.Modified);
        }

        [Fact]
        public void OnlyModifiedElementsAreSavedAndAFailedSaveKeepsTheChange()
        {
            var h = new TestHost();
            var re = NewBars(h);
            h.Glbl.Save(false);
            int saves = h.Sheet.Saves;
            // With nothing changed since the save, Save reports false and the sheet is not
            // written.
            Assert.False(re.Save(true));
            Assert.Equal(saves, h.Sheet.Saves);

            re.MREDescr = "changed";
            // Every notification raised during the save throws, so the save fails partway through.
            Action<ProjectViewNotificationMessage> fail = m => throw new InvalidOperationException("store down");
            NotificationsManager.Notified += fail;
            try { Assert.Throws<InvalidOperationException>(() => re.Save(true)); }
            finally { NotificationsManager.Notified -= fail; }
            // The element stays marked as modified, so a later save will write the change again.
            Assert.True(re.Modified);
        }

        [Fact]
        public void SaveTotalsTheTreeRenumbersAndReportsWbs()
        {
            var h = new TestHost();
            Guid m1 = h.Msrmnt.MSRMNTGID, w1 = Guid.NewGuid(), w2 = Guid.NewGuid();
            NewBars(h).MREWBSId = w1;                    // 28.42 kg in M1
            h.Glbl.Save(false);
            var child = Child(h, m1, "C");
            var re = h.New(child);
            // 10 bars × 1 m × 0.888 = 8.88 kg.
            re.MRERebarSizeCode = "D12"; re.MRELength = 1; re.MREBarsNo = 10;   // 8.88 kg in C
            h.Glbl.Save(false);
            // The parent's value includes its child measurement: 28.416 + 8.88 = 37.296, rounded
            // to 37.3.
            Assert.Equal((8.88, 37.3), (Value(h, child.MSRMNTGID), Value(h, m1)));

            // This element takes WBS w1 from the last saved element, as
            // NewElementStartsFromTheLastSavedOne shows.
            var last = NewBars(h);
            h.Glbl.Save(false);
            // Collects ObjPos from every stored table for all children of M1: element R1,
            // measurement C and this last element.
            var positions = h.Proj.Services.Store.Tables.Cast<DataTable>().Where(t => t.Columns.Contains("ObjParentGID"))
                .SelectMany(t => t.Select($"ObjParentGID = '{m1}'")).Select(r => r["ObjPos"].o2i()).OrderBy(p => p);
            Assert.Equal(new[] { 1, 2, 3 }, positions);
            Assert.Equal(3, Row(h, DataItem.MSRMNTREBARELEMENT, last.MREId)["ObjPos"]);


            last.MREWBSId = w2;
            // One bar of 2 m weighs 1.776 kg, reported as 1.78.
            last.MREBarsNo = 1;                          // 1.78 kg
            h.Glbl.Save(false);
            // Moving the element from w1 to w2 is reported as one modified item that carries the
            // old id, the new id and the new weight.
            var item = ((MsrmntRebars)last.Msrmnt).WBSItemsAffected.Single(i => i.State == DataRowState.Modified);
            Assert.Equal((w1, w2, 1.78), (item.OriginalId, item.Id, item.Value));
        }

        [Fact]
        public void LoadReadsAStoredElement()
        {
            var h = new TestHost();
            var re = NewBars(h);
            re.MREDescr = "first";
            Guid id = re.MREId;
            // Creating the next element saves this one, which is how Load finds the stored row.
            h.New();
            h.Glbl.Load(h.Proj.OperationId, h.Proj, h.Msrmnt.MSRMNTGID, id, h.Sheet.Doc, false, true);
            // The weight comes back as stored, rounded to two places.
            Assert.Equal((id, "R1", "first", "D12", 16, 28.42), (h.Re.MREId, h.Re.MRECode, h.Re.MREDescr, h.Re.MRERebarSizeCode, h.Re.MRETotalBarsNo, h.Re.MREWeight));
        }

        [Fact]
        public void NewElementStartsFromTheLastSavedOne()
        {
            var h = new TestHost();
            Guid type = Guid.NewGuid(), wbs = Guid.NewGuid(), hostWbs = Guid.NewGuid();
            try
            {
                h.New().MREWBSId = Guid.Empty;
                MainFrmOperations.RebarElmntNewWBSId = hostWbs;
                // The previous element had no WBS, so the host's default WBS is used.
                var re = h.New();              // saves the first, which had no WBS
                Assert.Equal(hostWbs, re.MREWBSId);
                re.MREMarkingFig = "Cross"; re.MREMarkingFigSize = 0.3; re.MRERebarTypeId = type; re.MREWBSId = wbs; re.MRERebarSizeCode = "D12";
                MainFrmOperations.RebarElmntNewWBSId = Guid.Empty;
                // With the host default empty, the marking, type, WBS and size code are copied
                // from the last saved element.
                re = h.New();
                Assert.Equal(("Cross", 0.3, type, wbs, "D12"), (re.MREMarkingFig, re.MREMarkingFigSize, re.MRERebarTypeId, re.MREWBSId, re.MRERebarSizeCode));
            }
            finally { MainFrmOperations.RebarElmntNewWBSId = Guid.Empty; }
        }

        [Fact]
        public void StructuralElementAndCodeOrder()
        {
            var h = new TestHost();
            var m = (MsrmntRebars)h.Msrmnt;
            var s = new StrctrlElmnt();
            s.FromMsrmnt(m);
            // M1 starts red, and the structural element mirrors its description, colour and layer
            // handle.
            Assert.Equal(("M1", Color.Red.ToArgb(), m.MSRMNTLayer.Handle.Value), (s.Descr, s.Clr, s.LayerHandle));
            s.Descr = "Slab"; s.Clr = 5;
            s.ToMsrmnt(m);
            Assert.Equal(("Slab", 5), (m.MSRMNTDescr, m.MSRMNTColor));

            foreach (var code in new[] { "r2", "R10", "b3", "R1" }) h.New().MRECode = code;
            h.Glbl.Save(false);
            // Reloaded from the store so that the sort runs on elements built from stored rows.
            var loaded = MsrmntBase.LoadMeasurement(h.Proj.OperationId, h.Proj, m.MSRMNTGID, MsrmntClassType.MsrmntRebars, h.Sheet.Doc);
            var list = ((MsrmntRebars)loaded).TblMsrmntRebarElements.Rows.Cast<DataRow>().Select(r => new RebarElmnt(loaded, r)).ToList();
            list.Sort(new OrderRebars());
            // Codes sort as text without regard to case, so R10 comes before r2 and after R1.
            Assert.Equal(new[] { "b3", "R1", "R10", "r2" }, list.Select(r => r.MRECode));
        }
    }
}
