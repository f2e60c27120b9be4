/*
 * Covers recalculating stored elements from their drawn figures through the CalcMsrmnts action,
 * drawing the bar schedule table into a sheet, and exporting weight per WBS item to an Excel
 * workbook. Add draws and saves a D12 element. Stretch then edits its polyline directly, without
 * the module knowing, and Calc runs the action for the given sheets and returns its result string.
 * The tests expect that string to equal the number of elements recalculated. Spec and Build
 * describe and draw a schedule and read it back as text rows, and Export writes a workbook and
 * reopens its first sheet.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using bririzoLib;
using bririzoMediatorLib;
using bririzoMsrmntsBase;
using ClosedXML.Excel;
using HostServices;
using VectorDraw.Geometry;
using VectorDraw.Professional.vdFigures;
using Xunit;

namespace quabeTro.Tests
{
    /// <summary>Jobs 12-14: recalculation (CalcMsrmnts), the bar schedule table, the WBS export.</summary>
    public class ScheduleTests
    {
        /// <summary>A saved D12 element of m with a drawn shape; bars 0 means spacing 0.2 over a drawn 3 m allotment.</summary>
        static Guid Add(TestHost h, MsrmntBase m, int bars, double x1, double y = 0, string code = null, Guid wbs = default(Guid))
        {
            var re = h.New(m);
            // The shape line runs from x = 0 to x1, so the bar length is x1.
            re.AssignFigure(h.Draw(0, y, x1, y), RebarElmnt.FigTypeShp, Guid.Empty);
            re.MRERebarSizeCode = "D12";
            if (bars > 0) re.MREBarsNo = bars;
            else { re.AssignFigure(h.Draw(0, y - 1, 3, y - 1), RebarElmnt.FigTypeAllctnLen, Guid.Empty); re.MRESpacing = 0.2; }
            if (code != null) re.MRECode = code;
            re.MREWBSId = wbs;
            // Saved at once, so each element has its stored row before the next one is added.
            h.Glbl.Save(false);
            return re.MREId;
        }

        static DataRow Stored(TestHost h, Guid id) => h.Proj.Services.Table(DataItem.MSRMNTREBARELEMENT).Rows.Find(id);
        static object Value(TestHost h, MsrmntBase m) => h.Proj.Services.Table(DataItem.MSRMNT).Rows.Find(m.MSRMNTGID)["MSRMNTValue"];
        static string Calc(TestHost h, params Guid[] sheets) => (string)h.Intfc.IntfcExec(ProjMdtrActions.CalcMsrmnts, new CalcMsrmntsPrms { SheetIds = sheets.ToList() });
        /// <summary>The user stretches the element's figure of type figType to end at x, unseen by the module.</summary>
        static void Stretch(TestHost h, Guid id, int figType, double x)
        {
            // The figure is matched by its MREId and MREFigType extended properties among figures
            // not deleted. Single throws unless exactly one matches.
            var pl = (vdPolyline)h.Sheet.Doc.Model.Entities.Single(f => !f.Deleted && f.GetXPropStr("MREId") == id.ToString() && f.GetXPropStr("MREFigType") == figType.ToString());
            // Moving the second vertex changes the figure's length without going through the
            // element.
            pl.VertexList[1] = new Vertex(x, pl.VertexList[1].y);
        }

        [Fact]
        public void CalcMsrmntsRecalculatesTheDesignSheetsLayers()
        {
            var h = new TestHost();
            var a = Add(h, h.Msrmnt, 0, 1);
            var m2 = MsrmntBase.Create(h.Proj, h.Sheet.Id, h.Sheet.Id, h.Sheet.Doc, "M2");
            var b = Add(h, m2, 1, 2, 5);
            // 16 bars × 1 m × 0.888 = 14.208, stored as 14.21.
            Assert.Equal(14.21, Stored(h, a)["MREWeight"]);   // 16 bars of 1 m
            Stretch(h, a, RebarElmnt.FigTypeShp, 2);
            Stretch(h, a, RebarElmnt.FigTypeAllctnLen, 4);
            int saves = h.Sheet.Saves;
            // Both elements of the design sheet are recalculated.
            Assert.Equal("2", Calc(h, h.Sheet.Id));
            var r = Stored(h, a);
            // Shape 2 m and allotment 4 m give 4 / 0.2 + 1 = 21 bars, 42 m, and 37.296 kg stored
            // as 37.3.
            Assert.Equal(new object[] { 2.0, 4.0, 21, 42.0, 37.3 }, new[] { "MRELength", "MREAllctnLen", "MRETotalBarsNo", "MRETotalLen", "MREWeight" }.Select(c => r[c]));
            Assert.Equal(37.3, Value(h, h.Msrmnt));
            // One bar of 2 m weighs 1.776, stored as 1.78.
            Assert.Equal(1.78, Value(h, m2));
            // The whole recalculation writes the sheet once.
            Assert.Equal(saves + 1, h.Sheet.Saves);
            // the allotment figure stays, so the next recalculation follows it again
            Stretch(h, a, RebarElmnt.FigTypeAllctnLen, 5);
            Calc(h, h.Sheet.Id);
            // 5 / 0.2 + 1 = 26 bars.
            Assert.Equal(26, Stored(h, a)["MRETotalBarsNo"]);
        }

        [Fact]
        public void CalcMsrmntsMeasuresEachElementOnItsOwnMeasurementsLayer()
        {
            var h = new TestHost();
            var child = MsrmntBase.Create(h.Proj, h.Sheet.Id, h.Msrmnt.MSRMNTGID, h.Sheet.Doc, "C1");
            var a = Add(h, h.Msrmnt, 10, 1);
            var c = Add(h, child, 10, 2, 5);
            Assert.Equal("2", Calc(h, h.Sheet.Id));
            // 10 bars of 1 m give 8.88 kg and 10 bars of 2 m give 17.76 kg. The child's element is
            // found and measured as well.
            Assert.Equal(new object[] { 1.0, 8.88, 2.0, 17.76 }, new[] { a, c }.SelectMany(id => new[] { Stored(h, id)["MRELength"], Stored(h, id)["MREWeight"] }));
            // The parent's value includes the child: 8.88 + 17.76 = 26.64.
            Assert.Equal(26.64, Value(h, h.Msrmnt));
        }

        [Fact]
        public void CalcMsrmntsLeavesASheetNotInDesignModeAlone()
        {
            var h = new TestHost();
            var id = Add(h, h.Msrmnt, 3, 1);
            h.Proj.Services.Table(DataItem.MSRMNTREBARELEMENT).Rows.Find(id)["MRETotalBarsNo"] = 7; // stored, not what a calculation gives
            var ro = h.Sheet;
            ro.Doc.SetXProp("OperationMode", DrawingOperationMode.ReadOnly); // the host holds the sheet read-only
            int saves = ro.Saves;
            // A read-only sheet is skipped: nothing is recalculated, the stored 7 stays and the
            // sheet is not saved.
            Assert.Equal("0", Calc(h, ro.Id));
            Assert.Equal(7, Stored(h, id)["MRETotalBarsNo"]);
            Assert.Equal(saves, ro.Saves);
        }

        static RebarsTableSpec Spec(string title, int totals, bool descrVisible = true)
        {
            var s = new RebarsTableSpec();
            s.Params.Description = title;
            s.Params.ShowTotals = totals;
            s.Params.TextHeight = 0.5;
            s.Params.RowHeight = 1;
            // A negative dec means a column that is not a float.
            void Col(RebarsTableColumns c, string field, string head, double w, int dec = -1, bool vis = true) =>
                s.ColumnsSorted.Add(new RebarsTableColumn { Clmn = c, Visible = vis, FieldName = field, Description = head, Width = w, IsFloat = dec >= 0, DecimalsNo = dec });
            Col(RebarsTableColumns.mreShpIdentifier, "MRECode", "Code", 2);
            Col(RebarsTableColumns.mreDescription, "MREDescr", "Descr", 4, vis: descrVisible);
            Col(RebarsTableColumns.mreShpIdentifier, "MREShpImage", "Shape", 6);
            Col(RebarsTableColumns.mreTotalLength, "MRETotalLen", "Len", 2, 2);
            Col(RebarsTableColumns.mreWeight, "MREWeight", "Kg", 2, 1);
            return s;
        }

        static string[] Build(TestHost h, RebarsTableSpec spec, out vdAlcTable tb, RebarsTable table = null)
        {
            (table ?? new RebarsTable(h.Proj)).BuildTable(h.Sheet.Doc, h.Sheet.Id, spec);
            // The newest table is the last entity of its type, so a rebuild is read from the table
            // it just added.
            var t = tb = h.Sheet.Doc.Model.Entities.OfType<vdAlcTable>().Last();
            // Each row's cell texts are joined with "|".
            return Enumerable.Range(0, t.Rows).Select(r => string.Join("|", Enumerable.Range(0, t.Columns).Select(c => t.GetCell(r, c).TextString))).ToArray();
        }

        [Fact]
        public void BuildTableDrawsTheSheetsSchedule()
        {
            var h = new TestHost();
            Add(h, h.Msrmnt, 1, 0.5);
            Add(h, h.Msrmnt, 1, 0.5, 1);   // 0.44 kg each: printed 0.4, totals 0.8 (not 0.9)
            var table = new RebarsTable(h.Proj);
            Build(h, Spec("Schedule", 1), out _, table);
            // Built again by the same table, the totals start over.
            var rows = Build(h, Spec("Schedule", 1), out var tb, table);
            // The title, header, two element rows and a totals row are expected. The shape cell
            // has no text because it shows a drawing.
            Assert.Equal(new[] { "Schedule||||", "Code|Descr|Shape|Len|Kg", "R1|M1||0.50|0.4", "R2|M1||0.50|0.4", "|||1.00|0.8" }, rows);
            Assert.Equal(h.Sheet.Doc.Layers.FindName("RebarsTable"), tb.Layer);
            // The shape drawing must fit inside its cell and meet either its width or its height.
            var cell = tb.GetCell(2, 2).BoundingBox;
            var fig = tb.GetCell(2, 2).CustomBlock.Entities.GetBoundingBox(true, true);
            Assert.True(fig.Width <= cell.Width + 1e-9 && fig.Height <= cell.Height + 1e-9, "fits its cell");
            Assert.True(Math.Abs(fig.Width - cell.Width) < 1e-9 || Math.Abs(fig.Height - cell.Height) < 1e-9, "fills its cell");
        }

        [Theory]
        [InlineData("10.1 2.1 2.10 2.2", "2.1 2.2 2.10 10.1")]
        [InlineData("R10 R2 R1", "R1 R10 R2")]
        [InlineData("2.b 10.1 2.9", "2.9 2.b 10.1")]
        public void BuildTableOrdersRowsByCode(string codes, string expected)
        {
            var h = new TestHost();
            foreach (var c in codes.Split(' ')) Add(h, h.Msrmnt, 1, 1, code: c);
            // An empty title and no totals leave only the header before the element rows, so
            // Skip(1) skips the header.
            var rows = Build(h, Spec("", 0), out _);
            // Dot-separated numbers compare part by part as numbers, so 2.2 comes before 2.10 and
            // 2.10 before 10.1. Letters compare as text, so R10 comes before R2, and a number
            // comes before a letter (2.9 before 2.b).
            Assert.Equal(expected, string.Join(" ", rows.Skip(1).Select(r => r.Split('|')[0])));
        }

        [Fact]
        public void BuildTableLeavesOutFrozenLayersHiddenColumnsTitleAndTotals()
        {
            var h = new TestHost();
            Add(h, h.Msrmnt, 1, 1);
            var m2 = MsrmntBase.Create(h.Proj, h.Sheet.Id, h.Sheet.Id, h.Sheet.Doc, "M2");
            Add(h, m2, 1, 1, 2);
            // Freezing M1's layer leaves out R1, so only M2's element R2 is listed: 1 bar × 1 m =
            // 0.888 kg, shown as 0.9.
            h.Msrmnt.MSRMNTLayer.SetFrozen(true, false, false);
            Assert.Equal(new[] { "Code|Shape|Len|Kg", "R2||1.00|0.9" }, Build(h, Spec(null, 0, false), out _));
        }

        static IXLWorksheet Export(TestHost h)
        {
            // A unique temporary file name keeps runs from clashing.
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            new ExportWBSRebars(h.Proj).Execute(file);
            return new XLWorkbook(file).Worksheet(1);
        }

        [Fact]
        public void ExportWBSRebarsWritesTheWeightPerWBSItem()
        {
            var h = new TestHost();
            Guid wbs = Guid.NewGuid();
            h.Proj.WBS.Rows.Add(wbs, "Foundations");
            Add(h, h.Msrmnt, 10, 1, wbs: wbs);
            var ws = Export(h);
            // 10 bars × 1 m × 0.888 = 8.88 kg under Foundations, below a header row.
            Assert.Equal(new object[] { "WBSItem", "Weight", "Foundations", 8.88 }, new object[] { ws.Cell(1, 1).GetString(), ws.Cell(1, 2).GetString(), ws.Cell(2, 1).GetString(), ws.Cell(2, 2).GetDouble() });
        }

        [Fact]
        public void ExportWBSRebarsSumsPerItemAndLeavesOutEmptyAndUnknownWBS()
        {
            var h = new TestHost();
            Guid wbs = Guid.NewGuid();
            h.Proj.WBS.Rows.Add(wbs, "Walls");
            // A WBS id that has no WBS row is left out of the export.
            Add(h, h.Msrmnt, 1, 1, wbs: Guid.NewGuid());
            // An element with no WBS is left out too.
            Add(h, h.Msrmnt, 1, 1, 1);
            Add(h, h.Msrmnt, 10, 1, 2, wbs: wbs);
            Add(h, h.Msrmnt, 1, 2, 3, wbs: wbs);
            var ws = Export(h);
            // Only the header and the Walls row remain.
            Assert.Equal(2, ws.LastRowUsed().RowNumber());
            Assert.Equal("Walls", ws.Cell(2, 1).GetString());
            // Walls adds the stored weights: 8.88 + 1.78 (2 m × 0.888 = 1.776, rounded) = 10.66.
            Assert.Equal(10.66, ws.Cell(2, 2).GetDouble(), 6);
        }
    }
}
